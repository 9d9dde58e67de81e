using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Renvilia.Tests.LanguageServer
{
    /// <summary>
    /// A .phar archive in the workspace: its classes are indexed and navigation leads into the archive.
    /// </summary>
    public class PhpServerPharTests
    {
        const string ToolsCode = "<?php\nnamespace PharLib;\nclass Tools { public function hello(): string { return 'hi'; } }\n";

        /// <summary>
        /// A phar archive in the public file format: the stub ending with <c>__HALT_COMPILER();</c>, the manifest
        /// (little-endian), the one uncompressed entry's bytes and the SHA1 signature.
        /// </summary>
        static byte[] Phar(string entry, string code)
        {
            var content = Encoding.UTF8.GetBytes(code);
            var name = Encoding.UTF8.GetBytes(entry);

            var manifest = new MemoryStream();
            var m = new BinaryWriter(manifest);
            m.Write(1u);                            // number of entries
            m.Write(new byte[] { 0x11, 0x10 });     // API version
            m.Write(0x00010000u);                   // global flags: signed
            m.Write(0u);                            // alias length
            m.Write(0u);                            // metadata length
            m.Write((uint)name.Length);
            m.Write(name);
            m.Write((uint)content.Length);          // size
            m.Write(0u);                            // timestamp
            m.Write((uint)content.Length);          // size in the archive (not compressed)
            m.Write(Crc32(content));
            m.Write(0x1A4u);                        // flags: permissions 0644
            m.Write(0u);                            // metadata length

            var phar = new MemoryStream();
            var w = new BinaryWriter(phar);
            w.Write(Encoding.ASCII.GetBytes("<?php __HALT_COMPILER(); ?>\r\n"));
            w.Write((uint)manifest.Length);
            w.Write(manifest.ToArray());
            w.Write(content);
            w.Write(SHA1.HashData(phar.ToArray()));
            w.Write(2u);                            // signature kind: SHA1
            w.Write(Encoding.ASCII.GetBytes("GBMB"));
            return phar.ToArray();
        }

        static uint Crc32(byte[] data)
        {
            var crc = ~0u;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }

            return ~crc;
        }

        [Fact]
        public void DefinitionOfAClassInAPharLeadsIntoTheArchiveWhoseContentTheServerGives()
        {
            using var client = new LspClient(new Dictionary<string, string>
            {
                ["src/UsesPhar.php"] = "<?php\nnamespace App;\n\nfunction usePhar() {\n    return new \\PharLib\\Tools();\n}\n",
            });
            File.WriteAllBytes(Path.Combine(client.Root, "tools.phar"), Phar("lib/Tools.php", ToolsCode));
            client.Notify("workspace/didChangeWatchedFiles", new { changes = new[] { new { uri = client.Uri("tools.phar"), type = 1 } } });
            client.Open("src/UsesPhar.php");

            var at = new { textDocument = new { uri = client.Uri("src/UsesPhar.php") }, position = new { line = 4, character = 26 } };
            var locations = LspClient.Wait(() => client.Request("textDocument/definition", at), l => l.ValueKind == JsonValueKind.Array && l.GetArrayLength() > 0);

            var uri = Assert.Single(locations.EnumerateArray()).GetProperty("uri").GetString();
            Assert.StartsWith("phar://", uri);
            Assert.EndsWith("/tools.phar/lib/Tools.php", uri);

            Assert.Equal(ToolsCode, client.Request("renvilia/pharContent", new { uri }).GetString());
        }
    }
}
