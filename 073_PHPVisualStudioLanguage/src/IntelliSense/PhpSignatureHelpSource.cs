/*
 * Supplies signature help for PHP calls. The typing and command handlers ask the broker for a
 * session. The broker then calls AugmentSignatureHelpSession, which uses CollectSignatures to find
 * where the call starts, resolve the callable candidates, order them with FilterNodes and wrap
 * each function node in a PhpSignature. A PhpSignatureHelpSessionTracker is then tied to the
 * session and rescans tokens from the call start on every caret move or buffer edit. It picks the
 * active parameter by position or by named argument, or dismisses and re-triggers when the caret
 * leaves the argument list. While that tracker is open, the source adds no new signatures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Text.Formatting;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.VisualStudio.Features;

namespace PHP.VisualStudio.Language.IntelliSense
{
    /// <summary>
    /// A signature of a PHP function.
    /// </summary>
    internal sealed class PhpSignature : ISignature
    {
        private readonly IFunctionNode _function;
        private readonly IProject _project;
        /// <summary>
        /// Tracking point at the end of the callable's name, as passed by CollectSignatures;
        /// ApplicableToSpan is anchored here.
        /// </summary>
        private readonly ITrackingPoint _lparen;
        private PhpFunctionParameter[] _parameters;
        private string _content;
        private WpfToken[] _tokens;
        /// <summary>
        /// Starts at 0, the first parameter; the setter keeps it non-negative, but it can exceed
        /// the parameter count.
        /// </summary>
        private int _currentParameter;

        public PhpSignature(IFunctionNode function, IProject project, NamingContext naming, ICallSiteContext binding, ITrackingPoint lparen)
        {
            _function = function;
            _project = project;
            _lparen = lparen;
            CreateSignature(function, naming, binding);
        }

        /// <summary>
        /// BuildQuickInfo returns the display tokens and fills the parameter array through its out
        /// argument, so the empty array created first is always replaced. Content is the tokens'
        /// text joined, and each parameter is given this signature as its owner.
        /// </summary>
        private void CreateSignature(IFunctionNode function, NamingContext naming, ICallSiteContext binding)
        {
            var parameters = new PhpFunctionParameter[0];

            this._tokens = QuickInfo.QuickInfoContentHelper.BuildQuickInfo(
                function, new TypeRefContext(), naming, binding,
                0, out parameters
                ).ToArray();
            this._content = string.Concat(this._tokens.Select(x => x.Text));

            this._parameters = parameters;
            this._parameters.Foreach(p => p.Signature = this);
        }

        /// <summary>
        /// Returns the parameter's index and makes it current when the function has a parameter of
        /// that name; otherwise returns -1 and leaves the current index alone, so the caller can
        /// fall back to the positional index.
        /// </summary>
        public int SetParameterIndexByName(string namedarg)
        {
            int index;
            if (_function.TryGetParamByName(namedarg, out index))
            {
                return CurrentParameterIndex = index;
            }
            else
            {
                return -1;
            }
        }

        public int CurrentParameterIndex
        {
            get { return _currentParameter; }
            set
            {
                // Negative indexes are rejected; the tracker only ever passes a count of commas or
                // a resolved named index.
                if (value < 0)
                    throw new ArgumentException();

                int oldIndex = _currentParameter;
                // The comparison uses the requested value before clamping, so a clamp back to the
                // old index just rewrites the same value and raises no event.
                if (oldIndex != value)
                {
                    // variadic parameter stays active for all the remaining arguments
                    if (value >= _function.ParamsCount && _function.IsParamVariadic(_function.ParamsCount - 1))
                    {
                        value = _function.ParamsCount - 1;
                    }

                    _currentParameter = value;

                    var handler = CurrentParameterChanged;
                    if (handler != null)
                    {
                        // Indexes past the end of the parameter array map to null. Moving from the
                        // 4th to the 5th argument of a 3-parameter function gives null both times,
                        // so no event fires.
                        var oldParam = oldIndex < _parameters.Length ? _parameters[oldIndex] : null;
                        var newParam = value < _parameters.Length ? _parameters[value] : null;
                        if (oldParam != newParam)
                        {
                            handler(this, new CurrentParameterChangedEventArgs(oldParam, newParam));
                        }
                    }
                }
            }
        }

        public WpfToken[] DisplayParts
        {
            get { return _tokens; }
        }

        public ITrackingSpan ApplicableToSpan
        {
            // Recomputed on every read against the current snapshot, so edits before the name
            // shift the zero-length span with it.
            get
            {
                var position = _lparen.GetPosition(_lparen.TextBuffer.CurrentSnapshot);
                return _lparen.TextBuffer.CurrentSnapshot.CreateTrackingSpan(position, 0, SpanTrackingMode.EdgeExclusive);
            }
        }

        public string Content
        {
            get { return _content; }
        }

        public IParameter CurrentParameter
        {
            get
            {
                // Null while the caret is in an argument beyond the declared parameters of a
                // non-variadic function.
                if (_currentParameter >= _parameters.Length)
                    return null;

                return _parameters[_currentParameter];
            }
        }

        public event EventHandler<CurrentParameterChangedEventArgs> CurrentParameterChanged;

        public string Documentation
        {
            // A non-blank deprecation message becomes "(message)" plus a blank line ahead of the
            // summary. Otherwise the out value is prepended unchanged, and a null concatenates as
            // empty text.
            get
            {
                string deprecation;
                if (QuickInfo.QuickInfoContentHelper.TryGetDeprecationMessage(_function, _project, out deprecation) && !string.IsNullOrWhiteSpace(deprecation))
                {
                    deprecation = "(" + deprecation + ")\n\n";
                }

                return deprecation + _function.Summary;
            }
        }

        public ReadOnlyCollection<IParameter> Parameters
        {
            // Each read builds a new read-only wrapper over the same array; the array converts to
            // IList<IParameter> through array covariance.
            get { return new ReadOnlyCollection<IParameter>(_parameters); }
        }

        public string PrettyPrintedContent
        {
            // The same text as Content.
            get { return Content; }
        }

        #region PhpFunctionParameter

        /// <summary>
        /// Extends the editor's parameter with the text of the parameter's type hint.
        /// </summary>
        internal interface IPhpParameter : IParameter
        {
            string TypeHint { get; }
        }

        /// <summary>
        /// Property bag filled by BuildQuickInfo; Signature is set afterwards by CreateSignature.
        /// </summary>
        internal sealed class PhpFunctionParameter : IParameter, IPhpParameter
        {
            /// <summary>
            /// Name without $.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Text to be displayed when this parameter is active.
            /// </summary>
            public string Documentation { get; set; }

            /// <summary>
            /// Location of the squiggle when this parameter is active. TextBuffer relative spans.
            /// </summary>
            public Microsoft.VisualStudio.Text.Span Locus { get; set; }

            /// <summary>
            /// Location of the squiggle within the PrettyPrintedContent string.
            /// </summary>
            public Microsoft.VisualStudio.Text.Span PrettyPrintedLocus { get; set; }

            /// <summary>
            /// Signature that contains this parameter.
            /// </summary>
            public ISignature Signature { get; set; }

            public string TypeHint { get; set; }
        }

        #endregion
    }

    /// <summary>
    /// A SignatureHelpSource for PHP documents.
    /// </summary>
    public sealed class PhpSignatureHelpSource : ISignatureHelpSource
    {
        private readonly ITextBuffer _buffer;
        private readonly ISignatureHelpBroker _broker;

        /// <summary>
        /// Both arguments are required; the buffer is the one whose sessions this source augments,
        /// and the broker is handed to each tracker.
        /// </summary>
        public PhpSignatureHelpSource(ITextBuffer buffer, ISignatureHelpBroker broker)
        {
            ExceptionUtils.ThrowIfNull(buffer);
            ExceptionUtils.ThrowIfNull(broker);

            _buffer = buffer;
            _broker = broker;
        }

        /// <summary>
        /// Maps the caret down to the PHP buffer in the projection graph; null when the caret is
        /// not in a PHP buffer.
        /// </summary>
        static SnapshotPoint? GetCaretPointAtPhp(ITextView view)
        {
            return view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
        }

        #region Command handlers

        /// <summary>
        /// Trigger signature help if caret is after function name or opening parenthesis.
        /// </summary>
        public static void HandleTypeChar(ITextView view, ISignatureHelpBroker broker, char ch)
        {
            ExceptionUtils.ThrowIfNull(view);
            ExceptionUtils.ThrowIfNull(broker);

            var caretPoint = GetCaretPointAtPhp(view);
            if (caretPoint != null)
            {
                var snapshot = caretPoint.Value.Snapshot;
                var textBuffer = snapshot.TextBuffer;
                var tokens = TokensProvider.GetTokens(textBuffer);
                // Negative tracking keeps the point before any text later inserted at the caret.
                var triggerPt = textBuffer.CurrentSnapshot.CreateTrackingPoint(caretPoint.Value.Position, PointTrackingMode.Negative);

                //---
                int tokenIndex = tokens.FindTokenAt(caretPoint.Value.Position - 1); // last typed token
                // Only a typed comma or opening parenthesis can start a session; any other token
                // is ignored here.
                switch (tokens[tokenIndex].Token)
                {
                    case Tokens.T_COMMA:
                        // A comma starts help only when no session is shown; in an active session
                        // the tracker already advances the parameter itself.
                        if (!broker.IsSignatureHelpActive(view))
                        {
                            // comma typed and contextually we are in function call
                            broker.DismissAllSessions(view);

                            // show signature help
                            broker.TriggerSignatureHelp(view, triggerPt, false);
                        }
                        break;

                    case Tokens.T_LPAREN:

                        // A "(" starts help only when FindIdentifier returns an index other than
                        // -1. Existing sessions are dismissed first, so a nested call opens a
                        // fresh session.
                        var node = CodeSenseTokensFacts.FindIdentifier(tokens, tokenIndex);
                        if (node != -1)
                        {
                            broker.DismissAllSessions(view);

                            // show signature help
                            broker.TriggerSignatureHelp(view, triggerPt, false);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Shows help info.
        /// </summary>
        public static void HandleParamInfoCommand(ITextView view, ISignatureHelpBroker broker)
        {
            ExceptionUtils.ThrowIfNull(view);
            ExceptionUtils.ThrowIfNull(broker);

            // The explicit command always restarts help at the caret, whatever token is there.
            broker.DismissAllSessions(view);

            var p = GetCaretPointAtPhp(view);
            if (p.HasValue)
                broker.TriggerSignatureHelp(view, p.Value.Snapshot.CreateTrackingPoint(p.Value.Position, PointTrackingMode.Negative), false);
        }

        #endregion

        /// <summary>
        /// Sort best matching function overloads first.
        /// </summary>
        internal static void FilterNodes(BoundNode[] nodes, string elementName, CodeSenseContext ctx)
        {
            // Null, empty or single-element arrays have nothing to order.
            if (nodes == null || nodes.Length <= 1)
                return;

            // Uses the project's environment when the file has one, otherwise the default
            // environment.
            var env = (ctx.File?.Project != null && ctx.File.Project.Environment != null)
                ? ctx.File.Project.Environment.Id
                : PhpEnvironmentId.Default;
            // Comparator. When the runtime version is known and both nodes implement
            // INodePlatform, the platform check decides first; otherwise the name match decides.
            // Array.Sort is not stable, so ties keep no guaranteed order.
            Array.Sort(nodes, (a, b) => 
            {
                // prefer matching by name
                var ai = a.Name.IndexOf(elementName, StringComparison.Ordinal) >= 0 ? 1 : -1;
                var bi = b.Name.IndexOf(elementName, StringComparison.Ordinal) >= 0 ? 1 : -1;

                // prefer matching by target platform
                if (env.RuntimeVersion != null)
                {
                    if (a.OriginalNode is INodePlatform ap && b.OriginalNode is INodePlatform bp)
                    {
                        var ar = ap.CheckTargetPlatform(ref env, out var _, out _);
                        var br = bp.CheckTargetPlatform(ref env, out var _, out _);
                        // A lower CheckTargetPlatform result sorts earlier.
                        if (ar != br)
                            return (int)ar - (int)br;
                    }
                }

                // Name matches score 1 and others -1. With a matching and b not, 1 gives -1 - 1 =
                // -2, so a sorts first.
                return bi - ai;
            });
        }

        /// <summary>
        /// Adds one signature per resolved function to the list. Returns a tracking point at the
        /// end of the call's start token, or null when no call is found or the feature is
        /// unavailable, in which case nothing is added.
        /// </summary>
        private ITrackingPoint CollectSignatures(ITrackingPoint pt, Microsoft.VisualStudio.Text.Editor.ITextView view, IList<ISignature> signatures)
        {
            var snapshot = pt.TextBuffer.CurrentSnapshot;
            var tokens = TokensProvider.GetTokens(snapshot.TextBuffer);

            // The token just before the trigger point, which is the one last typed.
            var triggerTokenIndex = tokens.FindTokenAt(pt.GetPosition(snapshot) - 1);
            if (0 > triggerTokenIndex)
            {
                // trigger position is out of file content
                return null;
            }

            // Index of the token that starts the surrounding call; negative when the trigger is
            // not inside one.
            int functionStart = CodeSenseTokensFacts.FindSignatureStart(tokens, triggerTokenIndex);
            if (functionStart < 0)
            {
                return null;
            }

            var functionName = CodeSenseHelpers.FindNodeAt(new SnapshotPoint(snapshot, tokens[functionStart].Span.Start), MatchMode.Accurate);
            if (functionName == null)
            {
                return null;
            }

            // The license check comes after the call is located, so no signatures are produced
            // without the feature.
            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.SignatureHelp, true))
            {
                return null;
            }

            var triggerPt = snapshot.CreateTrackingPoint(functionName.ElementSpan.End, PointTrackingMode.Positive);

            //
            var candidates = CodeSenseHelpers.ResolveCallable(functionName).ToArray();
            var callableName = functionName.ElementName;

            FilterNodes(candidates, callableName, functionName.Context);

            foreach (var f in candidates)
            {
                // Candidates that are not function nodes are skipped.
                if (f.OriginalNode is IFunctionNode function)
                {
                    signatures.Add(new PhpSignature(function, functionName.Context.File.Project, functionName.Context.Naming, f.Binding, triggerPt));
                }
            }

            // The tracker scans tokens from this point to count arguments.
            return snapshot.CreateTrackingPoint(tokens[functionStart].Span.End, PointTrackingMode.Negative);
        }

        #region ISignatureHelpSource Members

        void ISignatureHelpSource.AugmentSignatureHelpSession(ISignatureHelpSession session, IList<ISignature> signatures)
        {
            if (_tracker != null && !_tracker.IsClosed)
            {
                // there is already an active session tracker. Do nothing even if we have to upate it.
                // The invocation of this method is this session's responsibility.

                return;
            }

            // Records that the feature was used before signatures are collected.
            TrackHelpers.TrackFeature(KnownPhpFeatures.SignatureHelp, null);

            // A tracker is created only when a call was found and the session has a view. It
            // replaces the field, whose previous tracker is closed by this point.
            var triggerPt = CollectSignatures(session.GetTriggerPoint(_buffer), session.TextView, signatures);
            if (triggerPt != null && session.TextView != null)
            {
                _tracker = new PhpSignatureHelpSessionTracker(_broker, session, _buffer, signatures, triggerPt);
            }
        }

        ISignature ISignatureHelpSource.GetBestMatch(ISignatureHelpSession session)
        {
            // Signatures are added in FilterNodes order, so the first is the best-ranked
            // candidate.
            return session.Signatures.FirstOrDefault();
        }

        #endregion

        #region IDisposable Members

        void IDisposable.Dispose() { }

        #endregion

        #region PhpSignatureHelpSessionTracker

        /// <summary>
        /// At most one live tracker per source; while it is open, AugmentSignatureHelpSession
        /// returns without adding signatures.
        /// </summary>
        private PhpSignatureHelpSessionTracker _tracker;

        private sealed class PhpSignatureHelpSessionTracker
        {
            public bool IsClosed { get { return _closed; } }

            private readonly PhpSignature[] _signatures;

            public PhpSignatureHelpSessionTracker(ISignatureHelpBroker broker, ISignatureHelpSession session,
                ITextBuffer buffer, IList<ISignature> signatures, ITrackingPoint lparen)
            {
                if (broker == null)
                    throw new ArgumentNullException("broker");
                if (session == null)
                    throw new ArgumentNullException("session");
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                _broker = broker;
                _session = session;
                _buffer = buffer;
                // Only PhpSignature instances are kept, since only they expose the parameter index
                // setters; a null list gives an empty array.
                _signatures = signatures != null ? signatures.OfType<PhpSignature>().ToArray() : EmptyArray<PhpSignature>.Instance;
                _lparen = lparen;

                // Map the trackers lifespan to the session's lifespan.
                PhpSignatureHelpSessionTracker existingTracker;
                // The tracker stores itself in the session properties. A tracker already attached
                // to the same session is closed first, so its handlers are removed and only one
                // set stays subscribed.
                if (session.Properties != null && session.Properties.TryGetProperty<PhpSignatureHelpSessionTracker>(typeof(PhpSignatureHelpSessionTracker), out existingTracker)
                    && existingTracker != null)
                {
                    existingTracker.Close();
                }

                session.Properties[typeof(PhpSignatureHelpSessionTracker)] = this;
                session.Dismissed += session_Dismissed;
                session.TextView.Caret.PositionChanged += caret_PositionChanged;
                buffer.Changed += buffer_Changed;

                // update once at the beginning
                Recalculate(false);
            }

            /// <summary>
            /// Recalculates active parameter index and gets the location of the squiggle.
            /// </summary>
            private void Recalculate(bool track)
            {
                // Nothing to update for a dismissed session, no signatures or no call-start point.
                if (_session.IsDismissed || _signatures.Length == 0 || _lparen == null)
                    return;

                // We have to decide the current parameter once again.
                var snapshot_point = _session.TextView.Caret.Position.Point.GetPoint(_buffer, PositionAffinity.Predecessor);
                if (!snapshot_point.HasValue)
                    return;

                var tokens = TokensProvider.GetTokens(_buffer);
                var tokenIndex = tokens.FindTokenAt(_lparen.GetPosition(_buffer.CurrentSnapshot)/*start of the trailing token of the function_name(_, _)*/);
                // Returns when the index is zero or negative.
                if (0 >= tokenIndex)
                    return;

                // Counts every kind of bracket, so commas inside arrays, closures or nested calls
                // are ignored.
                int depth = 0;  // param depth/nest level: [ {(
                int param_index = 0;   // index of parameter

                // true if currently the depth is based on visible "("
                bool isparams = false;

                // name of the current named argument, if any
                string namedarg = null;
                bool isnamedarg = false;

                // The scan ends at EOF, at the first token starting at or after the caret, or when
                // a closing bracket brings the depth to 0.
                for (; !isparams; tokenIndex++)
                {
                    var t = tokens[tokenIndex];
                    if (t.Token == Tokens.EOF)
                        break;

                    var tspan = t.Span;
                    if (tspan.Start >= snapshot_point.Value.Position)
                        break;

                    if (t.IsComment || t.IsWhitespace)
                    {
                        // skip whitespace and comments
                    }
                    else
                    {
                        // A named-argument position survives only while the first significant
                        // token after the outer "(" or a top-level comma is an identifier.
                        isnamedarg &= t.Token == Tokens.T_STRING;

                        switch (t.Token)
                        {
                            case Tokens.T_COMMA:
                                // Only depth-1 commas advance the index. In f($a, g($b, $c), |)
                                // the comma inside g is at depth 2, so the index ends at 2.
                                if (depth == 1)
                                {
                                    param_index++;
                                    isnamedarg = true;
                                    namedarg = null;
                                }
                                break;

                            case Tokens.T_LPAREN:
                            case Tokens.T_LBRACKET:
                            case Tokens.T_LBRACE:
                            case Tokens.T_CURLY_OPEN:
                            case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                                // Only the call's outermost "(" opens a position where a named
                                // argument can start.
                                isnamedarg |= (t.Token == Tokens.T_LPAREN) && depth == 0;
                                depth++;
                                break;

                            case Tokens.T_RPAREN:
                            case Tokens.T_RBRACKET:
                            case Tokens.T_RBRACE:
                                depth--;
                                isparams |= depth <= 0;
                                break;

                            case Tokens.T_STRING:
                                // The identifier counts as a name only when the very next token is
                                // a colon, as in "name: value"; whitespace in between prevents the
                                // match.
                                if (isnamedarg && tokens[tokenIndex + 1].Token == Tokens.T_COLON)
                                {
                                    namedarg = tokens.GetText(t.Span);
                                }
                                break;
                        }
                    }
                }

                // it seems the caret is out of parameter list; dismiss the session
                if (depth <= 0)
                {
                    // When tracking edits or caret moves, the session is dismissed and help is
                    // triggered again at the caret, so an enclosing call can be picked up.
                    if (track)
                    {
                        _session.Dismiss();

                        var p = snapshot_point.Value;
                        var tp = p.Snapshot.CreateTrackingPoint(p.Position, PointTrackingMode.Negative);
                        _broker.TriggerSignatureHelp(_session.TextView, tp, false);
                    }
                }
                else
                {
                    // update active parameter index
                    foreach (var signature in _signatures)
                    {
                        // A named argument that matches a parameter wins over position. For
                        // foo($a, $c, $b) with foo(1, b: |), the index is 2 rather than 1. An
                        // unknown name falls back to the positional count.
                        if (namedarg == null || signature.SetParameterIndexByName(namedarg) < 0)
                            signature.CurrentParameterIndex = param_index;
                    }
                }
            }

            void caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
            {
                // Every caret move re-evaluates with track=true, so leaving the parentheses
                // dismisses the session.
                Recalculate(true);
            }

            void buffer_Changed(object sender, TextContentChangedEventArgs e)
            {
                // Edits recount arguments the same way caret moves do.
                Recalculate(true);
            }

            /// <summary>
            /// Stops tracking the signature session.
            /// </summary>
            public void Close()
            {
                // Undoes every subscription made in the constructor and marks the tracker closed,
                // which lets the source augment sessions again.
                _session.Properties.RemoveProperty(typeof(PhpSignatureHelpSessionTracker));
                _session.Dismissed -= session_Dismissed;
                _buffer.Changed -= buffer_Changed;
                _session.TextView.Caret.PositionChanged -= caret_PositionChanged;
                _closed = true;
            }

            void session_Dismissed(object sender, EventArgs e)
            {
                // When the broker dismisses the session, the tracker detaches as well.
                Close();
            }

            private readonly ISignatureHelpBroker _broker;
            private readonly ISignatureHelpSession _session;
            private readonly ITextBuffer _buffer;
            private readonly ITrackingPoint _lparen;    // the token containing "("
            private bool _closed;

        }

        #endregion
    }
}
