// Stand-in for the web tools' shared IDE library (Microsoft.WebTools.Shared.VS): only the types
// and members that the parts call.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.WebTools.Shared.VS
{
    /// <summary>
    /// Where in the solution the files that make a tool package needed are looked for.
    /// </summary>
    public enum SolutionFileLocation
    {
        ProjectRoot,
        SolutionParentFolders,
    }
}

namespace Microsoft.WebTools.Shared.VS.VisualStudio
{
    public enum SolutionChangedReason
    {
        Load,
        Unload,
        Save,
        Create,
        Rename,
    }

    public class SolutionLoadingEventArgs : EventArgs
    {
        public SolutionLoadingEventArgs(string solutionFile)
        {
            SolutionFile = solutionFile;
        }

        public string SolutionFile { get; }
    }

    public class SolutionEventsListenerEventArgs : EventArgs
    {
        public SolutionEventsListenerEventArgs(IVsHierarchy hierarchy, SolutionChangedReason changedReason)
        {
            Hierarchy = hierarchy;
            ChangedReason = changedReason;
        }

        public IVsHierarchy Hierarchy { get; }

        public SolutionChangedReason ChangedReason { get; }
    }

    /// <summary>
    /// The solution's load, unload and project change events.
    /// </summary>
    public interface ISolutionEventsListener
    {
        event EventHandler<SolutionLoadingEventArgs> SolutionLoading;

        event EventHandler SolutionUnloaded;

        event EventHandler<SolutionEventsListenerEventArgs> SolutionProjectChanged;
    }
}

namespace Microsoft.WebTools.Shared.VS.Services
{
    /// <summary>
    /// A file or folder that document events name.
    /// </summary>
    public interface IDocumentLocation
    {
        bool PhysicalFileExists { get; }

        bool GetPhysicalPath(out Uri path);
    }

    /// <summary>
    /// Told about changes of the files it registered for.
    /// </summary>
    public interface IDocumentEventListener
    {
        void DirtyStateChanged(IDocumentLocation file, bool isDirty, bool isClosing);

        void DirectoryChanged(IDocumentLocation directory);

        void FileChanged(IDocumentLocation file, bool savedByVisualStudio);
    }

    public interface IDocumentEventServices
    {
        void RegisterFileListeners(IDocumentEventListener listener, IEnumerable<Uri> files);

        void UnregisterFileListeners(IDocumentEventListener listener);
    }
}

namespace Microsoft.WebTools.Shared.VS.Helpers
{
    /// <summary>
    /// MEF metadata of a task runner: the file names it reads tasks from.
    /// </summary>
    public interface ITaskRunnerMetadata
    {
        string[] FilesNames { get; }
    }
}
