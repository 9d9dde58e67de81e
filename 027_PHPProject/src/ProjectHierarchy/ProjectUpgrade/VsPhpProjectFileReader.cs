/*
 * Reads a VsPhpProject 1.x project file, a nested text format of quoted names each followed either
 * by = and a quoted value or by a brace-delimited group. ParseToken splits the text into tokens,
 * ReadNode builds one value or group node from a name token, and ReadTreeContent collects nodes
 * into a TreeNode until a token that is not a name appears. TryCreate parses the whole file into a
 * root TreeNode, and ItemList and ProjectReferences query that tree's top-level Files and
 * References groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Shell.Interop;
using static PHP.Project.ProjectHierarchy.ProjectUpgrade.VsPhpProjectFileReader;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    /// <summary>
    /// VsPhpProject 1.x file reader.
    /// Supports extracting project references and included files.
    /// </summary>
    internal sealed class VsPhpProjectFileReader : ProjectMigrationBase
    {
        #region Nested Types

        /// <summary>
        /// Base of the parsed tree; name holds the quoted identifier that began the entry and is
        /// null only for the root.
        /// </summary>
        abstract class Node
        {
            public readonly string name;

            public Node(string name)
            {
                this.name = name;
            }
        }

        [System.Diagnostics.DebuggerDisplay("{name} = {value}")]
        sealed class ValueNode : Node
        {
            public readonly string value;

            public ValueNode(string name, string value)
                : base(name)
            {
                this.value = value;
            }
        }

        [System.Diagnostics.DebuggerDisplay("{name} = [{ChildNodes.Count}]")]
        sealed class TreeNode : Node
        {
            public List<Node> ChildNodes = new List<Node>();

            public TreeNode(string name)
                : base(name)
            {
            }
        }

        enum Token
        {
            Whitespace,
            String,
            LeftBrace,
            RightBrace,
            Assign,
            EOF,
            ERROR,
        }

        struct TokenInfo
        {
            public Token token;
            public string value;
        }

        #endregion

        readonly TreeNode Document;

        VsPhpProjectFileReader(string filename, TreeNode root, IVsUpgradeLogger pLogger)
            : base(filename, pLogger)
        {
            this.Document = root;
        }

        internal static VsPhpProjectFileReader TryCreate(string filename, IVsUpgradeLogger pLogger)
        {
            TreeNode content = null;
            // Any exception while opening or parsing, such as an unreadable file, yields null so
            // the caller can try another reader.
            try
            {
                using (var reader = new StreamReader(File.OpenRead(filename)))
                {
                    content = new TreeNode(null);
                    ReadTreeContent(reader, content);
                }
            }
            catch
            {
                return null;
            }
            
            // A file that parses to no top-level entries, such as an empty file or one in another
            // format, is also rejected.
            return (content != null && content.ChildNodes != null && content.ChildNodes.Count > 0)
                ? new VsPhpProjectFileReader(filename, content, pLogger)
                : null;
        }

        static TokenInfo ParseToken(TextReader reader)
        {
            int i;
            char ch;

            // Spaces, tabs and line breaks are skipped before each token; reaching the end of
            // input here gives EOF rather than ERROR.
            do { i = reader.Read(); if (i == -1) return new TokenInfo { token = Token.EOF }; ch = (char)i; } while (ch == ' ' || ch == '\t' || ch == '\n' || ch == '\r');
            switch (ch)
            {
                case '=':
                    return new TokenInfo { token = Token.Assign, value = ch.ToString() };
                case '{':
                    return new TokenInfo { token = Token.LeftBrace, value = ch.ToString() };
                case '}':
                    return new TokenInfo { token = Token.RightBrace, value = ch.ToString() };
                case '"':
                    StringBuilder sb = new StringBuilder(16);
                    for (; ; )
                    {
                        i = reader.Read();
                        // End of input before the closing quote gives ERROR, which stops the
                        // surrounding ReadTreeContent loop.
                        if (i == -1) return new TokenInfo { token = Token.ERROR };
                        ch = (char)i;
                        if (ch == '"') return new TokenInfo { token = Token.String, value = sb.ToString() };
                        // A backslash followed by a quote or a backslash yields just the second
                        // character, while any other escape keeps the backslash, so the quoted
                        // text a\"b\x reads as a"b\x.
                        if (ch == '\\')
                        {
                            i = reader.Read();
                            if (i == -1) return new TokenInfo { token = Token.ERROR };
                            ch = (char)i;
                            if (ch != '"' && ch != '\\') sb.Append('\\');
                        }
                        sb.Append(ch);
                    }
            }
            return new TokenInfo { token = Token.ERROR };
        }

        static Node ReadNode(TextReader reader, TokenInfo lookaheadNode)
        {
            var identifier = lookaheadNode;
            if (identifier.token != Token.String) return null;
            // A left brace starts a group that is read recursively; = must be followed by a quoted
            // value, and anything else returns null.
            switch (ParseToken(reader).token)
            {
                case Token.LeftBrace:
                    var group = new TreeNode(identifier.value);
                    ReadTreeContent(reader, group);
                    return group;
                case Token.Assign:
                    var node = ParseToken(reader);
                    if (node.token != Token.String) return null;
                    return new ValueNode(identifier.value, node.value);
            }
            return null;
        }

        /// <summary>
        /// The loop ends on the first token that does not begin an entry: a right brace closes a
        /// group, EOF ends the root, and ERROR or a malformed entry stops this level, while the
        /// caller keeps reading from the same reader position.
        /// </summary>
        static void ReadTreeContent(TextReader reader, TreeNode output)
        {
            for (; ; )
            {
                var lookahead = ParseToken(reader);
                switch (lookahead.token)
                {
                    case Token.String:
                        var next = ReadNode(reader, lookahead);
                        if (next == null) return;
                        output.ChildNodes.Add(next);
                        continue;
                    default:
                        return;
                }
            }
        }

        public override IEnumerable<string> ItemList
        {
            get
            {
                // Yields the name of every child, whether value or group, under each top-level
                // Files group; a Files entry that is a plain value is ignored.
                foreach (var files
                    in Document.ChildNodes.Where(n => n.name == "Files" && n is TreeNode).Cast<TreeNode>())
                    foreach (var file
                        in files.ChildNodes)
                    {
                        yield return file.name;
                    }
            }
        }

        public override IEnumerable<string> ProjectReferences
        {
            get
            {
                // Yields the value of each UserReference value entry inside the top-level
                // References groups; a group named UserReference is skipped by the ValueNode
                // filter.
                foreach (var references
                    in Document.ChildNodes.Where(n => n.name == "References" && n is TreeNode).Cast<TreeNode>())
                    foreach (var reference
                        in references.ChildNodes.Where(n => n.name == "UserReference" && n is ValueNode).Cast<ValueNode>())
                    {
                        yield return reference.value;
                    }
            }
        }
    }
}
