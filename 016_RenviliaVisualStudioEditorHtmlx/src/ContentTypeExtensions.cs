/*
 * Gathers static extension helpers for the HTML-like editor: filtering Web Tools artifact
 * processors by content type, string and character tests, opening help URLs, converting and
 * mapping spans through projection buffers, splitting projection mappings around artifacts, and
 * locating COM and MEF services. SplitMappings walks its mappings and artifacts together in one
 * forward pass, so it expects both ordered by source start. The service helpers cache the
 * component model and text document factory in static fields on first access, so GetTextDocument
 * depends on ComponentModel resolving through the shell service provider.
 */
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.Text.Projection;
using Nodes = Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;
using System.Security.Permissions;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Utilities;
using System.Runtime.InteropServices;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Shared.Text;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.WebTools.Languages.Html.Editor.Settings;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    /// Additional and helper functions for accessing and mapping content types.
    /// </summary>
    public static class ContentTypeExtensions
    {

        #region Artifact and Artifact Processor extensions copied from Web Tools.

        /// <summary>
        /// The name of the template processor within Web Tools.
        /// </summary>
        const string _templateProcessor = "HtmlTemplateArtifactProcessor";
        /// <summary>
        /// Returns true if this provider is not processing templates.
        /// </summary>
        public static bool IsNotHtmlTemplateProcessor(this IArtifactProcessor processor)
        {
            // Matches on the runtime type's full name containing the processor name, so any type
            // whose name includes that text is filtered out.
            return !processor.GetType().ToString().Contains(_templateProcessor);
        }

        /// <summary>
        /// Returns all custom artifact processors associated with this content type.
        /// </summary>
        public static IEnumerable<IArtifactProcessor> ContentArtifactProcessors(this IContentType contentType)
        {
            // Delegates to the string overload with the content type's name.
            return contentType.TypeName.ContentArtifactProcessors();
        }

        /// <summary>
        /// Imports every artifact processor provider registered for the content type name, asks
        /// each for its processor, and drops the template processor.
        /// </summary>
        public static IEnumerable<IArtifactProcessor> ContentArtifactProcessors(this string contentType)
        {
            return
                (from provider in Microsoft.WebTools.Languages.Shared.Editor.ComponentLocatorForContentType<IArtifactProcessorProvider, Microsoft.WebTools.Languages.Shared.Editor.IComponentContentTypes>.ImportMany(contentType)
                 select provider.Value.GetProcessor())
                 .Where(IsNotHtmlTemplateProcessor);
        }
        #endregion

        #region String and char helpers.

        /// <summary>
        /// Returns true if the text indexed with position contains text matching match.
        /// </summary>
        public static bool ContainsAt(this string text, string match, int position)
        {
            // The match must fit entirely inside text starting at position, so an empty text
            // always gives false, and so does an empty match at position == text.Length; for
            // "abc", "bc" at 1, 1 + 2 <= 3 passes.
            bool result = position >= 0 && position < text.Length && (position + match.Length <= text.Length);
            // Compares character by character and stops at the first mismatch because result
            // guards the loop; "abc", "bd" at 1 compares b == b, then c != d, giving false.
            for (int i = 0; result && i < match.Length; result &= text[position + i] == match[i], i++)
                ;
            return result;
        }

        #endregion

        #region OpenF1HelpUrl

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static void OpenF1HelpUrl(this string url)
        {
            // A null or empty URL records a telemetry event and shows an information message
            // instead of starting a process.
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // Passes the URL to Process.Start, which hands it to the shell to open with
                    // its registered handler.
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    // The failure is reported to the guarded operations handler and shown to the
                    // user; the exception does not propagate to the caller.
                    GuardedOperations.Singleton.HandleException("TwigLanguage", ex);
                    MessageBox.Show(
                        "Url '" + url + "' could not be opened.\n" + ex.Message,
                        "Microsoft Visual Studio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand
                    );
                }
            }
            else
            {
                Shell.Services.Telemetry.TrackEvent("TwigF1Help Not Found");
                MessageBox.Show(
                    "Help Not Available",
                    "Microsoft Visual Studio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }
        #endregion

        #region Renvilia extensions

        /// <summary>
        /// Start and length carry over unchanged; only the span type differs.
        /// </summary>
        public static Microsoft.VisualStudio.Text.Span ToVsSpan(this Renvilia.PHP.Text.Span span) => new Microsoft.VisualStudio.Text.Span(span.Start, span.Length);

        /// <summary>
        /// Only ASCII digits and letters qualify; underscores and non-ASCII letters return false.
        /// </summary>
        public static bool IsAlphanumeric(this char c) => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

        #endregion

        #region Projection helpers

        /// <summary>
        /// The string is the content type name, and the buffer supplies the content type it is
        /// tested against.
        /// </summary>
        public static bool IsOfType(this string contentType, ITextBuffer buffer) => buffer.ContentType.IsOfType(contentType);

        /// <summary>
        /// The caret of <paramref name="view"/> in its buffer of <paramref name="contentType"/>, or
        /// null where the caret is not in such a buffer.
        /// </summary>
        public static SnapshotPoint? GetCaretPos(this ITextView view, string contentType)
            => view.Caret.Position.Point.GetPoint(buffer => buffer.ContentType.IsOfType(contentType), PositionAffinity.Successor);

        /// <summary>
        /// Maps a span of the source buffer's current snapshot into the projection's current
        /// snapshot; null unless the result is exactly one span.
        /// </summary>
        public static SnapshotSpan? MapSpanToProjection(this Microsoft.VisualStudio.Text.Span span, IProjectionBuffer projection, ITextBuffer buffer)
        {
            var mappedSpan = projection.CurrentSnapshot.MapFromSourceSnapshot(new SnapshotSpan(buffer.CurrentSnapshot, span));
            if (mappedSpan.Count != 1)
                return null;

            return new SnapshotSpan(projection.CurrentSnapshot, mappedSpan[0]);
        }

        /// <summary>
        /// The span is in projection coordinates and is mapped down to the source snapshots; only a
        /// single contiguous source span is returned, otherwise null.
        /// </summary>
        public static SnapshotSpan? MapSpanFromProjection(this Microsoft.VisualStudio.Text.Span span, IProjectionBuffer projection, ITextBuffer buffer)
        {
            var mappedSpan = projection.CurrentSnapshot.MapToSourceSnapshots(span);
            if (mappedSpan.Count != 1)
                return null;

            return mappedSpan[0];
        }

        /// <summary>
        /// Cuts each mapping so no artifact text stays inside it. For a mapping at source 0,
        /// projection 0, length 20, and an artifact at 5 of length 3, the result is (0, 0, 5) and
        /// (8, 8, 12), so projection offsets keep their original positions.
        /// </summary>
        public static List<ProjectionMapping> SplitMappings(this IEnumerable<ProjectionMapping> mappings, IEnumerable<IArtifact> artifacts)
        {
            var splitMappings = new List<ProjectionMapping>();
            var enumerator = artifacts.GetEnumerator();
            // Positions on the first artifact; the loop below treats a null Current as the end of
            // the artifacts.
            enumerator.MoveNext();

            foreach (var mapping in mappings)
            {
                ProjectionMapping onGoingMapping = mapping;
                // Exclusive end of the mapping in source coordinates.
                var mappingEnd = onGoingMapping.SourceStart + onGoingMapping.Length;

                // Artifacts are consumed in order. Each one starting before this mapping ends is
                // cut from the remaining piece; one running past the end is kept for the next
                // mapping.
                while (enumerator.Current != null && enumerator.Current.Start < mappingEnd)
                {
                    // Adds the part before the artifact to the result and continues with the part
                    // after it, or null when nothing remains.
                    onGoingMapping = SplitMapping(onGoingMapping, new TextRange(enumerator.Current.Start, enumerator.Current.Length), splitMappings);
                    if (enumerator.Current.Start + enumerator.Current.Length > mappingEnd)
                        break;
                    enumerator.MoveNext();
                }

                // Null means the last artifact reached the mapping's end, so no trailing piece is
                // left to add.
                if (onGoingMapping != null)
                {
                    splitMappings.Add(onGoingMapping);
                }
            }

            return splitMappings;
        }

        /// <summary>
        /// Splits one mapping around a single range, adding any leading piece to mappings and
        /// returning the trailing piece.
        /// </summary>
        static ProjectionMapping SplitMapping(ProjectionMapping mapping, ITextRange range, List<ProjectionMapping> mappings)
        {
            var intersection = TextRange.Intersection(mapping.SourceRange, range);

            // A zero-length intersection, meaning the range lies outside or only touches the
            // mapping, returns the mapping whole.
            if (intersection.Length > 0)
            {
                if (intersection.Start > mapping.SourceStart)
                {
                    // The leading piece keeps the original source and projection starts and runs
                    // up to the artifact.
                    mappings.Add(new ProjectionMapping(mapping.SourceStart, mapping.ProjectionStart, intersection.Start - mapping.SourceStart, AdditionalContentInclusion.None));
                }
                if (intersection.End < mapping.SourceStart + mapping.Length)
                {
                    // Offset from the mapping start to the artifact end, applied to both source
                    // and projection starts so the trailing piece stays aligned; in the example
                    // above it is 8, giving (8, 8, 12).
                    var remainingLength = intersection.End - mapping.SourceStart;
                    return new ProjectionMapping(intersection.End, mapping.ProjectionStart + remainingLength, mapping.Length - remainingLength, AdditionalContentInclusion.None);
                }

                // The artifact reaches or passes the mapping's end, so nothing follows it.
                return null;
            }
            return mapping;
        }
        #endregion

        #region Serivce locator
        /// <summary>
        /// Queries an OLE service provider for the service's IUnknown and wraps it in a managed
        /// object, returning null on a negative HRESULT or a null pointer; unique requests a new
        /// wrapper instead of a shared one.
        /// </summary>
        public static object GetService(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, Guid guidService, bool unique)
        {
            Guid riid = VSConstants.IID_IUnknown;
            IntPtr punk = IntPtr.Zero;
            object obj = null;
            if (serviceProvider.QueryService(ref guidService, ref riid, out punk) >= 0 && punk != IntPtr.Zero)
            {
                try
                {
                    if (unique)
                    {
                        obj = Marshal.GetUniqueObjectForIUnknown(punk);
                    }
                    else
                    {
                        obj = Marshal.GetObjectForIUnknown(punk);
                    }
                }
                finally
                {
                    // Releases the reference that QueryService added, whether or not wrapping
                    // succeeded; the managed wrapper holds its own reference.
                    Marshal.Release(punk);
                }
            }
            return obj;
        }

        static IComponentModel componentModel;
        /// <summary>
        /// Resolved on first access and cached; a null result is not stored, so the lookup is
        /// repeated on the next access.
        /// </summary>
        public static IComponentModel ComponentModel => componentModel ?? (componentModel = (IComponentModel)GetService(Renvilia.VisualStudio.Shell.Services.GetService<Microsoft.VisualStudio.OLE.Interop.IServiceProvider>(), typeof(SComponentModel).GUID, false));

        static Microsoft.VisualStudio.Text.ITextDocumentFactoryService textDocumentFactoryService;
        /// <summary>
        /// Resolved lazily from ComponentModel, which is itself resolved if needed.
        /// </summary>
        public static Microsoft.VisualStudio.Text.ITextDocumentFactoryService TextDocumentFactoryService => textDocumentFactoryService ?? (textDocumentFactoryService = ComponentModel.GetService<Microsoft.VisualStudio.Text.ITextDocumentFactoryService>());

        /// <summary>
        /// Inert buffers give null; a projection buffer is searched depth first through its source
        /// buffers for the first non-null result; any other buffer is returned as is.
        /// </summary>
        public static ITextBuffer GetDiskBuffer(this ITextBuffer buffer) => string.Equals(buffer.ContentType.TypeName, "inert", StringComparison.OrdinalIgnoreCase)
            ? (ITextBuffer)null
            : (!(buffer is Microsoft.VisualStudio.Text.Projection.IProjectionBuffer projectionBuffer) ? buffer : projectionBuffer.SourceBuffers.Select(GetDiskBuffer).FirstOrDefault(b => b != null));

        /// <summary>
        /// Null when there is no disk buffer or the factory has no document for it.
        /// </summary>
        public static Microsoft.VisualStudio.Text.ITextDocument GetTextDocument(this ITextBuffer buffer) => buffer.GetDiskBuffer() is ITextBuffer textBuffer && TextDocumentFactoryService.TryGetTextDocument(textBuffer, out ITextDocument textDocument) ? textDocument : (ITextDocument)null;
        #endregion
    }
}
