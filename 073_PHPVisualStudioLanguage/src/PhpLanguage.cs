/*
 * Implements the classic language-service and debugger interfaces for PHP text buffers. Most text
 * operations and colorizer or code-window requests return E_NOTIMPL. The debugger side trims
 * breakpoint lines to their non-blank extent, builds Autos lists by scanning tokens around a line
 * into an AutosEnum, and keeps one DebuggerIntelliSenseFilter per immediate-window view in
 * _filters, which install, enable and uninstall calls share. GetCurrentBlock maps the caret from
 * the view buffer into the PHP buffer and into the parsed tree's snapshot, walks that tree with
 * CurrentBlockResolver, then maps the found span back into view coordinates.
 * BreakpointLocationResolver is a tree visitor that ranks statements and expressions near a
 * position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Language.Intellisense;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Errors;
using Renvilia.VisualStudio;
using System.Windows;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Licensing;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Editor.TextView;
using PHP.VisualStudio.Language.Editor.Outlining;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Tagging;
using Renvilia.PHP.CodeSense.Parser;
using static Renvilia.VisualStudio.Shell.Services;
using Span = Renvilia.PHP.Text.Span;
using Expression = Renvilia.PHP.Syntax.Ast.Expression;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// The Guid attribute gives this class a fixed COM class identity for the interop interfaces it
    /// implements.
    /// </summary>
    [Guid("16b0638d-251a-4705-98d2-5251112c4139")]
    public class PhpLanguage : IVsLanguageTextOps, IVsLanguageInfo, IVsLanguageDebugInfo, IVsImmediateStatementCompletion2, IVsImmediateStatementCompletion, IVsLanguageBlock, IVsOutliningCapableLanguage, IDisposable
    {
        #region Nested Classes

        /// <summary>
        /// Records the innermost type, function or method declaration containing the position: each
        /// override descends only into a containing declaration, so deeper matches overwrite outer
        /// ones. For a position inside method bar of class Foo, Description is first "class Foo"
        /// and then "function bar".
        /// </summary>
        private sealed class CurrentBlockResolver : TreeVisitor
        {
            /// <summary>
            /// Offset in the snapshot the tree was parsed from; GetCurrentBlock tracks the caret
            /// into that version before constructing the resolver.
            /// </summary>
            readonly int _position;

            public string Description { get; private set; }
            /// <summary>
            /// Keeps its default when no declaration contains the position; GetCurrentBlock tests
            /// Span.IsValid to detect that case.
            /// </summary>
            public Span Span { get; private set; }

            public CurrentBlockResolver(int position)
            {
                this._position = position;
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                if (x.Span.Contains(_position))
                {
                    this.Span = x.Span;
                    // The keyword is chosen by flag in a fixed order (interface, then trait, then
                    // enum), and anything else is reported as class.
                    this.Description = string.Format("{0} {1}",
                        ((x.MemberAttributes & PhpMemberAttributes.Interface) != 0) ? "interface" :
                            ((x.MemberAttributes & PhpMemberAttributes.Trait) != 0) ? "trait" : 
                            ((x.MemberAttributes & PhpMemberAttributes.Enum) != 0) ? "enum" : "class",
                        x.Name);
                    
                    // Children are visited only inside a containing declaration, so declarations
                    // elsewhere and all their nested members are skipped entirely.
                    base.VisitTypeDecl(x);
                }
            }

            /// <summary>
            /// Same rule as for types: a containing function overwrites the current result and then
            /// lets nested declarations override it.
            /// </summary>
            public override void VisitFunctionDecl(FunctionDecl x)
            {
                if (x.Span.Contains(_position))
                {
                    this.Span = x.Span;
                    this.Description = "function " + x.Name.ToString();

                    base.VisitFunctionDecl(x);
                }
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                if (x.Span.Contains(_position))
                {
                    this.Span = x.Span;
                    this.Description = "function " + x.Name.ToString();

                    base.VisitMethodDecl(x);
                }
            }
        }

        /// <summary>
        /// Walks every element and keeps in BestElement the candidate that either contains the
        /// position or starts on the position's line, ranked by IsBetter.
        /// </summary>
        private sealed class BreakpointLocationResolver : TreeVisitor
        {
            readonly int _position;
            readonly Span _linespan;
            ILineBreaks _linebreaks;
            public ILangElement BestElement { get; private set; }

            /// <summary>
            /// Ranks a candidate against BestElement. A candidate containing the position beats one
            /// that does not. Among containing matches, a narrower statement inside the current
            /// best wins, and an expression never replaces a containing match. Without a position
            /// match, statements beat expressions, and then the start closest to the position wins.
            /// </summary>
            bool IsBetter(ILangElement element, bool isPositionMatch)
            {
                if (BestElement == null) return true;

                var isBestPositionMatch = BestElement.Span.Contains(_position);
                var span = element.Span;

                // new one is better if previous one does not match position and the new one does
                if (isPositionMatch)
                {
                    if (isBestPositionMatch)
                    {
                        if (element is Expression) // prefer statement to expression, since the breakpoint is applied to the line
                            return false;
                        // True only when the new span lies inside the current best, so for "$a =
                        // f($b);" the whole statement is kept while a nested statement in a
                        // containing block would replace it.
                        return BestElement.Span.Contains(span);
                    }
                    else
                        return true;
                }
                
                // previous match of position is always acceptable
                if (isBestPositionMatch)
                    return false;

                // Statements over expressions, when no position matches
                if (element is Expression && !(BestElement is Expression))
                    return false;

                // prefer closeness
                return Math.Abs(BestElement.Span.Start - _position) > Math.Abs(span.Start - _position);
            }

            public BreakpointLocationResolver(ILineBreaks/*!*/linebreaks, int position)
            {
                _linebreaks = linebreaks;
                _position = position;
                // The line span is computed once here so VisitElement can test cheaply whether
                // each element starts on the same line as the position.
                int line = TextUtils.GetLineFromPosition(linebreaks, position);
                _linespan = Utils.GetLineSpan(linebreaks, line);
            }

            public override void VisitElement(ILangElement element)
            {
                if (element == null) return;

                bool isPositionMatch = element.Span.Contains(_position);

                bool isLine =_linespan.Contains(element.Span.Start);

                if ((isPositionMatch || isLine) && IsBetter(element, isPositionMatch))
                {
                    // Only plain statements accepted by IsValidLangElement, or expressions, may be
                    // stored; declarations, blocks, loops, if, switch and empty statements are
                    // passed over even when they rank better.
                    if (IsValidLangElement(element) || element is Expression)
                        BestElement = element;
                }

                // Recursion always continues, so children get the chance to replace a parent that
                // was just chosen.
                base.VisitElement(element);
            }

            /// <summary>
            /// When the position lies inside a lambda that is not itself the best element, clearing
            /// BestElement makes IsBetter accept the next candidate unconditionally, so the
            /// enclosing statement stops competing with statements in the lambda body.
            /// </summary>
            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                if (BestElement != x)
                {
                    // break out of enclosing lambda if the breakpoint line is not in the function header
                    if (x.Span.Contains(_position))
                    {
                        BestElement = null;
                    }
                }

                base.VisitLambdaFunctionExpr(x);
            }

            /// <summary>
            /// Returns false for anything that is not a Statement, and for statements that are
            /// declarations or compound constructs spanning several lines.
            /// </summary>
            static bool IsValidLangElement(ILangElement element)
            {
                if (element == null) return false;

                var statement = element as Statement;
                if (statement != null)
                {
                    return !(statement is TypeDecl || statement is FunctionDecl || statement is NamespaceDecl ||
                        element is ForeachStmt || element is IfStmt || element is WhileStmt || element is ForStmt ||
                        element is SwitchStmt || element is BlockStmt || element is EmptyStmt);
                }

                return false;
            }

            /// <summary>
            /// Replaces the default walk of a jump statement: only its expression, if present, is
            /// handed to VisitElement, so a jump without an expression has no children visited.
            /// </summary>
            public override void VisitJumpStmt(JumpStmt x)
            {
                if (x.Expression != null)
                {
                    VisitElement(x.Expression);
                }
            }
        }

        /// <summary>
        /// COM string enumerator over the variable names shown in the Autos window; _fetched is the
        /// read cursor into _autos.
        /// </summary>
        class AutosEnum : IVsEnumBSTR
        {
            readonly List<string> _autos;
            int _fetched;

            public AutosEnum(ITextSnapshot snapshot, int line, int cLines)
                : this(ListVariables(snapshot, line, cLines).ToList())
            {
            }

            /// <summary>
            /// A clone shares the same list but gets its own cursor, which starts at zero.
            /// </summary>
            AutosEnum(List<string> list) { _autos = list; }

            static IEnumerable<string> ListVariables(ITextSnapshot snapshot, int line, int cLines)
            {
                var beginLine = Math.Max(line - cLines, 0);

                var variablesSet = new HashSet<string>(StringComparer.Ordinal);

                var tokens = TokensProvider.GetTokens(snapshot.TextBuffer);

                int start = snapshot.GetLineFromLineNumber(beginLine).Start;
                // Scanning starts at the token found at the first character of the start line.
                int i = tokens.FindTokenAt(start);

                while (true)
                {
                    var token = tokens[i];

                    if (token.Line > line + cLines)
                        break;

                    if (token.Token == Tokens.EOF)
                        break;

                    // A variable directly after -> (as in $obj->$name) names a dynamic member
                    // rather than a local, so it is not listed.
                    if (token.Token == Tokens.T_VARIABLE && tokens[i - 1].Token != Tokens.T_OBJECT_OPERATOR)
                    {
                        variablesSet.Add(tokens.GetText(token.Span));
                    }

                    i++;
                }

                return variablesSet;
            }

            #region IVsEnumBSTR Members

            public int Clone(out IVsEnumBSTR ppEnum)
            {
                ppEnum = new AutosEnum(_autos);
                return VSConstants.S_OK;
            }

            public int GetCount(out uint pceltCount)
            {
                // Reports the total number of names, not how many remain after the cursor.
                pceltCount = (uint)(_autos != null ? _autos.Count : 0);
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Copies up to celt names from the cursor into rgelt. Example: 5 names, cursor 3, celt
            /// 4 copies items 3 and 4, sets pceltFetched to 2, moves the cursor to 5 and returns
            /// S_OK; the next call fetches 0 and returns S_FALSE.
            /// </summary>
            public int Next(uint celt, string[] rgelt, out uint pceltFetched)
            {
                pceltFetched = 0;
                if (_autos == null) return VSConstants.S_FALSE;

                int fetched = Math.Min(_autos.Count - _fetched, (int)celt); // save some space for fetch, do fetch
                if (fetched <= 0) return VSConstants.S_FALSE;

                pceltFetched = (uint)fetched;
                _autos.CopyTo(_fetched, rgelt, 0, fetched);
                _fetched += fetched;

                return VSConstants.S_OK;
            }

            public int Reset()
            {
                _fetched = 0;
                return VSConstants.S_OK;
            }

            public int Skip(uint celt)
            {
                _fetched += (int)celt; // override default mechanism, do not check, skip
                return VSConstants.S_OK;
            }

            #endregion
        }

        #endregion

        #region IVsLanguageTextOps Members

        /// <summary>
        /// All four text operations report E_NOTIMPL, so callers get no formatting, data tip, brace
        /// pair or word extent from this class.
        /// </summary>
        int IVsLanguageTextOps.Format(IVsTextLayer pTextLayer, TextSpan[] ptsSel)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageTextOps.GetDataTip(IVsTextLayer pTextLayer, TextSpan[] ptsSel, TextSpan[] ptsTip, out string pbstrText)
        {
            pbstrText = string.Empty;
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageTextOps.GetPairExtent(IVsTextLayer pTextLayer, TextAddress ta, TextSpan[] pts)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageTextOps.GetWordExtent(IVsTextLayer pTextLayer, TextAddress ta, WORDEXTFLAGS flags, TextSpan[] pts)
        {
            return VSConstants.E_NOTIMPL;
        }

        #endregion

        #region Licensing

        /// <summary>
        /// Check if the feature is available in current edition.
        /// </summary>
        /// <param name="feature">The feature to check</param>
        /// <param name="quiet">If true and the feature is not available, no notification popup is displayed.</param>
        /// <returns>The boolean value indicating whether or not the feature is available.</returns>
        internal static bool IsPackageLicensed(PhpFeature feature, bool quiet = true)
        {
            if (LicenseHelper.IsFeatureAvailable(feature))
            {
                return true;
            }
            else
            {
                if (!quiet)
                {
                    // The popup is shown only on the locked path and only when the caller asked
                    // for it; the result is false either way.
                    ILicensingService.PopupNotificationForLockedFeature(feature.DisplayName);
                }

                return false;
            }
        }

        #endregion Licensing

        #region IVsOutliningCapableLanguage Members

        /// <summary>
        /// Both arguments are ignored: the command acts on whichever view is currently active,
        /// converted to an ITextView for OutliningHandler, and it returns S_OK even when there is
        /// no text manager or active view.
        /// </summary>
        int IVsOutliningCapableLanguage.CollapseToDefinitions(IVsTextLines pTextLines, IVsOutliningSession pSession)
        {
            IVsTextView activeView = null;
            var textManager = (IVsTextManager)Package.GetGlobalService(typeof(SVsTextManager));
            if (textManager != null)
            {
                // The 1 asks only for a view that has focus, and the null buffer leaves the buffer
                // unrestricted.
                textManager.GetActiveView(1, null, out activeView);
                if (activeView != null)
                {
                    OutliningHandler.CollapseToDefinitions(activeView.ToITextView());
                }
            }
            return VSConstants.S_OK;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IVsLanguageInfo Members

        /// <summary>
        /// A fixed name is returned for every call; being virtual, a subclass can report a
        /// different one.
        /// </summary>
        public virtual int GetLanguageName(out string bstrName)
        {
            bstrName = "Phalanger";
            return VSConstants.S_OK;
        }

        int IVsLanguageInfo.GetFileExtensions(out string pbstrExtensions)
        {
            pbstrExtensions = ".php";
            return VSConstants.S_OK;
        }

        int IVsLanguageInfo.GetColorizer(IVsTextLines pBuffer, out IVsColorizer ppColorizer)
        {
            ppColorizer = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageInfo.GetCodeWindowManager(IVsCodeWindow pCodeWin, out IVsCodeWindowManager ppCodeWinMgr)
        {
            ppCodeWinMgr = null;
            return VSConstants.E_NOTIMPL;
        }

        #endregion

        #region IVsLanguageDebugInfo Members

        /// <summary>
        /// Succeeds with a null name and zero offset, so the debugger receives no location name.
        /// </summary>
        public int GetNameOfLocation(IVsTextBuffer pBuffer, int iLine, int iCol, out string pbstrName, out int piLineOffset)
        {
            pbstrName = null;
            piLineOffset = 0;
            return VSConstants.S_OK;
        }

        public int GetLocationOfName(string pszName, out string pbstrMkDoc, TextSpan[] pspanLocation)
        {
            pbstrMkDoc = null;
            return VSConstants.E_NOTIMPL;
        }

        public int ResolveName(string pszName, uint dwFlags, out IVsEnumDebugName ppNames)
        {
            ppNames = null;
            return VSConstants.E_NOTIMPL;
        }

        public int IsMappedLocation(IVsTextBuffer pBuffer, int iLine, int iCol)
        {
            return 1;
        }

        /// <summary>
        /// Ignores the column and the syntax tree: the breakpoint span covers the whole line minus
        /// leading and trailing whitespace. Example: "    $x = 1;  " (length 13) gives start index
        /// 13 - 9 = 4 and end index 11. A blank line, a null span array or a buffer that is not
        /// IVsTextLines returns S_FALSE.
        /// </summary>
        public int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan)
        {
            Debug.Assert(line >= 0 && col >= 0);

            if (pCodeSpan != null)
            {
                var lines = buffer as IVsTextLines;

                if (lines != null)
                {
                    // Only the first element of the caller's span array is written.
                    pCodeSpan[0].iStartLine = line;
                    pCodeSpan[0].iEndLine = line;

                    int length;
                    buffer.GetLengthOfLine(line, out length);

                    if (length > 0)
                    {
                        string text;
                        lines.GetLineText(line, 0, line, length, out text);

                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            pCodeSpan[0].iStartIndex = text.Length - text.TrimStart().Length;
                            pCodeSpan[0].iEndIndex = text.TrimEnd().Length;
                            return VSConstants.S_OK;
                        }
                    }
                }
            }

            return VSConstants.S_FALSE;
        }

        public int GetLanguageID(IVsTextBuffer buffer, int line, int col, out Guid langId)
        {
            // The same language identifier is reported for every buffer and position.
            langId = new Guid("47414A73-A544-4f5c-8684-C461D16FF58A");
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Uses the buffer's current snapshot; the column is not used, and only the line and cLines
        /// window decide which variables are listed.
        /// </summary>
        public int GetProximityExpressions(IVsTextBuffer buffer, int line, int col, int cLines, out IVsEnumBSTR ppEnum)
        {
            if (buffer != null)
            {
                var apbuffer = buffer.ToITextBuffer();
                ppEnum = (IVsEnumBSTR)new AutosEnum(apbuffer.CurrentSnapshot, line, cLines);
                return VSConstants.S_OK;
            }
            else
            {
                ppEnum = null;
                return VSConstants.E_INVALIDARG;
            }
        }

        /// <summary>
        /// One command filter per immediate-window view. Installation adds an entry, uninstallation
        /// removes and disposes it, and EnableStatementCompletion looks filters up here.
        /// </summary>
        readonly Dictionary<IVsTextView, DebuggerIntelliSenseFilter> _filters = new Dictionary<IVsTextView, DebuggerIntelliSenseFilter>();

        /// <summary>
        /// A repeated install for the same view returns early, so a view never gets two chained
        /// filters. Uninstall expects the view to have been installed, because the dictionary
        /// indexer throws for an unknown view.
        /// </summary>
        int IVsImmediateStatementCompletion2.InstallStatementCompletion(int install, IVsTextView textView, int fInitialEnable)
        {
            if (install != 0)
            {
                if (_filters.ContainsKey(textView))
                    return VSConstants.S_OK;

                var filter = new DebuggerIntelliSenseFilter(this, EditorParts.EditorAdaptersFactoryService.GetWpfTextView(textView));
                _filters[textView] = filter;

                Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget next;
                Marshal.ThrowExceptionForHR(textView.AddCommandFilter(filter, out next));
                // The next command target is known only after AddCommandFilter inserts the filter
                // into the view's chain, so it is assigned afterwards for the filter to forward
                // commands to.
                filter.Next = next;
            }
            else
            {
                // The filter is removed from the view's chain before it is disposed, so the view
                // no longer routes commands into a disposed object.
                Marshal.ThrowExceptionForHR(textView.RemoveCommandFilter(_filters[textView]));
                _filters[textView].Dispose();
                _filters.Remove(textView);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// The deprecated variants succeed without doing anything.
        /// </summary>
        int IVsImmediateStatementCompletion2.EnableStatementCompletion_Deprecated(int fEnable, int iStartIndex, int iEndIndex)
        {
            return VSConstants.S_OK;
        }

        int IVsImmediateStatementCompletion2.SetCompletionContext_Deprecated(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only views with an installed filter are affected; a call for any other view silently
        /// succeeds.
        /// </summary>
        int IVsImmediateStatementCompletion2.EnableStatementCompletion(int fEnable, int iStartIndex, int iEndIndex, IVsTextView pTextView)
        {
            DebuggerIntelliSenseFilter filter;

            if (_filters.TryGetValue(pTextView, out filter))
                filter.Enabled = fEnable != 0;

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Marshal.ThrowExceptionForHR turns a failing GetBuffer into an exception, so such a view
        /// fails the call instead of returning S_OK.
        /// </summary>
        int IVsImmediateStatementCompletion2.SetCompletionContext(string pszFilePath, IVsTextLines buffer, TextSpan[] ptsCurStatement, object punkContext, IVsTextView textView)
        {
            IVsTextLines viewBuffer;
            Marshal.ThrowExceptionForHR(textView.GetBuffer(out viewBuffer));

            var wpfTextView = EditorParts.EditorAdaptersFactoryService.GetWpfTextView(textView);

            if (buffer != null)
            {
                var txtBuffer = EditorParts.EditorAdaptersFactoryService.GetDataBuffer(buffer);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Succeeds with no filter, so no text-view filter is supplied for the immediate window.
        /// </summary>
        int IVsImmediateStatementCompletion2.GetFilter(IVsTextView pTextView, out IVsTextViewFilter ppFilter)
        {
            ppFilter = null;
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsImmediateStatementCompletion Members

        /// <summary>
        /// The older interface accepts all three calls and does nothing; completion filters are
        /// wired only through the IVsImmediateStatementCompletion2 members above.
        /// </summary>
        int IVsImmediateStatementCompletion.InstallStatementCompletion(int fInstall, IVsTextView pCmdWinView, int fInitialEnable)
        {
            return VSConstants.S_OK;
        }

        int IVsImmediateStatementCompletion.EnableStatementCompletion_Deprecated(int fEnable, int iStartIndex, int iEndIndex)
        {
            return VSConstants.S_OK;
        }

        int IVsImmediateStatementCompletion.SetCompletionContext_Deprecated(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext)
        {
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsLanguageBlock Members

        /// <summary>
        /// Reports the innermost enclosing class, interface, trait, enum, function or method for
        /// the status bar. The call returns S_OK on every path; pfBlockAvailable stays 0 when the
        /// buffer is not PHP, no declaration encloses the caret, or mapping back to the view fails.
        /// </summary>
        int IVsLanguageBlock.GetCurrentBlock(IVsTextLines pTextLines, int iCurrentLine, int iCurrentChar, TextSpan[] ptsBlockSpan, out string pbstrDescription, out int pfBlockAvailable)
        {
            pfBlockAvailable = 0;
            pbstrDescription = null;

            var textBuffer = pTextLines.ToITextBuffer();
            var phpBuffer = ClassifyUtils.GetPhpBuffer(textBuffer);

            if (phpBuffer != null)
            {
                // map position to current snapshot
                var snapshot = textBuffer.CurrentSnapshot;

                var point = Utils.GetPointFromLineAndColumn(snapshot, iCurrentLine, iCurrentChar);
                // The view buffer can be a projection over the PHP buffer, so the line and column
                // point is converted into an offset in the PHP buffer itself.
                int position = ClassifyUtils.MapSourcePosition(textBuffer, point, phpBuffer);

                var ast = AstProvider.GetProvider(phpBuffer).Ast;
                var source = AstProperties.GetTextSnapshot(ast.ContainingSourceUnit);
                // When the tree has no recorded snapshot or one from another buffer, the current
                // PHP snapshot is taken as the source, and the tracking below changes nothing.
                if (source == null || source.TextBuffer != phpBuffer) source = phpBuffer.CurrentSnapshot;

                // Tree spans are in the coordinates of the parsed snapshot, so the caret is
                // tracked back from the current version to that one before searching.
                var resolver = new CurrentBlockResolver(Utils.TrackPosition(position, phpBuffer.CurrentSnapshot.Version, source.Version));

                resolver.VisitGlobalCode(ast);

                if (resolver.Span.IsValid)
                {
                    if (resolver.Span.Length > 0) // if entire span is selected, thanks to projection buffers, it will include an entire file, therefore only do something if not selected completely
                    {
                        // Without a span array, the description is still returned and the block is
                        // reported as available.
                        if (ptsBlockSpan != null && ptsBlockSpan.Length > 0)
                        {
                            // The block span goes the opposite way, from the parsed version
                            // forward to the current PHP snapshot, before it is projected.
                            var span = Utils.TrackSpan(resolver.Span, source.Version, phpBuffer.CurrentSnapshot.Version); // map block span to current snapshot;

                            // map from source snapshot to projection
                            var projection = textBuffer as IProjectionBuffer;
                            if (projection != null)
                            {
                                try
                                {
                                    var mapped = projection.CurrentSnapshot.MapFromSourceSnapshot(new SnapshotSpan(phpBuffer.CurrentSnapshot, Utils.ToVsSpan(span)));
                                    // An empty mapping means the block is not visible in the
                                    // projection; the call returns with pfBlockAvailable still 0.
                                    if (mapped.Count == 0) return VSConstants.S_OK;

                                    // When the block maps to several projection segments, only the
                                    // first segment is reported.
                                    span = mapped[0].ToSpan();
                                }
                                catch
                                {
                                    // mapping from source snapshot to current projection snapshot failed
                                    return VSConstants.S_OK;
                                }
                            }

                            // Converted to line and column form against the view buffer's current
                            // snapshot, which is the buffer the caller passed in.
                            ptsBlockSpan[0] = Utils.ToVsTextSpan(span, textBuffer.CurrentSnapshot);
                        }

                        pbstrDescription = resolver.Description;
                        pfBlockAvailable = 1;
                    }
                }
            }

            return VSConstants.S_OK;
        }

        #endregion
    }
}
