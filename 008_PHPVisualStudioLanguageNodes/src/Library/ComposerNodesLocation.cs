using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System.IO;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// <see cref="ILibraryNodeLocation"/> implementation converting relative composer file paths in <see cref="LibraryNodeSpan"/>
    /// to absolute paths pointing to the package location.
    /// </summary>
    public sealed class ComposerNodesLocation : DefaultLibraryNodeLocation
    {
        /// <summary>
        /// Full path to package folder or <c>null</c> if not available.
        /// </summary>
        public string PackageRoot { get; }

        public ComposerNodesLocation(string packageRoot)
        {
            this.PackageRoot = packageRoot;
        }

        public override INodeSpan GetNodeSpan(INode node)
        {
            // rebuild source locations from the libraries sources package path
            if (node is BaseLibraryNode lnode)
            {
                string file = null;
                int line = -1;

                // Walks outward through the enclosing library nodes until one names a file. The
                // line is kept from the innermost node that reported one.
                for (var n = lnode; n != null && file == null; n = n.Scope as BaseLibraryNode)
                {
                    n.TryGetUri(out file, out int l);
                    if (line < 0) line = l; // remember the closest position
                }

                if (file != null)
                {
                    var realfile = file;
                    bool fromarchive = realfile.IndexOf(".phar/") >= 0;

                    if (PackageRoot != null)
                    {
                        // "{PackageRoot}/...."
                        realfile = Path.Combine(PackageRoot, realfile);
                    }

                    if (!fromarchive)
                    {
                        // (x,0) some line number, column 0
                        return new LibraryNodeSpan(lnode, realfile, line);
                    }
                    else
                    {
                        return new LibraryNodeSpan(lnode, "phar://" + realfile.Replace('\\', '/'), line);
                    }
                }

                // no info available
                return new LibraryNodeSpan(lnode);
            }

            return base.GetNodeSpan(node);
        }
    }

    /// <summary>
    /// Represents <see cref="INodeSpan"/> for a given library node <see cref="BaseLibraryNode"/>.
    /// </summary>
    internal sealed class LibraryNodeSpan : INodeSpan
    {
        readonly BaseLibraryNode _node;
        readonly bool _generated;

        string _filename;
        int _line;
        int _column;

        /// <summary>
        /// Creates a <see cref="INodeSpan"/> which has generated code due to no specific file info present.
        /// <see cref="FileName"/> is generated on first access.
        /// </summary>
        public LibraryNodeSpan(BaseLibraryNode node)
        {
            _node = node ?? throw new System.ArgumentNullException(nameof(node));
            _generated = true;
        }

        /// <summary>
        /// Creates a <see cref="INodeSpan"/> of a given file (<paramref name="filename"/>) defined at specific <paramref name="line"/>.
        /// </summary>
        public LibraryNodeSpan(BaseLibraryNode node, string filename, int line)
            : this(node)
        {
            _filename = filename;
            _line = line;
            _column = 0;
            _generated = false;
        }

        public bool IsPseudoCode()
        {
            return _generated;
        }

        /// <summary>
        /// Generates the dummy PHP code to represent this code.
        /// </summary>
        public bool IsPseudoCode(out string code, out int line, out int column)
        {
            if (_generated == false)
            {
                // NOTE: This should not happen, it is generated only in the case when it is pseudocode
                code = null;
                line = column = 0;
                return false;
            }

            // Table type members generate code for their enclosing type, so the stub shows the
            // whole type with the member positioned inside it.
            BaseLibraryNode node =
                (_node is Renvilia.PHP.Nodes.Tables.ITableTypeMember table_member) ?
                ((_node.Scope as BaseLibraryNode) ?? _node) :
                _node;

            using (var scope = Renvilia.PHP.DocComments.ObjectPool.ListPool<string>.Scoped(out var writer))
            {
                writer.Add("<?php // Generated code");
                writer.Add(string.Empty);

                int pos_history = 0;

                // let the node generate it's PHP code
                // note: each call of GenerateCode adds lines into the "writer"
                node.GenerateCode(writer, _node, ref pos_history);

                if (writer.Count == 0)
                {
                    code = string.Empty;
                    line = column = -1;
                    return false;
                }

                if (pos_history >= writer.Count) pos_history = writer.Count - 1;
                if (pos_history < 0) pos_history = 0;

                var lstr = writer[pos_history] ?? string.Empty;

                // The column is the first non-blank character on that line, or 0 when the line is
                // all whitespace.
                int pos = System.Math.Max(0, lstr.IndexOfNonWhiteSpace());

                code = string.Join("\n", writer);
                line = pos_history;
                column = pos;
            }

            return true;
        }

        /// <summary>
        /// Generates fake location for generated code.
        /// </summary>
        void EnsureIntialized()
        {
            if (_filename == null)
            {
                this.InitializeLocation();
            }
        }

        void InitializeLocation()
        {
            // traverse to the root type node first
            BaseLibraryNode node =
                        (_node is Renvilia.PHP.Nodes.Tables.ITableTypeMember tablemember) ?
                        ((_node.Scope as BaseLibraryNode) ?? _node) :
                        _node;

            // get root library node (built-in functions or manual):
            var root = NodeHelpers.GetRoot(node);
            // Only the last path segment of the library name is kept, so the name forms one
            // directory level.
            var filename = root.Name;

            // replace chars that cannot exist as dirs
            if (filename.IndexOf(Path.DirectorySeparatorChar) != -1)
            {
                filename = filename.Substring(filename.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }

            // get faked filename for that node,
            // ignore the ".phar" or any other extension here
            _filename =
                Path.Combine(Path.GetTempPath(),                          // c:\Temp\

                "$Metadata$",                                       // \$Metadata$\

                // {hash(library name)}${library name}
                root.Name.GetHashCode().ToString("X") + "$" + filename.Replace(':', '.').Replace('/', '.').Replace('?', '.').Replace('*', '.'),

                // Branch\Name.php
                node.Name.Replace('\\', '.') + ".php");

            if (this.IsPseudoCode(out var code, out _line, out _column))
            {
                // ensure the file exists
                if (File.Exists(_filename) == false || File.ReadAllText(_filename) != code)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_filename));
                    File.WriteAllText(_filename, code, System.Text.Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// First access may create a file under the temp folder.
        /// </summary>
        public string FileName
        {
            get
            {
                EnsureIntialized();
                return _filename;
            }
        }

        public Renvilia.PHP.Syntax.SourceUnit SourceUnit => null;

        /// <summary>
        /// Name of the Library containing this node.
        /// </summary>
        public string LibraryName => NodeHelpers.GetRoot(_node).Name;

        public Renvilia.PHP.Errors.ShortPosition Position
        {
            get
            {
                EnsureIntialized();
                return new Renvilia.PHP.Errors.ShortPosition(_line, _column);
            }
        }

        public Renvilia.PHP.Errors.ShortPosition PositionInFile => this.Position;

        public Renvilia.PHP.Nodes.PositionRange RangeInFile => new PositionRange(this.Position, 0);
    }
}
