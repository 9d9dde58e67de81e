/*
 * Declares the notifications a composer service receives when projects open, close, or all close.
 */
namespace Renvilia.VisualStudio.Composer
{
    interface IComposerServiceInternal
    {
        void AllProjectsClosed();

        void ProjectClosed(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy project);

        void ProjectOpened(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy project);
    }
}
