// Stand-in: projection of contained languages out of an HTML document (the language buffer holds the
// contained code; mappings tie its ranges to the document's); only the members that the parts call.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Html.Editor.Projection
{
    /// <summary>A range of the document shown at <see cref="ProjectionStart"/> in the language buffer.</summary>
    public class ProjectionMapping
    {
        public ProjectionMapping(int sourceStart, int projectionStart, int length)
            : this(sourceStart, projectionStart, length, AdditionalContentInclusion.None)
        {
        }

        public ProjectionMapping(int sourceStart, int projectionStart, int length, AdditionalContentInclusion trailingInclusion)
        {
            SourceRange = new TextRange(sourceStart, length);
            ProjectionStart = projectionStart;
            TrailingInclusion = trailingInclusion;
        }

        public ITextRange SourceRange { get; }
        public int SourceStart => SourceRange.Start;
        public int ProjectionStart { get; }
        public int Length => SourceRange.Length;
        public AdditionalContentInclusion TrailingInclusion { get; }
    }

    public class MappingsChangedEventArgs : EventArgs
    {
        public MappingsChangedEventArgs(string text, IReadOnlyList<ProjectionMapping> mappings)
        {
            Text = text;
            Mappings = mappings;
        }

        public string Text { get; }
        public IReadOnlyList<ProjectionMapping> Mappings { get; }
    }

    /// <summary>
    /// A projection buffer whose text is made of literal text and ranges of the document (the mappings).
    /// </summary>
    public class ProjectionBuffer
    {
        public ProjectionBuffer(ITextBuffer diskBuffer, IProjectionBuffer projectionBuffer)
        {
            DiskBuffer = diskBuffer;
            IProjectionBuffer = projectionBuffer;
        }

        private string _text = string.Empty;

        public ITextBuffer DiskBuffer { get; }
        public IProjectionBuffer IProjectionBuffer { get; }

        public event EventHandler<MappingsChangedEventArgs> MappingsChanged;

        /// <summary>
        /// Makes the buffer read <paramref name="text"/>, where each mapping's range shows the document's
        /// text at its source range (tracked as the document changes).
        /// </summary>
        /// <summary>Maps the text set last anew.</summary>
        public void SetMappings(ProjectionMapping[] mappings)
        {
            SetTextAndMappings(_text, mappings);
        }

        public void SetTextAndMappings(string text, ProjectionMapping[] mappings)
        {
            _text = text ?? string.Empty;
            text = _text;
            var snapshot = DiskBuffer.CurrentSnapshot;
            var spans = new List<object>();
            int position = 0;
            foreach (var mapping in mappings)
            {
                if (mapping.ProjectionStart < position || mapping.SourceRange.End > snapshot.Length)
                {
                    continue;
                }
                if (mapping.ProjectionStart > position)
                {
                    spans.Add(text.Substring(position, mapping.ProjectionStart - position));
                }
                var mode = (mapping.TrailingInclusion & AdditionalContentInclusion.After) != 0 ? SpanTrackingMode.EdgeInclusive : SpanTrackingMode.EdgeExclusive;
                spans.Add(snapshot.CreateTrackingSpan(mapping.SourceStart, mapping.Length, mode));
                position = mapping.ProjectionStart + mapping.Length;
            }
            if (position < text.Length)
            {
                spans.Add(text.Substring(position));
            }
            IProjectionBuffer.ReplaceSpans(0, IProjectionBuffer.CurrentSnapshot.SpanCount, spans, EditOptions.None, this);
            MappingsChanged?.Invoke(this, new MappingsChangedEventArgs(text, mappings));
        }
    }

    /// <summary>The projection buffer of one contained language.</summary>
    public class LanguageProjectionBuffer : ProjectionBuffer
    {
        public LanguageProjectionBuffer(ITextBuffer diskBuffer, IProjectionBuffer projectionBuffer, IContentType contentType)
            : base(diskBuffer, projectionBuffer)
        {
            ContentType = contentType;
        }

        public IContentType ContentType { get; }
    }

    public class ProjectionBufferCreatedEventArgs : EventArgs
    {
        public ProjectionBufferCreatedEventArgs(IContentType contentType, LanguageProjectionBuffer projectionBuffer)
        {
            ContentType = contentType;
            ProjectionBuffer = projectionBuffer;
        }

        public IContentType ContentType { get; }
        public LanguageProjectionBuffer ProjectionBuffer { get; }
    }

    /// <summary>
    /// The language buffers of one document, one per content type, made by the projection buffer factory.
    /// An editor that hosts the document attaches it to the document's buffer.
    /// </summary>
    public sealed class ProjectionBufferManager
    {
        private readonly ITextBuffer _diskBuffer;
        private readonly IProjectionBufferFactoryService _factory;
        private readonly Dictionary<IContentType, LanguageProjectionBuffer> _buffers = new Dictionary<IContentType, LanguageProjectionBuffer>();

        public ProjectionBufferManager(ITextBuffer diskBuffer, IProjectionBufferFactoryService factory)
        {
            _diskBuffer = diskBuffer;
            _factory = factory;
            diskBuffer.Properties[typeof(ProjectionBufferManager)] = this;
        }

        public event EventHandler<ProjectionBufferCreatedEventArgs> LanguageBufferCreated;

        public static ProjectionBufferManager FromTextBuffer(ITextBuffer textBuffer)
        {
            return textBuffer != null && textBuffer.Properties.TryGetProperty(typeof(ProjectionBufferManager), out ProjectionBufferManager manager) ? manager : null;
        }

        public LanguageProjectionBuffer GetProjectionBuffer(IContentType contentType)
        {
            if (!_buffers.TryGetValue(contentType, out var buffer))
            {
                var projection = _factory.CreateProjectionBuffer(null, new List<object>(), ProjectionBufferOptions.None, contentType);
                buffer = new LanguageProjectionBuffer(_diskBuffer, projection, contentType);
                _buffers.Add(contentType, buffer);
                LanguageBufferCreated?.Invoke(this, new ProjectionBufferCreatedEventArgs(contentType, buffer));
            }
            return buffer;
        }
    }
}
