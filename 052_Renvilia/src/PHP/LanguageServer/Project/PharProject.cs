using System;
using System.Collections.Generic;
using System.IO;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Phar;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// A project container for PHAR files.
    /// </summary>
    sealed class PharProject : PharProjectContainer
    {
        /// <summary>
        /// Captured once per archive and used as the version stamp of every document created from
        /// it, so all files in the archive share a single version.
        /// </summary>
        private readonly System.DateTime _lastWriteTime;

        /// <summary>
        /// Creates a <see cref="PharProject"/> from the given path or in-memory content.
        /// </summary>
        /// <param name="virtualName">The path on the server where the PHAR is expected to be located (used to resolve relative paths).</param>
        /// <param name="content">Phar file, non-null.</param>
        public static PharProject TryCreate(string virtualName, MemoryStream content)
        {
            // TryCreate returns null rather than throwing when the content is not a readable
            // archive, so callers must check the result.
            PharFile phar;

            try
            {
                phar = PharFile.OpenPharFile(content, virtualName);
            }
            catch (System.Exception)
            {
                phar = null;
            }

            if (phar != null)
            {
                return new PharProject(phar);
            }

            return null;
        }

        private PharProject(PharFile phar)
            : base(phar)
        {
            _lastWriteTime = PathUtils2.LastWriteTimeOrNow(phar.FileName);

            Initialize(phar);
        }

        protected override IFileInfo CreateNode(string absolutePath, string virtualPath, string content)
        {
            // Files without "<?" cannot contain PHP code, so they get no node and stay out of the
            // project; the same applies to empty entries.
            if (string.IsNullOrEmpty(content) || content.IndexOf("<?", StringComparison.Ordinal) < 0)
            {
                // Empty content or not PHP
                return null;
            }

            var ss = Renvilia.Text.Snapshot.TextSnapFactory.CreateReadOnlyTextSnapshot(null, content, true);

            // A version number of -1 together with the archive time marks these documents as
            // read-only snapshots, not editor buffers.
            var doc = new PhpTextDocument(this, (ClientUri)virtualPath, ss, LanguageFeatures, new VersionStamp(_lastWriteTime, -1));

            var unit = new PhpSourceUnit(doc, null);
            // Files that parse with any errors are dropped entirely, so a broken file in an
            // archive never contributes symbols.
            if (PhpSourceUnit.ParseUnit(unit, this, false, out var _, out var errors) && errors == 0)
            {
                var ipc = unit.PropertyCollection;

                // Parse diagnostics and cached line breaks are removed after a successful parse;
                // the line-break cache no longer matches the offsets once the node is updated.
                ipc.RemoveProperty<CommonError[]>();
                ipc.RemoveProperty<ILineBreaks>(); // offsets changed, remove them

                var ast = GlobalCodeNode.GetNode(unit.Ast);

                // Force makes the container take the freshly parsed tree even if it thinks the
                // content has not changed.
                UpdateNode(ast, content, ContainerUpdateFlags.Force);
                return ast;
            }

            return null;    // something bad happened
        }

        protected override string GetContent(IFileInfo node)
        {
            // Returns null when the node or its snapshot is missing.
            return node?.GetSourceUnit().TextSnapshot?.GetText();
        }

        protected override IEnumerable<IProjectReferences> ResolveReferences()
        {
            // phars can use php manual pages to resolve internal functions
            return new IProjectReferences[] { new PhpManualReferences(this) };
        }
    }
}
