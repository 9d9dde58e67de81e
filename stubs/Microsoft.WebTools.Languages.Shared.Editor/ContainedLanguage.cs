// Stand-in: the contained language host contracts of the web tools' shared editor library (how a
// language projected out of an HTML document talks to the document); only the members that the parts
// call or implement.
using System;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.WebTools.Languages.Shared.Editor.Workspace;

namespace Microsoft.WebTools.Languages.Shared.Editor.Workspace
{
    /// <summary>The project item behind a document.</summary>
    public interface IWebWorkspaceItem
    {
        string Path { get; }
    }
}

namespace Microsoft.WebTools.Languages.Shared.Editor.ContainedLanguage
{
    /// <summary>Indent of a line of contained code, given by the host document.</summary>
    public struct ContainedLineIndentSettings
    {
        public int Indent { get; set; }
    }

    public interface IContainedLanguageSettings
    {
        bool FormatOnPaste { get; }
        bool EnableSyntaxCheck { get; }
        bool EnableCompletion { get; }
        ContainedLineIndentSettings GetLineIndent(int lineNumber);
    }

    public class ContainedLanguageHostClosingEventArgs : EventArgs
    {
        public ContainedLanguageHostClosingEventArgs(IContainedLanguageHost host, IProjectionBuffer projectionBuffer)
        {
            Host = host;
            ProjectionBuffer = projectionBuffer;
        }

        public IContainedLanguageHost Host { get; }
        public IProjectionBuffer ProjectionBuffer { get; }
    }

    /// <summary>The document that holds a contained language's projection buffer.</summary>
    public interface IContainedLanguageHost
    {
        IProjectionBuffer ProjectionBuffer { get; }
        string DocumentPath { get; }
        IBufferGraph BufferGraph { get; }
        IContainedLanguageSettings ContainedLanguageSettings { get; set; }
        event EventHandler<ContainedLanguageHostClosingEventArgs> Closing;
        object SetContainedCommandTarget(ITextView textView, object containedCommandTarget);
        void RemoveContainedCommandTarget(ITextView textView);
    }

    public interface IWebContainedLanguageHost
    {
        IWebWorkspaceItem WebWorkspaceItem { get; }
        ICommandTarget GetContainedCommandTarget(ITextView textView);
    }
}

namespace Microsoft.WebTools.Languages.Shared.VS.ContainedLanguage
{
    /// <summary>The Visual Studio side of a contained language host.</summary>
    public interface IContainedLanguageHostVs
    {
        IVsTextViewFilter TextViewFilter { get; set; }
        IVsLanguageDebugInfo ContainedLanguageDebugInfo { get; set; }
        IVsLanguageContextProvider ContainedLanguageContextProvider { get; set; }
    }
}
