/*
 * Watches edits in a PHP buffer for the moment the user retypes the identifier under the caret,
 * and then offers to rename the old name. Before each edit, OnBufferChanging records the
 * identifier at the caret. After the edit, OnBufferChanged keeps the tracked span, starts tracking
 * the recorded identifier with its old text, or drops tracking, and passes the result to
 * SetSmartTag. GetActions offers a plain rename and a preview rename only when the tracked text is
 * now a different identifier of the same dollar kind. DoRename writes the old text back before
 * running the project rename.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Refactoring;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Php 'Rename...' smart action provider.
    /// </summary>
    internal sealed class PhpRenameSuggestions : SuggestionSource
    {
        /// <summary>
        /// Identifier text as it was before the user began editing it; null or empty means no
        /// rename is offered.
        /// </summary>
        private string _identifierValue;
        /// <summary>
        /// Renameable token at the caret that had no recorded identifier before the edit; when the
        /// next edit's recorded identifier starts at the same point, tracking is skipped, so a name
        /// typed from scratch is not offered as a rename.
        /// </summary>
        private ITrackingSpan _newIdentifierSpan;
        /// <summary>
        /// Identifier under the caret, captured against the pre-edit snapshot; default (null
        /// Snapshot) when there is none.
        /// </summary>
        private SnapshotSpan _identifierBeforeChange;

        public PhpRenameSuggestions(ITextView view, ITextBuffer buffer)
            :
            base(view, buffer)
        {
            // we use buffer Changed event instead of SpanTrackingMode.EdgeExclusive to better support OBJECTS (like $sb in "$sb[1]=$x;")
            buffer.Changed += OnBufferChanged;
            // Changing fires before the edit is applied, so the span captured there still holds
            // the old text that Changed later reads as the value to rename from.
            buffer.Changing += OnBufferChanging;
        }

        /// <summary>
        /// Both ends count as inside, so a caret just after the last character of the tracked
        /// identifier still keeps tracking alive.
        /// </summary>
        private bool IsCaretInsideTracking(SnapshotPoint caretPt)
        {
            var trackedSpan = this._span;
            if (trackedSpan != null)
            {
                SnapshotSpan span = trackedSpan.GetSpan(_buffer.CurrentSnapshot);
                if (caretPt.Position >= span.Start && caretPt.Position <= span.End)
                    return true;    // caret is INSIDE tracked identifier
            }
            return false;
        }

        /// <summary>
        /// Examples: "$a" and "_x" pass, "1x" passes because the first character may be a digit,
        /// "$" alone fails, and "$$a" or "a-b" fail because later characters must be letters,
        /// digits or '_'.
        /// </summary>
        private static bool IsIdentifier(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            if (text[0] != '$' && text[0] != '_' && !char.IsLetterOrDigit(text[0]))
                return false;
            if (text[0] == '$' && text.Length == 1)
                return false;
            for (int i = 1; i < text.Length; i++)
            {
                if (!char.IsLetterOrDigit(text[i]) && text[i] != '_')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// When the position sits exactly at the start of a non-renameable token, the previous
        /// token is used instead; e.g. with the caret between "$x" and ";", "$x" is returned. The
        /// index &gt; 0 check keeps this from stepping before the first token.
        /// </summary>
        private TokenInfo GetTokenAt(int position)
        {
            var tokens = TokensProvider.GetTokens(_buffer);    // snapshot may change while we are inside this call!!
            var index = tokens.FindTokenAt(position);
            var token = tokens[index];  // get token on the caret
            var span = token.Span;
            if (span.Start == position && index > 0 && !IdeHelper.IsRenameableToken(token))
            {
                // move back on start
                token = tokens[--index];
            }
            return token;
        }

        /// <summary>
        /// Reset first, so a caret outside this buffer or off any identifier leaves no stale span
        /// from an earlier edit.
        /// </summary>
        private void OnBufferChanging(object sender, TextContentChangingEventArgs e)
        {
            _identifierBeforeChange = default(SnapshotSpan);
            var caretPt = _view.Caret.Position.Point.GetPoint(_buffer, PositionAffinity.Predecessor);
            if (caretPt.HasValue)
            {
                _identifierBeforeChange = GetIdentifierSpanAt(caretPt.Value);
            }
        }

        /// <summary>
        /// Returns the default span unless the token at the point is renameable and its text passes
        /// IsIdentifier.
        /// </summary>
        private SnapshotSpan GetIdentifierSpanAt(SnapshotPoint pt)
        {
            var token = GetTokenAt((int)pt);
            if (IdeHelper.IsRenameableToken(token))
            {
                var snapshot = _buffer.CurrentSnapshot;
                if (IsIdentifier(snapshot.GetText(token.Span.ToVsSpan())))
                {
                    return new SnapshotSpan(snapshot, token.Span.ToVsSpan());
                }
            }

            return default(SnapshotSpan);
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            var span = _span;
            var value = _identifierValue;
            var caretPt = _view.Caret.Position.Point.GetPoint(_buffer, PositionAffinity.Predecessor);

            // continue with tracked span when valid, otherwise tracked span is no longer valid
            // get dollared context from the current caret position
            if (caretPt != null)
            {
                if (span != null)
                {
                    var pt = GetTokenAt((int)caretPt.Value).Span;
                    var sspan = span.GetSpan(_buffer.CurrentSnapshot);
                    // Tracking is dropped when the token at the caret no longer starts where the
                    // tracked span starts (unless that span has shrunk to zero length), or when
                    // the caret has left the span, e.g. after the user clicks elsewhere and types.
                    if ((pt.Start != sspan.Start && sspan.Length != 0) || !IsCaretInsideTracking(caretPt.Value))
                    {
                        // tracked token is no longer valid
                        value = null;
                        span = null;
                    }
                }

                // For a whole-file replace, the identifier is re-read from the new text if one was
                // recorded. Tracking is dropped when the text under the tracked span differs
                // between the before and after snapshots, and any fresh-token marker is forgotten.
                if (e.EditTag is Refactoring.MassiveFileReplace)
                {
                    if (_identifierBeforeChange.Snapshot != null)
                    {
                        _identifierBeforeChange = GetIdentifierSpanAt(caretPt.Value);
                    }

                    if (span != null && span.GetText(e.Before) != span.GetText(e.After))
                    {
                        value = null;
                        span = null;
                    }

                    _newIdentifierSpan = null;
                }

                // Nothing is tracked yet, so tracking starts from the pre-edit identifier, keeping
                // its old text as the value. EdgeInclusive lets the span grow with typing at
                // either edge: editing "$foo" into "$food" keeps value "$foo" while the span
                // covers "$food".
                if (span == null)
                {
                    if (_identifierBeforeChange.Snapshot != null)
                    {
                        value = _identifierBeforeChange.GetText();
                        span = _identifierBeforeChange.Snapshot.CreateTrackingSpan(_identifierBeforeChange.Span, SpanTrackingMode.EdgeInclusive);
                        if (_newIdentifierSpan != null)
                        {
                            if (_newIdentifierSpan.GetSpan(_buffer.CurrentSnapshot).Start == span.GetSpan(_buffer.CurrentSnapshot).Start)
                            {
                                span = null;    // clear previous span
                            }
                            else
                            {
                                _newIdentifierSpan = null;
                            }
                        }
                    }
                    else
                    {
                        // There was no identifier before the edit; if the caret is now in a
                        // renameable token (e.g. its first character was just typed), that token
                        // is remembered with an empty value, so no rename is offered for it.
                        var t = GetTokenAt((int)caretPt.Value); ;
                        if (IdeHelper.IsRenameableToken(t))
                        {
                            span = null;
                            value = string.Empty;
                            _newIdentifierSpan = _buffer.CurrentSnapshot.CreateTrackingSpan(t.Span.ToVsSpan(), SpanTrackingMode.EdgeInclusive);
                        }
                        else
                        {
                            _newIdentifierSpan = null;
                        }
                    }
                }
            }
            else
            {
                // caret is not in this buffer, clear the smart tag
                span = null;
                value = null;
            }

            SetSmartTag(span, value);
        }

        /// <summary>
        /// Updates properties and shows widget if applicable.
        /// </summary>
        private void SetSmartTag(ITrackingSpan span, string value)
        {
            // The widget is touched only when the span object changes or a non-empty value is
            // offered; ITrackingSpan is compared by reference, so a newly created tracking span
            // always counts as a change.
            if (span != _span || (span != null && !string.IsNullOrEmpty(value)))
            {
                // the smart tag cannot overlaps the possible previous one
                _identifierValue = value;

                if (span != null && !string.IsNullOrEmpty(value))
                {
                    EnableSuggestions(span);
                }
                else
                {
                    DisableSuggestions();
                }
            }
        }


        /// <summary>
        /// The current text is the new name. The span is set back to the old name before
        /// IdeHelper.Rename runs, so the rename starts from the original code. An unlicensed
        /// package returns before anything is changed.
        /// </summary>
        private void DoRename(bool preview)
        {
            Renvilia.VisualStudio.Shell.TrackHelpers.TrackFeature(Renvilia.VisualStudio.Features.KnownPhpFeatures.Refactoring);

            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.Refactoring))
            {
                return;
            }

            var span = _span.GetSpan(_buffer.CurrentSnapshot);
            var newName = span.GetText();
            var oldName = _identifierValue;

            // replace token with new name
            _buffer.Replace(span.Span, _identifierValue);

            try
            {
                IdeHelper.Rename(this._view, this._buffer, span.Span.Start, newName, oldName, preview);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in a message box; the finally block still clears
                // the suggestion and records which variant ran.
                IFeedbackService.LogException("PhpSmartRenameTagger", ex);
                MessageBox.Show(ex.Message, "Microsoft Visual Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // DoRename completed, reset everything
                SetSmartTag(null, null);
                Telemetry.TrackEvent(preview ? "PhpSmartRenameTagger.DoRename.Preview" : "PhpSmartRenameTagger.DoRename");
            }
        }

        /// <summary>
        /// Unhooks both buffer handlers, so no further edits reach this instance after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_buffer != null)
            {
                _buffer.Changed -= OnBufferChanged;
                _buffer.Changing -= OnBufferChanging;
            }

            _identifierValue = null;

            base.Dispose(disposing);
        }

        protected override string Title => null;

        protected override bool IsEphemeral => true;

        protected override string Category => "Refactoring";

        /// <summary>
        /// Offers actions only when the old value and the current text are both identifiers, both
        /// do or both don't start with '$', and they differ. Example: old "$foo", span "$food"
        /// gives two actions, but "$foo" changed to "foo" gives none.
        /// </summary>
        protected override IEnumerable<IPhpSuggestedAction> GetActions(SnapshotSpan span)
        {
            var value = _identifierValue;
            if (IsIdentifier(value) && !_disposed)
            {
                var spanText = span.GetText();
                if (IsIdentifier(spanText) && (spanText[0] == '$') == (value[0] == '$') && value != spanText)
                {
                    // suggest only intentionally typed name
                    if (GetIdentifierSpanAt(span.Start + 1) == span)
                    {
                        // The first caption shows the old and the new name; the second action runs
                        // the same rename with a preview.
                        return new IPhpSuggestedAction[]
                        {
                            new PhpSuggestionAction(string.Format(Resources.Resources.RenameSmartTag, value, spanText), () => DoRename(false)),
                            new PhpSuggestionAction(string.Format(Resources.Resources.RenameSmartTagWithPreview), () => DoRename(true))
                        };
                    }
                }
            }

            return Enumerable.Empty<IPhpSuggestedAction>();
        }
    }

    /// <summary>
    /// Follows rename tagger guideline.
    /// </summary>
    public static class PhpRenameSuggestionsProvider
    {
        public static ISuggestedActionsSource CreateTagger(ITextView view, ITextBuffer buffer)
        {
            // Do not create the suggestions for autogenerated files
            if (Utils.IsAutogeneratedFile(Utils.GetFilePath(view))) return null;

            return view.Properties.GetOrCreateSingletonProperty(() => new PhpRenameSuggestions(view, buffer));
        }
    }
}
