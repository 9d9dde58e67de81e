// Stand-in: the web tools' shared editor services; only the members that the parts call.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace Microsoft.WebTools.Languages.Shared.Editor
{
    public enum CommandResult
    {
        NotSupported,
        Executed,
        Disabled,
    }

    [Flags]
    public enum CommandStatus
    {
        NotSupported = 0,
        Supported = 1,
        Enabled = 2,
        SupportedAndEnabled = Supported | Enabled,
        Invisible = 4,
        Latched = 8,
    }

    /// <summary>A handler of editor commands (a command group and id).</summary>
    public interface ICommandTarget
    {
        CommandStatus Status(Guid group, int id);
        CommandResult Invoke(Guid group, int id, object inputArg, ref object outputArg);
        void PostProcessInvoke(CommandResult result, Guid group, int id, object inputArg, ref object outputArg);
    }

    /// <summary>The content types a component applies to.</summary>
    public interface IComponentContentTypes
    {
        IEnumerable<string> ContentTypes { get; }
    }

    /// <summary>
    /// The MEF exports of <typeparamref name="T"/> whose [ContentType] metadata names a content type.
    /// </summary>
    public static class ComponentLocatorForContentType<T, TMetadata> where TMetadata : IComponentContentTypes
    {
        public static IEnumerable<Lazy<T, TMetadata>> ImportMany(string contentType)
        {
            var componentModel = Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel;
            if (componentModel == null)
            {
                return Enumerable.Empty<Lazy<T, TMetadata>>();
            }
            return componentModel.DefaultExportProvider.GetExports<T, TMetadata>()
                .Where(e => e.Metadata.ContentTypes.Any(c => string.Equals(c, contentType, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
    }
}

namespace Microsoft.WebTools.Languages.Shared.Editor.Services
{
    /// <summary>
    /// Services attached to a text buffer or view (any property owner), one per service type.
    /// </summary>
    public static class ServiceManager
    {
        public static T GetService<T>(IPropertyOwner propertyOwner) where T : class
        {
            if (propertyOwner == null)
            {
                return null;
            }
            if (propertyOwner.Properties.TryGetProperty(typeof(T), out object service))
            {
                return service as T;
            }
            // A service may be registered under a type it derives from or implements.
            return propertyOwner.Properties.PropertyList.Select(p => p.Value).OfType<T>().FirstOrDefault();
        }

        public static void AddService<T>(T service, IPropertyOwner propertyOwner) where T : class
        {
            propertyOwner.Properties[typeof(T)] = service;
        }
    }
}

namespace Microsoft.WebTools.Languages.Shared.Editor.Text
{
    /// <summary>A text provider over a snapshot.</summary>
    public interface ITextSnapshotProvider
    {
        ITextSnapshot Snapshot { get; }
    }
}

namespace Microsoft.WebTools.Languages.Shared.Editor.Formatting
{
    public interface IEditorFormatter
    {
    }

    public interface IEditorRangeFormatter
    {
    }

    /// <summary>Exported with [ContentType]: the formatters of a content type, null where it has none.</summary>
    public interface IEditorFormatterProvider
    {
        IEditorFormatter CreateFormatter();
        IEditorRangeFormatter CreateRangeFormatter();
    }
}

namespace Microsoft.WebTools.Languages.Shared.Editor.Controller
{
    /// <summary>Exported with [ContentType]: command targets to put on a view of that content.</summary>
    public interface IControllerFactory
    {
        IEnumerable<ICommandTarget> GetControllers(ITextView textView, ITextBuffer textBuffer);
    }

    /// <summary>The views open on a text buffer, the one last focused first.</summary>
    public sealed class TextViewData
    {
        internal readonly List<ITextView> Views = new List<ITextView>();

        public ITextView LastActiveView => Views.LastOrDefault();
    }

    /// <summary>
    /// Tracks which views show which buffers (as the editor connects and closes them).
    /// </summary>
    [Export(typeof(IWpfTextViewConnectionListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    public sealed class TextViewConnectionListener : IWpfTextViewConnectionListener
    {
        public static TextViewData GetTextViewDataForBuffer(ITextBuffer textBuffer)
        {
            if (textBuffer != null && textBuffer.Properties.TryGetProperty(typeof(TextViewData), out TextViewData data) && data.Views.Count > 0)
            {
                return data;
            }
            return null;
        }

        public void SubjectBuffersConnected(IWpfTextView textView, ConnectionReason reason, System.Collections.ObjectModel.Collection<ITextBuffer> subjectBuffers)
        {
            foreach (var buffer in subjectBuffers)
            {
                var data = buffer.Properties.GetOrCreateSingletonProperty(typeof(TextViewData), () => new TextViewData());
                data.Views.Remove(textView);
                data.Views.Add(textView);
            }
            textView.GotAggregateFocus -= OnGotFocus;
            textView.GotAggregateFocus += OnGotFocus;
        }

        public void SubjectBuffersDisconnected(IWpfTextView textView, ConnectionReason reason, System.Collections.ObjectModel.Collection<ITextBuffer> subjectBuffers)
        {
            foreach (var buffer in subjectBuffers)
            {
                if (buffer.Properties.TryGetProperty(typeof(TextViewData), out TextViewData data))
                {
                    data.Views.Remove(textView);
                }
            }
            if (reason == ConnectionReason.TextViewLifetime)
            {
                textView.GotAggregateFocus -= OnGotFocus;
            }
        }

        private static void OnGotFocus(object sender, EventArgs e)
        {
            var view = (ITextView)sender;
            foreach (var buffer in view.BufferGraph.GetTextBuffers(b => b.Properties.ContainsProperty(typeof(TextViewData))))
            {
                var data = buffer.Properties.GetProperty<TextViewData>(typeof(TextViewData));
                data.Views.Remove(view);
                data.Views.Add(view);
            }
        }
    }
}
