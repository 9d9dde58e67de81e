/*
 * Marks unused use-aliases as unnecessary code in the editor. Every AST change queues an
 * AnalyseTask on ActionQueue. The task runs UnusedAliasAnalysis over the AST, converts the
 * resulting spans, and stores them with the AST's text version through UpdateTags, which then
 * raises ClassificationChanged. _tags and _tagsVersion are the state shared between the background
 * task and GetClassificationSpans. GetClassificationSpans copies both fields to locals and tracks
 * every stored span from the stored version to the requested snapshot.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes.Validation;

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Classifier marking unused aliases as unnecessary code.
    /// </summary>
    public sealed class UnusedAliasClassifier : IClassifier
    {
        readonly ITextBuffer _buffer;

        /// <summary>
        /// Spans of symbols that are definitely unused.
        /// </summary>
        Span[] _tags;
        /// <summary>
        /// Text version in which the spans in _tags were computed; it is needed to track them into
        /// later snapshots.
        /// </summary>
        ITextVersion _tagsVersion;

        public UnusedAliasClassifier(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            _buffer = buffer;
            AstProvider.GetProvider(buffer).AstChanged += astprovider_AstChanged;
        }

        void astprovider_AstChanged(object sender, EventArgs e)
        {
            var ast = ((AstProvider)sender).Ast;
            if (ast != null)
            {
                // A null AST is ignored and the previous tags stay in place.
                ActionQueue.Run(new AnalyseTask(this, ast).Invoke);
            }
        }

        /// <summary>
        /// Updates spans of tags to be classified. Invoked after analysis has finished and new <see cref="GlobalCode"/> instance is set.
        /// </summary>
        bool UpdateTags(Span[] tags, ITextVersion tagsVersion)
        {
            // ignore old updates
            if (_tags != null && _tagsVersion != null && _tagsVersion.VersionNumber > tagsVersion.VersionNumber)
            {
                return false;
            }

            lock (this)
            {
                // Going from no unused aliases to no unused aliases changes nothing visible, so no
                // event is raised and false is returned.
                if (_tags != null && _tags.Length == 0 && tags.Length == 0)
                {
                    return false;
                }

                _tags = tags;
                _tagsVersion = tagsVersion;
            }

            // The event is raised outside the lock, so handlers do not run while it is held.
            RaiseClassificationChanged();
            return true;
        }

        void RaiseClassificationChanged()
        {
            // raise event
            var handler = ClassificationChanged;
            if (handler != null)
            {
                handler(this, new ClassificationChangedEventArgs(SpanUtils.SnapshotSpan(_buffer.CurrentSnapshot)));
            }
        }

        static ClassificationSpan Create(ITextSnapshot resultSnapshot, ITextVersion astVersion, Span astSpan, IClassificationType type)
        {
            var resultSpan = astSpan.TrackSpan(
                astVersion: astVersion,
                resultVersion: resultSnapshot.Version,
                trackingMode: SpanTrackingMode.EdgeInclusive);

            return Create(resultSnapshot, resultSpan, type);
        }

        static ClassificationSpan Create(ITextSnapshot resultSnapshot, Span span, IClassificationType type)
        {
            return new ClassificationSpan(new SnapshotSpan(resultSnapshot, span), type);
        }

        #region AnalyseTask

        sealed class AnalyseTask
        {
            private readonly UnusedAliasClassifier _self;
            private readonly GlobalCode _ast;

            public AnalyseTask(UnusedAliasClassifier self, GlobalCode ast)
            {
                _self = self;
                _ast = ast;
            }

            public void Invoke()
            {
                var version = _ast.GetTextVersion();
                if (version == null)
                {
                    return;
                }

                // The same staleness test as UpdateTags is made before analysing, which skips the
                // analysis work itself, not only the update.
                if (_self._tagsVersion != null && _self._tagsVersion.VersionNumber > version.VersionNumber)
                {
                    // this analysis is already outdated, don't do same job twice
                    return;
                }

                // refresh unused tags:
                var unusedaliases = new UnusedAliasAnalysis();
                unusedaliases.VisitGlobalCode(_ast);

                // update tags
                _self.UpdateTags(unusedaliases.GetUnusedAliases.SelectToArray(x => x.ToVsSpan()), version);
            }
        }

        #endregion

        #region IClassifier

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var tags = _tags;
            var tagsversion = _tagsVersion;

            if (tags != null && tags.Length > 0 && tagsversion != null)
            {
                if (tagsversion.TextBuffer == _buffer)
                {
                    // create classification spans for all tags
                    return tags.SelectToArray(s =>
                    Create(span.Snapshot, tagsversion, s, /*classification:*/PhpClassificationRegistry.UnnecessaryCode));
                }
            }

            // empty
            return EmptyArray<ClassificationSpan>.Instance;
        }

        #endregion
    }
}
