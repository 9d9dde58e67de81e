using System;
using System.Linq;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Text.Tracking;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// Linked editing session - preconfigured info that allows for direct use of "linked editing ranges" feature.
    /// </summary>
    internal struct LinkedEditingSession
    {
        /// <summary>
        /// Owner document URI.
        /// </summary>
        public ClientUri Uri;

        /// <summary>
        /// Tracking span of the identifier the session was created for. Used to check that later
        /// requests still point at that variable.
        /// </summary>
        public ITextSnapSpan AppliableToSpan;

        /// <summary>
        /// Spans of every use, in the coordinates of the snapshot that AppliableToSpan was created
        /// on.
        /// </summary>
        public Span[] Spans;

        /// <summary>
        /// The session is reused only for the same document, with the caret inside or touching the
        /// tracked span, and only while the text there still looks like a variable name.
        /// </summary>
        public bool IsAppliableTo(Renvilia.LanguageServer.TextDocument.TextDocument doc, Position position)
        {
            if (AppliableToSpan != null && Spans != null && Spans.Length != 0 && doc.Uri.Uri == Uri.Uri)
            {
                var snapshot = doc.SourceSnapshot;
                var pos = position.GetPos(snapshot);
                var span = AppliableToSpan.TrackSpan(snapshot.Version);

                // check the span still matches original var, we treat this as valid straight away
                if (span.Start <= pos && pos <= span.End && span.Start >= 0 && span.End <= snapshot.TextLength)
                {
                    var text = snapshot.GetText().AsSpan(span.Start, span.Length); // just a name, variable or so

                    if (IsTrackedVariableName(text))
                    {
                        // very basic heuristics => consider applicable if it looks as a name / var name
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A leading '$' is allowed, and all other characters must be letters, digits or
        /// underscore. An empty span passes.
        /// </summary>
        private static bool IsTrackedVariableName(ReadOnlySpan<char> name)
        {
            for (int i = 0; i < name.Length; i++)
            {
                if (i == 0 && name[0] == '$') { }
                else if (name[i] == '_' || char.IsLetterOrDigit(name[i])) { }
                else { return false; }
            }

            return true;
        }

        public static LinkedEditingSession Default => default;

        /// <summary>
        /// Creates a new session from given source document position (<paramref name="request"/>).
        /// </summary>
        /// <returns>Session values. Could be the <see cref="Default"/> if containing document does not contain identifier.</returns>
        public static LinkedEditingSession CreateSession(IWorkspaceHost workspaceHost, ProjectContainer container, TextDocumentPositionParams request)
        {
            // Uses are searched in the current file only and limited to variable uses, so the
            // linked ranges never cross files.
            var refs = NodeUtils.ResolveReferences(workspaceHost, request, container, out var target, ResolveScope.ThisFileOnly, false,
                n => n.NodeKind == NodeKind.VariableUse);

            if (target != null)
            {
                // ensure TextMappings don't remap this document
                if (SpanUtils.TryGetSourceUnit(target.File, out var su) && su.Projection.IsIdentity())
                {
                    var snapshot = su.TextSnapshot;
                    return new LinkedEditingSession()
                    {
                        Uri = su.Uri,
                        AppliableToSpan = snapshot.CreateTrackingSpan(target.ElementSpan),
                        Spans = refs.Select(r => r.Span).ToArray(),
                    };
                }
            }

            return default;
        }

        /// <summary>
        /// Each stored span is tracked from the session's original snapshot to the given one, so
        /// edits made since then move the ranges. A session with no spans gives null.
        /// </summary>
        public LinkedEditingRanges GetEditingRanges(ITextSnap snapshot)
        {
            if (this.Spans != null && this.Spans.Length != 0 && this.AppliableToSpan != null)
            {
                var ranges = new Range[Spans.Length];
                for (int i = 0; i < ranges.Length; i++)
                {
                    ranges[i] = AppliableToSpan.SnapshotVersion
                        .CreateTrackingSpan(this.Spans[i])
                        .TrackSpan(snapshot.Version)
                        .ToRange(snapshot);
                }

                return new LinkedEditingRanges() { ranges = ranges, };
            }
            else
            {
                return null;
            }
        }
    }
}
