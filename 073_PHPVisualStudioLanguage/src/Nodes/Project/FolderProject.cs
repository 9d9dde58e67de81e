using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// The PHP files of a folder outside the solution (an include path), as a project that other projects reference.
    /// </summary>
    internal class FolderProject : VsProjectContainer
    {
        readonly bool _includeSubdirectories;
        readonly string[] _includedFiles;
        IReference[] _references = Array.Empty<IReference>();
        int _contentInitialized;

        /// <summary>
        /// The PHP files of the folder <paramref name="path"/>, and of its subfolders when <paramref name="includeSubdirectories"/>.
        /// </summary>
        public FolderProject(string name, string path, IProjectSettingsStorage settings, bool includeSubdirectories)
            : this(name, path, settings, includeSubdirectories, null)
        {
        }

        /// <summary>
        /// The files of the folder <paramref name="path"/>: <paramref name="includedFiles"/> when given, otherwise the PHP files found on disk.
        /// </summary>
        protected FolderProject(string name, string path, IProjectSettingsStorage settings, bool includeSubdirectories, string[] includedFiles)
        {
            ProjectName = name ?? throw new ArgumentNullException(nameof(name));
            ProjectDir = path ?? throw new ArgumentNullException(nameof(path));
            Settings = settings;
            _includeSubdirectories = includeSubdirectories;
            _includedFiles = includedFiles;

            InitContent();
        }

        public override string ProjectName { get; }

        public override string ProjectDir { get; }

        /// <summary>
        /// The references the folder gets besides those its reference providers resolve (e.g. the PHP extensions).
        /// </summary>
        public void SetReferences(IReference[] references)
        {
            _references = references ?? Array.Empty<IReference>();
        }

        public override IReference[] References
        {
            get
            {
                var resolved = base.References;
                return _references.Length == 0 ? resolved : resolved.Concat(_references).ToArray();
            }
        }

        /// <summary>
        /// Queues the files of the folder to be parsed the first time; later calls queue the files the project does not have
        /// (e.g. after they were removed when the folder was not reachable).
        /// </summary>
        public void InitContent()
        {
            bool first = Interlocked.Exchange(ref _contentInitialized, 1) == 0;
            foreach (var file in EnumerateSourceFiles())
            {
                if (first || GetNode(file) == null)
                {
                    ProcessPhpQueue.Enqueue(file, this, false, ContainerUpdateFlags.None);
                }
            }
        }

        IEnumerable<string> EnumerateSourceFiles()
        {
            if (_includedFiles != null)
            {
                return _includedFiles.Select(f => Path.IsPathRooted(f) ? f : Path.Combine(ProjectDir, f)).Where(File.Exists);
            }

            if (!Directory.Exists(ProjectDir))
            {
                return Enumerable.Empty<string>();
            }

            try
            {
                var option = _includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                return Directory.GetFiles(ProjectDir, "*", option).Where(SolutionHierarchy.IsPhpFileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger?.Log(true, $"Folder '{ProjectDir}' cannot be read: {ex.Message}");
                return Enumerable.Empty<string>();
            }
        }
    }

    /// <summary>
    /// A folder outside the solution of which only the listed files belong to the project.
    /// </summary>
    internal sealed class StaticFolderProject : FolderProject
    {
        public StaticFolderProject(string name, string path, string[] includedFiles, IProjectSettingsStorage settings)
            : base(name, path, settings, false, includedFiles ?? throw new ArgumentNullException(nameof(includedFiles)))
        {
        }
    }
}
