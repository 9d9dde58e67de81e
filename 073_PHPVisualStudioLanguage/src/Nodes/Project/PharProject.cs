using System;
using System.Collections.Concurrent;
using System.IO;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Phar;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// The code of a PHAR archive referenced by a project.
    /// The entries are parsed once when the archive is opened; an entry opened in the editor is a copy in a temporary file.
    /// </summary>
    internal sealed class PharProject : PharProjectContainer
    {
        /// <summary>
        /// Temporary files of the extracted entries, mapped to the fake full paths of the entries.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> s_tempFiles = new ConcurrentDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Opens the archive <paramref name="path"/>; <c>null</c> when it cannot be read.
        /// </summary>
        public static PharProject TryCreate(string path)
        {
            PharFile phar;
            try
            {
                phar = PharFile.OpenPharFile(path);
            }
            catch (Exception)
            {
                return null;
            }

            return phar != null ? new PharProject(phar) : null;
        }

        PharProject(PharFile phar)
            : base(phar)
        {
            PharFile = phar;
            Initialize(phar);
        }

        /// <summary>The archive: its stub and its entries.</summary>
        public PharFile PharFile { get; }

        protected override IFileInfo CreateNode(string entryPath, string fakeFullPath, string code)
        {
            var unit = CodeParserHelper.ParseCode(this, fakeFullPath, code, out _);
            return unit.Ast != null ? GlobalCodeNode.GetNode(unit.Ast) : null;
        }

        protected override string GetContent(IFileInfo node)
        {
            return (node as GlobalCodeNode)?.Ast?.ContainingSourceUnit is CodeSourceUnit unit ? unit.Code : null;
        }

        /// <summary>
        /// Writes the entry <paramref name="entryPath"/> to a temporary file and gets its path; <c>null</c> when the archive has no such entry.
        /// </summary>
        public string ExtractEntryToTemp(string entryPath)
        {
            var code = GetPharEntryContent(entryPath);
            if (code == null)
            {
                return null;
            }

            var entry = GetEntryPathOfNode(entryPath);
            var dir = Path.Combine(Path.GetTempPath(), "PHP.Phar", Path.GetFileName(PharFilePath) + "_" + ((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(PharFilePath)).ToString("x8"));
            var temp = Path.GetFullPath(Path.Combine(dir, entry.TrimStart('/')));

            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            File.WriteAllText(temp, code);

            s_tempFiles[temp] = PharFileScheme + PharFilePath + "/" + entry.TrimStart('/');
            return temp;
        }

        /// <summary>
        /// Gets the fake full path of the entry (<c>phar://archive/entry</c>) whose copy is <paramref name="tempPath"/>.
        /// </summary>
        public static bool TryTempPathToFullPharPath(string tempPath, out string fullPharPath)
        {
            return s_tempFiles.TryGetValue(Path.GetFullPath(tempPath), out fullPharPath);
        }
    }
}
