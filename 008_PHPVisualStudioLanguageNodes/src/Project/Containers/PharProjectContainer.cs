using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;
using Renvilia.PHP.Phar;
using System.IO;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.Utils.EditorConfig;

namespace PHP.VisualStudio.Language.Nodes.Project.Containers
{
    /// <summary>
    /// Represents a project container for PHP Archives.
    /// </summary>
    public abstract class PharProjectContainer : ProjectContainer, IPharProject
    {
        /// <summary>
        /// Represents the PHAR file scheme.
        /// </summary>
        public static string PharFileScheme => "phar://";

        /// <summary>
        /// Gets the path to the Phar's file.
        /// </summary>
        public string PharFilePath { get; }

        /// <summary>
        /// Gets the name of the project.
        /// </summary>
        public override string ProjectName { get; }

        /// <summary>
        /// Gets the path to the project directory.
        /// </summary>
        public override string ProjectDir { get; }

        string IPharProject.PharCompression => null;

        KeyValuePair<string, string> IPharProject.PharSignature => default(KeyValuePair<string, string>);

        IDictionary<string, string> IPharProject.PharMetadata => null;

        /// <summary>
        /// Gets whether the project directory is readonly.
        /// </summary>
        public override bool IsReadonly => true;

        /// <summary>
        /// We can not create new nodes inside .phar archives.
        /// </summary>
        protected override IProjectFolderContentService ContentService => null;

        /// <summary>
        /// Convention settings for composite project.
        /// </summary>
        protected override IConventionProvider ConventionProvider => null;

        /// <summary>
        /// Optimization.
        /// </summary>
        protected override bool EnableComposerNodes => false;

        /// <summary>
        /// Initializes a new instance of the <see cref="PharProjectContainer"/> class.
        /// </summary>
        /// <param name="file">The PHAR archive.</param>
        protected PharProjectContainer(PharFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            // Backslashes become forward slashes so fake paths built from this use one separator.
            this.PharFilePath = file.FileName.Replace("\\", "/");
            this.ProjectName = Path.GetFileName(file.FileName);
            this.ProjectDir = Path.GetDirectoryName(file.FileName);
        }

        /// <summary>
        /// Initializes items of the API's package.
        /// </summary>
        protected void Initialize(PharFile file)
        {
            // The stub is exposed as a file named after the archive, for example "tool.phar" gives
            // "tool.php"; empty stub code creates no node.
            this.CreateNode(Path.GetFileNameWithoutExtension(file.FileName) + ".php", file.StubCode);

            // Entries are added in parallel, so CreateNode and UpdateNode must tolerate concurrent
            // calls.
            Parallel.ForEach(file.Manifest.Entries.Values, (entry) =>
            {
                // Only file entries containing "<?" become nodes; others are skipped without being
                // parsed.
                if (entry.IsFile && entry.Code.IndexOf("<?", StringComparison.Ordinal) >= 0) // cheap test for PHP_OPEN_TAG 
                {
                    this.CreateNode(entry.Name, entry.Code);
                }
            });
        }

        /// <summary>
        /// Access to the given node or node element.
        /// </summary>
        /// <param name="entryPath">Phar entry path (not the fake path).</param>
        /// <param name="fakeFullPath">Fake full path. Can be null. In that case the <paramref name="entryPath"/> is converted to fake full path.</param>
        /// <param name="code">The node's code.</param>
        /// <returns>Returns created <see cref="IFileInfo"/>.</returns>
        protected abstract IFileInfo CreateNode(string entryPath, string fakeFullPath, string code);

        /// <summary>
        /// Gets content of given node.
        /// </summary>
        protected abstract string GetContent(IFileInfo node);

        /// <summary>
        /// The fake path for given entry path.
        /// </summary>
        private string FakeFullPath(string entryPath)
        {
            return (PharFileScheme + PharFilePath + "/" + entryPath).Replace("\\", "/");
        }

        /// <summary>
        /// Gets the entry path from the file's system path.
        /// </summary>
        /// <param name="node">The source file info.</param>
        /// <returns>Entry path.</returns>
        public string GetEntryPathOfNode(IFileInfo node)
        {
            return GetEntryPathOfNode(node?.FileName);
        }

        /// <summary>
        /// Gets the entry path from the file's system path.
        /// </summary>
        /// <param name="fakeFullPath">File path.</param>
        /// <returns>The entry path.</returns>
        public string GetEntryPathOfNode(string fakeFullPath)
        {
            if (fakeFullPath == null)
            {
                return null;
            }

            // remove the scheme and the project path prefix:
            if (fakeFullPath.StartsWith(PharFileScheme, StringComparison.OrdinalIgnoreCase))
            {
                fakeFullPath = fakeFullPath.Substring(PharFileScheme.Length);
            }

            if (PathUtils.IsSubPath(PharFilePath.AsSpan(), fakeFullPath.AsSpan(), out var relative, StringComparison.InvariantCultureIgnoreCase))
            {
                fakeFullPath = relative.ToString();
            }

            //filter invalid self
            if (fakeFullPath.Length == 0)
            {
                fakeFullPath = Path.GetFileNameWithoutExtension(this.ProjectName) + ".php";
            }

            return fakeFullPath.Replace('\\', '/');
        }

        /// <summary>
        /// Creates new phar entry node.
        /// </summary>
        /// <param name="entryPath">Path within the .phar archive.</param>
        /// <param name="code">The node content.</param>
        private void CreateNode(string entryPath, string code)
        {
            // Entries with null or empty code get no node.
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            var node = this.CreateNode(entryPath, FakeFullPath(entryPath), code);
            if (node != null)
            {
                UpdateNode(node, code, ContainerUpdateFlags.Added);
            }
        }

        /// <summary>
        /// Gets content of given entry.
        /// </summary>
        /// <param name="path">Phar entry path. Can start with path separator or another prefix to be used by this method.</param>
        /// <returns>PHP code or <c>null</c>.</returns>
        public string GetPharEntryContent(string path)
        {
            if (path == null)
            {
                return null;
            }

            path = path.Replace('\\', '/'); // ensure path separator

            IFileInfo node;

            // try the fake full path:
            if ((node = GetNode(path)) != null)
            {
                return GetContent(node);
            }

            // search this full path within the current phar file (ignoring the part of which phar archive this file is located in):
            return GetContent(GetNode(FakeFullPath(GetEntryPathOfNode(path))));
        }
    }
}
