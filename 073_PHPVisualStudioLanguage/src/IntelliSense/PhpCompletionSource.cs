using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using VsShell = Microsoft.VisualStudio.Shell;
using VsCommands = Microsoft.VisualStudio;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Classify;
using Microsoft.VisualStudio.Text.Operations;
using System.Collections;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.Text.Snippets;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Completion;

using PHP.VisualStudio.Language.CodeSnippets;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Editor;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Features;
using System.Diagnostics;

namespace PHP.VisualStudio.Language.IntelliSense
{
    /// <summary>
    /// Provides context-sensitive information about items in the source code.
    /// </summary>
    public sealed class PhpCompletionSource : ICompletionSource, IDisposable, IPhpCompletionSession
    {
        readonly ITextBuffer _buffer;
        readonly ICompletionBroker _broker;
        readonly ISignatureHelpBroker _signatureBroker;

        /// <summary>Selection status changed event.</summary>
        public event EventHandler<PhpCompletionSelectionEventArgs> SelectionChanged;

        /// <summary>Session dismiss event.</summary>
        public event EventHandler<EventArgs> Dismissed;

        /// <summary>
        /// Gets a snapshot point of caret position mapped to a PHP buffer.
        /// </summary>
        /// <remarks>Position of caret must be in PHP code.</remarks>
        static SnapshotPoint? GetCaretPointAtPhp(ITextView/*!*/view)
        {
            // The caret may sit in a projection buffer; mapping to the first PHP buffer with
            // predecessor affinity yields the point just after the typed character, or null when
            // the caret is outside PHP.
            return view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
        }

        /// <summary>
        /// Maps a PHP-buffer span up to the view's top buffer. Returns null when the mapping splits
        /// into zero or several pieces, so callers must handle a missing tracking span.
        /// </summary>
        static ITrackingSpan CreateTrackingSpan(ITextView/*!*/ view, ITextSnapshot/*!*/ snapshot, Renvilia.PHP.Text.Span span)
        {
            NormalizedSnapshotSpanCollection ss = view.BufferGraph.CreateMappingSpan(new SnapshotSpan(snapshot, Utils.ToVsSpan(span)), SpanTrackingMode.EdgeInclusive).GetSpans(view.TextBuffer);
            // Edge-inclusive tracking lets the span grow as the user keeps typing at either end of
            // the completed word.
            return (ss.Count == 1) ? ss[0].Snapshot.CreateTrackingSpan(ss[0].Span, SpanTrackingMode.EdgeInclusive) : null;
        }

        static bool IsCompletorActiveLegacy(ITextView view)
        {
            var vTextView = EditorParts.EditorAdaptersFactoryService.GetViewAdapter(view) as IVsTextViewEx;

            return vTextView != null && vTextView.IsCompletorWindowActive() == VSConstants.S_OK;
        }

        /// <summary>
        /// Filters typed characters by the character two positions back, because the caret point
        /// already follows the typed character. For example, with "$a-&gt;" the caret is at 4, the
        /// typed '&gt;' is at 3 and '-' at 2.
        /// </summary>
        internal static bool CanTriggerCompletion(SnapshotPoint pt, char ch)
        {
            // At positions 0 and 1 there is no earlier character to inspect, so every candidate is
            // allowed through to the token checks.
            if (pt.Position > 1)
            {
                char before = (pt - 2).GetChar();

                // A letter typed in the middle of an identifier does not reopen the list; only the
                // first letter of a word triggers.
                if ((Char.IsLetter(ch) || ch == '_') && (Char.IsLetterOrDigit(before) || before == '_'))
                    return false;

                // A single ':' triggers nothing; only the second colon of '::' does.
                if (ch == ':' && before != ':')
                    return false;

                // '>' triggers only as part of the object operator '->'.
                if (ch == '>' && before != '-')
                    return false;

                // A space triggers only after a comma or a word, which covers keyword lists such
                // as 'use ' and 'global $a, '.
                if (ch == ' ' && (before != ',' && !Char.IsLetterOrDigit(before)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Implementation of <see cref="CodeSenseManager.HandleTypeChar"/>.
        /// </summary>
        /// <param name="view">Text view, current position must be in PHP.</param>
        /// <param name="broker">Broker to create completion sessions.</param>
        /// <param name="ch">Typed character.</param>
        /// <returns>New <see cref="ICompletionSession"/> or <B>null</B> if no session is appropriate in current position.</returns>
        internal static ICompletionSession HandleTypeChar(ITextView view, ICompletionBroker/*!*/broker, char ch)
        {
            ExceptionUtils.ThrowIfNull(view);
            ExceptionUtils.ThrowIfNull(broker);

            bool suitable = false;

            SnapshotPoint? caret = GetCaretPointAtPhp(view);
            if (caret == null) return null;

            // completion autotrigger evaluation
            // non-editor start is evaluated in CompletionSessionMonitor

            #region letters, '$' and special chars

            if (char.IsLetter(ch) || ch == '>' || ch == ':' || ch == '\\' || ch == ' ' || ch == '$' || ch == '_' || ch == '@' || ch == '#' || ch == '[' || ch == '\'')
            {
                // check completion requirements
                if (!CanTriggerCompletion(caret.Value, ch))
                {
                    return null;
                }

                // get token before/on caret
                TokensBuffer tokens = caret.Value.Snapshot.TextBuffer.GetTokens();
                // Looks up the token ending at the typed character, one position before the caret.
                int tokId = tokens.FindTokenAt(caret.Value.Position - 1);
                if (tokId < 0) return null;
                TokenInfo tokenInfo = tokens[tokId];
                Renvilia.PHP.Syntax.Tokens token = tokenInfo.Token;

                // After '::', '$', '->' or a namespace separator a member or name list is always
                // expected.
                if (token == Renvilia.PHP.Syntax.Tokens.T_DOUBLE_COLON || token == Renvilia.PHP.Syntax.Tokens.T_DOLLAR || token == Renvilia.PHP.Syntax.Tokens.T_OBJECT_OPERATOR || token == Renvilia.PHP.Syntax.Tokens.T_NS_SEPARATOR)
                {
                    suitable = true;
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_LBRACKET)
                {
                    // $byte = $contextObj["
                    TokenInfo prevInfo = tokens[tokId - 1];
                    // Skips one whitespace token to reach the token before '['. This assumes at
                    // least one or two tokens precede it; tokId - 1 and tokId - 2 are read without
                    // a bound check.
                    if (prevInfo.IsWhitespace) prevInfo = tokens[tokId - 2];
                    // Opens on '[' only when what precedes it is not a variable, operator, comment
                    // or further whitespace, so ordinary array indexing like $a[ is left alone.
                    suitable = !(prevInfo.IsWhitespace || prevInfo.IsComment || prevInfo.Category == TokenCategory.Variable || prevInfo.Category == TokenCategory.Operator);
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_STRING)
                {
                    Renvilia.PHP.Text.Span tokSpan = tokenInfo.Span;

                    // Only a one-character identifier that ends at the caret triggers, meaning the
                    // first letter of a new name.
                    if (tokSpan.Length == 1 && tokSpan.End == caret.Value.Position)
                    {
                        TokenInfo prevInfo = tokens[tokId - 1];

                        // a letter right after a short open tag is probably an incomplete '<?php'
                        if (prevInfo.Line == tokenInfo.Line && prevInfo.Token == Renvilia.PHP.Syntax.Tokens.T_OPEN_TAG && prevInfo.Span.Length < 5)
                        {
                            suitable = false;
                        }
                        else
                        {
                            suitable = true;
                        }
                    }
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_WHITESPACE)
                {
                    // trigger after a keyword
                    if (tokId > 0)
                    {
                        Renvilia.PHP.Syntax.Tokens prevToken = tokens[tokId - 1].Token;
                        if (prevToken == Renvilia.PHP.Syntax.Tokens.T_NAMESPACE ||
                            prevToken == Renvilia.PHP.Syntax.Tokens.T_USE ||
                            prevToken == Renvilia.PHP.Syntax.Tokens.T_NEW ||
                            prevToken == Renvilia.PHP.Syntax.Tokens.T_CLASS ||
                            prevToken == Renvilia.PHP.Syntax.Tokens.T_EXTENDS ||
                            IsAfterGlobalConstruct(tokens, tokId - 1) ||
                            IsAfterImplementsConstruct(tokens, tokId - 1))
                        {
                            suitable = true;
                        }
                    }
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_DOC_COMMENT)
                {
                    // Inside doc comments, annotation tags, variable names, type names and words
                    // can be completed.
                    suitable = (ch == '@' || ch == '$' || ch == '\\' || char.IsLetter(ch));
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_COMMENT)
                {
                    // '#' triggers only when it starts the comment token, which is the comment's
                    // first character.
                    suitable = (ch == '#') && tokenInfo.Span.Start == (caret.Value.Position - 1);
                }
                else if (ch == '\'' && token == Renvilia.PHP.Syntax.Tokens.T_CONSTANT_ENCAPSED_STRING)
                {
                    // 'classname::' - last token is T_CONSTANT_ENCAPSED_STRING with a length 2 (quote + ch)
                    if (tokenInfo.Span.Length <= 2)
                    {
                        suitable = true;
                    }
                }
            }

            #endregion

            #region slash special cases (dynamic strings)

            // '/' inside a quoted string can start path completion; the caret must be strictly
            // inside the literal, not at its closing quote.
            if (ch == '/')
            {
                // typing '/' inside a string literal
                TokensBuffer tokens = caret.Value.Snapshot.TextBuffer.GetTokens();
                int tokId = tokens.FindTokenAt(caret.Value.Position - 1);
                if (tokId >= 0)
                {
                    TokenInfo tokenInfo = tokens[tokId];

                    if (tokenInfo.Token == Renvilia.PHP.Syntax.Tokens.T_CONSTANT_ENCAPSED_STRING &&
                        caret.Value.Position > tokenInfo.Span.Start && caret.Value.Position < tokenInfo.Span.End)
                    {
                        suitable = true;
                    }
                }
            }

            #endregion

            #region new or existing session

            // bail out when not suitable or the legacy completor is active
            if (!suitable || IsCompletorActiveLegacy(view)) return null;

            // Negative tracking keeps the trigger point before any text inserted exactly at it, so
            // the session start does not drift right as typing continues.
            ITrackingPoint tp = caret.Value.Snapshot.TextBuffer.CurrentSnapshot.CreateTrackingPoint(caret.Value.Position, PointTrackingMode.Negative);

            return broker.CreateCompletionSession(view, tp, false);

            #endregion
        }

        /// <summary>
        /// The name commaPos is kept as is; the index points at the token just before the
        /// whitespace.
        /// </summary>
        private static bool IsAfterImplementsConstruct(Renvilia.PHP.CodeSense.Parser.TokensBuffer tokens, int commaPos)
        {
            return tokens[commaPos].Token == Renvilia.PHP.Syntax.Tokens.T_IMPLEMENTS;
        }

        /// <summary>
        /// Walks backwards over a 'global $a, $b, ' list. A comma must be preceded by a variable,
        /// and a variable may sit right after 'global' or another comma. Any other token, or a
        /// comma following a comma, ends the search with false. Index 0 is never examined.
        /// </summary>
        private static bool IsAfterGlobalConstruct(Renvilia.PHP.CodeSense.Parser.TokensBuffer tokens, int commaPos)
        {
            bool isInsideGlobal = true;
            for (int i = commaPos; i > 0; i--)
            {
                Renvilia.PHP.Syntax.Tokens token = tokens[i].Token;
                if (token == Renvilia.PHP.Syntax.Tokens.T_GLOBAL && isInsideGlobal)
                {
                    return true;
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_COMMA && isInsideGlobal)
                {
                    isInsideGlobal = false;
                }
                else if (token == Renvilia.PHP.Syntax.Tokens.T_VARIABLE && !isInsideGlobal)
                {
                    isInsideGlobal = true;
                }
                else if (token != Renvilia.PHP.Syntax.Tokens.T_WHITESPACE)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Implementation of <see cref="CodeSenseManager.HandlePreExec"/>.
        /// </summary>
        /// <returns><B>true</B> if the command was processed, <B>false</B> otherwise.</returns>
        internal static bool HandlePreExec(ICompletionSession session, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Only standard editor commands on a live, started session are intercepted; everything
            // else falls through to other handlers.
            if (session != null && session.IsStarted && !session.IsDismissed && pguidCmdGroup == VSConstants.VSStd2K)
            {
                switch ((VSConstants.VSStd2KCmdID)nCmdID)
                {
                    case VSConstants.VSStd2KCmdID.TYPECHAR:
                        // For TYPECHAR the native variant carries the character as an unsigned
                        // 16-bit value.
                        char typedChar = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
                        if (IsCommitCharacter(typedChar))
                        {
                            // A commit character with nothing selected closes the list instead.
                            // Returning false still lets the character itself be typed into the
                            // buffer.
                            if (!CommitIfSelected(session, false, typedChar))
                                session.Dismiss();
                            return false;
                        }
                        break;
                    case VSConstants.VSStd2KCmdID.TAB:
                    case VSConstants.VSStd2KCmdID.RETURN:
                        {
                            // The ternary only tells TAB from RETURN; '\0' is unreachable because
                            // only those two commands get here. TAB later selects snippet
                            // expansion.
                            char commitChar = (nCmdID == (int)VSConstants.VSStd2KCmdID.TAB) ? '\t'
                                : ((nCmdID == (int)VSConstants.VSStd2KCmdID.RETURN) ? '\n' : '\0');

                            if (!CommitIfSelected(session, false, commitChar))
                                session.Dismiss();

                            // process the command and don't continue with further command handlers
                            return true;
                        }
                }
            }

            return false;
        }

        /// <summary>
        /// Complete Word commits only a unique match, so an ambiguous prefix leaves the list open.
        /// </summary>
        internal static bool HandleCompleteWord(ICompletionSession session)
        {
            return CommitIfSelected(session, true);
        }

        static bool IsCommitCharacter(char ch)
        {
            // word chars
            if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z') return false;

            // some special characters always commit
            if (ch == '\\' || ch == '(' || ch == '[' || ch == ';') return true;

            // whitespace, tabulator, enter commits session
            IIntelliSenseOptions options = OptionsService.GetOptions().IntelliSenseOptions;
            if (options.CommitCharacters.IndexOf(ch) >= 0)
                return true;

            // 'Accept completion on space bar character'
            if ((ch == ' ') && options.SpacebarCommits)
                return true;

            return false;
        }

        static AliasKind NodeKindToAliasKind(NodeKind kind)
        {
            // Maps a declaration kind to the alias table it lives in: constants and functions have
            // their own tables, and every other kind is treated as a type.
            return (kind == NodeKind.Constant ? AliasKind.Constant :
                   (kind == NodeKind.FunctionDecl ? AliasKind.Function :
                                                     AliasKind.Type));
        }

        /// <summary>
        /// If current selection is some suggestion, inserts this suggestion into the text buffer.
        /// Then dismisses the session.
        /// </summary>
        /// <param name="session">Current suggestion session.</param>
        /// <param name="unique">Whether only unique suggestions will commit.</param>
        /// <param name="commitchar">Specifies commit characted. 0 if None.</param>
        /// <returns><B>true</B> if session selection was committed.</returns>
        static bool CommitIfSelected(ICompletionSession session, bool unique, char commitchar = '\0')
        {
            // Returns false when nothing was committed, so the caller can dismiss the session
            // instead.
            if (session != null)
            {
                CompletionSet completionSet = session.SelectedCompletionSet;
                if (completionSet != null)
                {
                    // get completion session progress
                    PhpCompletionSet phpCompletionSet = completionSet as PhpCompletionSet;

                    // get current selection status
                    CompletionSelectionStatus status = completionSet.SelectionStatus;

                    // The applicable span is assumed non-null here; it is dereferenced without a
                    // check.
                    ITrackingSpan /*!*/trackingSpan = completionSet.ApplicableTo;

                    // type completion insertion as it is selected
                    if (status != null && status.IsSelected && (status.IsUnique || !unique))
                    {
                        // The text already typed is compared with the final insertion text later.
                        // When they are equal and no import is pending, the session is not
                        // committed at all.
                        string originInsertionText = trackingSpan.GetText(trackingSpan.TextBuffer.CurrentSnapshot);
                        string insertionText = status.Completion.InsertionText;

                        bool autoImport = false;

                        // try to find node to commit
                        PhpCompletionSet.IPhpCompletion completion = status.Completion as PhpCompletionSet.IPhpCompletion;
                        if (completion != null)
                        {
                            // Improve recent symbol selection when the same word is completed.
                            // We keep a list of words completed in particular context. 
                            PhpCompletionSource.RecentMembersCache.RememberRecentMember(completion.Usage, completion.Node.Name);

                            // A namespace completion gets a '\' appended unless the user typed '\'
                            // to commit or a '\' already follows the span.
                            if (completion.Node.Kind == Renvilia.PHP.Nodes.NodeKind.Namespace &&
                                commitchar != '\\')
                            {
                                // commit it to the namespace separator if not explicitly typed
                                var spanEnd = trackingSpan.GetEndPoint(trackingSpan.TextBuffer.CurrentSnapshot);
                                if (spanEnd.GetChar() != '\\')
                                {
                                    status.Completion.InsertionText = insertionText = insertionText + "\\";
                                }
                            }

                            // Dynamically resolve naming corresponding to the options, for types
                            // outside the current naming context (auto import).
                            if ((completion.NodeItemFlags & Renvilia.PHP.CodeSense.Completion.NodeItem.Flags.IsNotInNamingContext) == Renvilia.PHP.CodeSense.Completion.NodeItem.Flags.IsNotInNamingContext)
                            {
                                INodeWithQualifiedName nodeWithQN = completion.Node as INodeWithQualifiedName;
                                if (nodeWithQN != null)
                                {
                                    // telemetry
                                    TrackHelpers.TrackFeature(KnownPhpFeatures.AutoImport);

                                    var options = OptionsService.GetOptions().IntelliSenseOptions;

                                    if (phpCompletionSet != null)
                                    {
                                        if (phpCompletionSet.Usage == Renvilia.PHP.CodeSense.Parser.NodeUsage.Type)
                                        {
                                            // expected type name but not type declaration
                                            // we need to type name with qualname
                                            if (!phpCompletionSet.Context.IsInTypeDeclaration)
                                            {
                                                status.Completion.InsertionText = insertionText = nodeWithQN.QualifiedName.ToString();
                                                goto NamespaceCompletionActionDone;
                                            }
                                        }
                                    }

                                    // Without a licence, which may show a message box, the plain
                                    // name is inserted unchanged.
                                    if (PhpLanguage.IsPackageLicensed(KnownPhpFeatures.AutoImport, quiet: false))
                                    {
                                        if (options.AutoImportCompletionAction == NamespaceCompletionAction.Auto)
                                        {
                                            // If the qualified name cannot be accessed without its namespace declaration, 
                                            // add it to the inserted name:
                                            //
                                            // Resolve alias so its only added if it does not contain this alias already:
                                            if (phpCompletionSet != null &&
                                                phpCompletionSet.Context.Naming != null &&
                                                phpCompletionSet.Context.Naming.Aliases != null &&
                                                phpCompletionSet.Context.Naming.Aliases.ContainsKey(new Alias(nodeWithQN.QualifiedName.Name, NodeKindToAliasKind(nodeWithQN.Kind))))
                                            {
                                                status.Completion.InsertionText = insertionText = nodeWithQN.QualifiedName.ToFQNString();
                                                goto NamespaceCompletionActionDone;
                                            }

                                            // Resolve this type node:
                                            if (phpCompletionSet != null &&
                                                phpCompletionSet.Context.TypeDecl != null &&
                                                phpCompletionSet.Context.TypeDecl.Name.Name.Equals(nodeWithQN.QualifiedName.Name))
                                            {
                                                status.Completion.InsertionText = insertionText = nodeWithQN.QualifiedName.ToFQNString();
                                                goto NamespaceCompletionActionDone;
                                            }

                                            //  The completed text might not be exactly like this. 
                                            //  Since we have to execute undo transactions, processed in reverse order, 
                                            //  we have to note the need for an autoimport and do it later
                                            autoImport = true;
                                        }
                                        else if (options.AutoImportCompletionAction == NamespaceCompletionAction.CompleteWithFullName)
                                        {
                                            status.Completion.InsertionText = insertionText = nodeWithQN.QualifiedName.ToFQNString();
                                        }
                                    }
                                }
                            }
                        
                        // Every naming branch joins here before snippet expansion and span
                        // adjustment.
                        NamespaceCompletionActionDone:
                            // handle code snippet
                            if (commitchar == '\t')
                            {
                                INodeWithSnippet nodeWithSnippet = completion.Node as INodeWithSnippet;
                                if (nodeWithSnippet != null)
                                {
                                    SnippetDefinition snippet = nodeWithSnippet.Snippet;

                                    // expand snippet, expansion client magically handles all work
                                    ExpansionClient expansionClient = ExpansionClient.GetExpansionClient(session.TextView);
                                    // When expansion starts, the expansion client replaces the
                                    // span itself. The method returns without session.Commit and
                                    // without closing the tracker.
                                    if (!snippet.IsEmpty && expansionClient != null && expansionClient.StartSnippetInsertion(trackingSpan.GetSpan(trackingSpan.TextBuffer.CurrentSnapshot), snippet.GetXmlSnippet()))
                                    {
                                        return true;
                                    }
                                }
                            }

                            INodeWithCompletionText replacementSpanNode = completion.Node as INodeWithCompletionText;
                            if (replacementSpanNode != null)
                            {
                                var span = replacementSpanNode.ReplacementSpan;
                                PhpCompletionSessionTracker phpSessionTracker;
                                // Widens the replaced text to the node's own replacement span,
                                // mapped from the snapshot recorded when the session started.
                                if (span.IsValid && PhpCompletionSessionTracker.GetInstance(session, out phpSessionTracker))
                                {
                                    // phpCompletionSet is not checked for null here, unlike in the
                                    // branches above.
                                    phpCompletionSet.SetApplicableTo(CreateTrackingSpan(session.TextView, phpSessionTracker.TriggerPoint.Snapshot, replacementSpanNode.ReplacementSpan));
                                }
                            }
                        }

                        // the completor has been committed. Close the tracker (if open)
                        PhpCompletionSource.PhpCompletionSessionTracker.Close(session);

                        // and commit text
                        if (originInsertionText != insertionText || autoImport)
                        {
                            // autoimport - insert alias
                            if (autoImport)
                            {
                                INodeWithQualifiedName qlNameNode = ((PhpCompletionSet.IPhpCompletion)status.Completion).Node as INodeWithQualifiedName;

                                if (qlNameNode != null)
                                {
                                    var phpBuffer = trackingSpan.TextBuffer.GetPhpBuffer();
                                    if (phpBuffer == null)
                                    {
                                        // Without a PHP buffer the session is neither committed
                                        // nor closed here. The false result makes the caller
                                        // dismiss it.
                                        Debug.Fail("Insertion of new alias was failed");
                                        return false;
                                    }

                                    // Get the PHP source tree
                                    GlobalCode ast = AstProvider.GetProvider(phpBuffer).Ast;

                                    // [AUTOIMPORT] BEGIN //
                                    // Find the location; after all these insertion/commit actions, map the completion text start position to the source document. 
                                    SnapshotPoint completionStart = trackingSpan.GetStartPoint(trackingSpan.TextBuffer.CurrentSnapshot);
                                    var mappedCompletionStart = session.TextView.BufferGraph.CreateMappingPoint(completionStart, PointTrackingMode.Positive).GetPoint(phpBuffer, PositionAffinity.Predecessor);

                                    // We need to do these actions in the all-or-nothing manner:
                                    // NOTE: Committing the session completion enters another undo transaction
                                    using (new UndoAction(session.TextView, qlNameNode.QualifiedName.ToString()))
                                    {
                                        session.Commit();

                                        // If the start cannot be mapped into PHP, the name is
                                        // committed without an import.
                                        if (mappedCompletionStart != null)
                                            AliasInsert.InsertAlias(mappedCompletionStart.Value,
                                                                    session.TextView, ast, qlNameNode.QualifiedName,
                                                                    NodeKindToAliasKind(qlNameNode.Kind), true);
                                    }
                                    // [AUTOIMPORT] END //
                                    return true;
                                }
                            }

                            // common commit processing
                            session.Commit();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Selects how duplicate short names are shown. With the Auto or HideInaccessible options,
        /// names that cannot be resolved are hidden, except where a type is being declared. Every
        /// other case shows full names.
        /// </summary>
        internal static NodeItemList2.DuplicityHandling DuplicityHandling(IIntelliSenseOptions options, ICodeSenseNodeInfo nodeinfo)
        {
            switch (options.AutoImportCompletionAction)
            {
                case NamespaceCompletionAction.Auto:
                case NamespaceCompletionAction.HideInaccessible:
                    return (nodeinfo.Usage != NodeUsage.TypeDeclaration) ? NodeItemList2.DuplicityHandling.Display : NodeItemList2.DuplicityHandling.FullName;

                default:
                    return NodeItemList2.DuplicityHandling.FullName;
            }
        }

        #region Construction

        /// <summary>Initializes a new instance of the <see cref="PhpCompletionSource"/> class.</summary>
        /// <param name="buffer">Text buffer.</param>
        /// <param name="broker">Completion broker.</param>
        /// <param name="signatureBroker">Signature broker.</param>
        public PhpCompletionSource(ITextBuffer/*!*/buffer, ICompletionBroker/*!*/broker, ISignatureHelpBroker/*!*/signatureBroker)
        {
            ExceptionUtils.ThrowIfNull(buffer);
            ExceptionUtils.ThrowIfNull(broker);
            ExceptionUtils.ThrowIfNull(signatureBroker);

            _buffer = buffer;
            _broker = broker;
            _signatureBroker = signatureBroker;
        }

        /// <summary>
        /// Gets instance of <see cref="PhpCompletionSource"/> associated with the given text buffer.
        /// Buffer <c>Properties</c> are used to check the association.
        /// </summary>
        /// <param name="buffer">Text buffer, possibly associated to the completion source.</param>
        /// <param name="completionSource">Resulting completion source.</param>
        /// <returns>Returns <B>true</B> iff the <paramref name="completionSource"/> is set to the instance of <see cref="PhpCompletionSource"/>,
        /// otherwise (return value is <B>false</B>) the resulting instance may be <B>null</B> reference.</returns>
        internal static bool TryGetInstance(ITextBuffer buffer, out PhpCompletionSource completionSource)
        {
            completionSource = null;
            // The out value is null whenever false is returned.
            return buffer != null && buffer.Properties.TryGetProperty<PhpCompletionSource>(typeof(PhpCompletionSource), out completionSource);
        }

        #endregion

        #region Event handlers

        void Set_SelectionStatusChanged(object sender, ValueChangedEventArgs<CompletionSelectionStatus> e)
        {
            if (SelectionChanged != null)
            {
                // forward event
                SelectionChanged(this, new PhpCompletionSelectionEventArgs(this, ((CompletionSet)sender).ApplicableTo, e.NewValue.Completion));
            }
        }

        void Session_Dismissed(object sender, EventArgs e)
        {
            if (Dismissed != null)
                Dismissed(this, e);
        }

        #endregion

        #region ICompletionSource members

        /// <summary>This method is called by Visual Studio editor when a new session is started to augment the session
        /// with completion sets. Put completion sets into <paramref name="completionSets"/>.</summary>
        /// <param name="session">New completion session.</param>
        /// <param name="completionSets">List to be augmented with resulting set(s).</param>
        void ICompletionSource.AugmentCompletionSession(ICompletionSession/*!*/session, IList<CompletionSet>/*!*/completionSets)
        {
            ExceptionUtils.ThrowIfNull(session);
            ExceptionUtils.ThrowIfNull(completionSets);

            // Without a licence no sets are added, so the session shows nothing.
            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeCompletion, quiet: false))
            {
                return;
            }

            // get trigger an check editor parts
            SnapshotPoint? trigger = session.GetTriggerPoint(_buffer.CurrentSnapshot);

            // The trigger may not map into this buffer, or the session may already be closed.
            if (trigger != null && !session.IsDismissed)
            {
                // get node info at the trigger point
                var nodeinfo = CodeSenseHelpers.FindNodeAt(trigger.Value, MatchMode.DefaultExtended);

                if (nodeinfo != null)
                {
                    // resolve completor and creates result set
                    GlobalCodeNode globalCode = nodeinfo.File as GlobalCodeNode;
                    if (globalCode != null)
                    {
                        var options = OptionsService.GetOptions().IntelliSenseOptions;   // VS options

                        using (TrackHelpers.TrackDuration(
                            "CompleteNodes",
                            () => new Dictionary<string, string>
                            {
                                { "usage", nodeinfo.Usage.ToString() },
                                { "scope", nodeinfo.Scope?.ToString() }
                            }))
                        {
                            // Gets all the available items (node-like) for the current context and their declaring types:
                            var completeItems = NodeCompletion.CompleteNodes(globalCode.Project.Analysis.Tables, nodeinfo);

                            // Not suggested completion nodes:
                            bool wasDollarInserted;
                            var notSuggestedNodes = NodeCompletion.CollectExpectedNodes(nodeinfo, out wasDollarInserted);
                            // When a '$' was inserted, only the expected nodes are offered;
                            // otherwise they are added to the regular items.
                            if (notSuggestedNodes.Count > 0)
                                completeItems = wasDollarInserted ? notSuggestedNodes : completeItems.Concat(notSuggestedNodes);

                            // get applicable text
                            var nameSpan = nodeinfo.NameSpan;
                            var completedName = nameSpan.IsValid ? _buffer.CurrentSnapshot.GetText(Utils.ToVsSpan(nameSpan)) : string.Empty;
                            // An empty or whitespace-only name becomes an empty span at the
                            // trigger, so typed text starts a fresh filter.
                            if (string.IsNullOrWhiteSpace(completedName))
                            {
                                completedName = string.Empty;
                                nameSpan = new Renvilia.PHP.Text.Span(trigger.Value.Position, 0);
                            }

                            NodeItemList2 completions = new NodeItemList2();
                            completions.ResolveDisplayText(
                                completeItems,
                                nodeinfo,
                                options.AutoImportCompletionAction == NamespaceCompletionAction.HideInaccessible,
                                DuplicityHandling(options, nodeinfo), // options check
                                true // elide same named fake classes
                                );

                            // set completion context and applicable tracking span
                            ITrackingSpan applicableTo = CreateTrackingSpan(session.TextView, _buffer.CurrentSnapshot, nameSpan);
                            // If the name span does not map to exactly one view span, no set is
                            // added.
                            if (applicableTo != null)
                            {
                                PhpCompletionSet set = new PhpCompletionSet(
                                    session, _signatureBroker, completions, nodeinfo,
                                    applicableTo,
                                    OptionsService.GetOptions().IntelliSenseOptions
                                    );
                                completionSets.Add(set);

                                // attach selection status handler
                                set.SelectionStatusChanged += Set_SelectionStatusChanged;

                                // attach session observer if session does not have been dismissed
                                if (session.Properties != null && !session.IsDismissed)
                                {
                                    session.Dismissed += Session_Dismissed;

                                    // A tracker for a '$' variable name dismisses the list once
                                    // the span is deleted empty. The tracker is kept alive by the
                                    // event subscriptions it makes and by the session property it
                                    // stores.
                                    new PhpCompletionSessionTracker(_broker, session, set, trigger.GetValueOrDefault(), completedName.StartsWith("$") && nodeinfo.NodeKind == NodeKind.VariableUse);
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region PhpCompletionSessionTracker, RecentMembersCache

        /// <summary>
        /// Tracks the completion session and dismisses it when the completion is no longer applicable.
        /// </summary>
        sealed class PhpCompletionSessionTracker
        {
            readonly ICompletionBroker _broker;

            readonly ICompletionSession _session;
            readonly PhpCompletionSet _set;
            readonly int _startPosition;
            readonly bool _dismissWhenTrackingEmpty;

            ITextBuffer TextBuffer { get { return _set.ApplicableTo.TextBuffer; } }

            public SnapshotPoint TriggerPoint { get; }

            public PhpCompletionSessionTracker(ICompletionBroker/*!*/broker, ICompletionSession/*!*/session,
                PhpCompletionSet/*!*/set, SnapshotPoint triggerPoint, bool dismissOnEmptyTracking)
            {
                _broker = broker;
                _session = session;
                _set = set;
                // The start position is fixed when the tracker is created. A caret moving before
                // it dismisses the session.
                _startPosition = set.ApplicableTo.GetStartPoint(set.ApplicableTo.TextBuffer.CurrentSnapshot).Position;
                _dismissWhenTrackingEmpty = dismissOnEmptyTracking;

                TriggerPoint = triggerPoint;

                // attach context object for this tracker to the popup tracking it
                Microsoft.VisualStudio.Utilities.PropertyCollection props = session.Properties;
                if (props != null)
                {
                    // close another tracker
                    PhpCompletionSessionTracker.Close(session);
                    
                    // set tracker to session
                    props[typeof(PhpCompletionSessionTracker)] = this;
                }

                // handle events
                session.Dismissed += session_Dismissed;
                session.TextView.Caret.PositionChanged += caret_PositionChanged;
                TextBuffer.Changed += buffer_Changed;

                // force a recalculation
                Recalculate(false);
            }

            /// <summary>
            /// Gets instance of <see cref="PhpCompletionSessionTracker"/> associated with the given session.
            /// </summary>
            /// <param name="session">Current session.</param>
            /// <param name="tracker">Resulting tracker. May be <B>null</B>.</param>
            /// <returns>Wheter the <paramref name="tracker"/> is set and can be used within returned code flow.</returns>
            public static bool GetInstance(ICompletionSession session, out PhpCompletionSessionTracker tracker)
            {
                tracker = null;
                // A property stored with a null value also counts as absent.
                return session != null && session.Properties != null && session.Properties.TryGetProperty<PhpCompletionSessionTracker>(typeof(PhpCompletionSessionTracker), out tracker) && tracker != null;
            }

            public static void Close(ICompletionSession session)
            {
                PhpCompletionSessionTracker tracker;
                if (PhpCompletionSessionTracker.GetInstance(session, out tracker) &&
                    tracker != null)
                {
                    tracker.Close();
                }
            }

            void Recalculate(bool filter)
            {
                // A dismissed session closes the tracker without raising Dismissed events again.
                if (_session.IsDismissed)
                {
                    Close();
                    return;
                }

                // applicable to span (with null checking)
                ITextSnapshot /*!*/snapshot = TextBuffer.CurrentSnapshot;
                SnapshotSpan /*!*/span = _set.ApplicableTo.GetSpan(snapshot);

                // caret
                SnapshotPoint? caret = _session.TextView.Caret.Position.Point.GetPoint(snapshot, PositionAffinity.Predecessor);
                // When the caret is not in this buffer's snapshot, the session is left untouched.
                if (!caret.HasValue) return;

                // dismiss check
                if ((caret.Value.Position < _startPosition) ||
                    ((!span.Contains(caret.Value.Position)) && (span.End.Position != caret.Value.Position)) ||
                    (_dismissWhenTrackingEmpty && span.Length == 0))
                {
                    _session.Dismiss();
                }
                else
                {
                    // re-filter
                    if (filter)
                        _session.Filter();
                }
            }

            void caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
            {
                Recalculate(false);
            }

            void buffer_Changed(object sender, TextContentChangedEventArgs e)
            {
                // Only text edits re-filter; caret moves just check the bounds.
                Recalculate(true);
            }

            /// <summary>
            /// Unhooks every subscription. Running it twice is harmless because the property
            /// removal and the unsubscribes do nothing the second time.
            /// </summary>
            public void Close()
            {
                _session.Properties?.RemoveProperty(typeof(PhpCompletionSessionTracker)); // has sense when the session can be reused after being dismissed
                _session.Dismissed -= session_Dismissed;

                _session.TextView.Caret.PositionChanged -= caret_PositionChanged;
                TextBuffer.Changed -= buffer_Changed;
            }

            private void session_Dismissed(object sender, EventArgs e)
            {
                Close();
            }
        }

        /// <summary>
        /// A process-wide list of recent names per usage context, oldest first, with up to 128
        /// entries per context.
        /// </summary>
        internal static class RecentMembersCache
        {
            const int MaxValuesCount = 128;

            static readonly System.Collections.Concurrent.ConcurrentDictionary<NodeUsage, List<string>> s_dict = new System.Collections.Concurrent.ConcurrentDictionary<NodeUsage, List<string>>();

            public static void RememberRecentMember(NodeUsage usage, string committedText)
            {
                // GetOrAdd keeps the dictionary itself thread-safe, but the List inside is not
                // synchronised.
                var words = s_dict.GetOrAdd(usage, _ => new List<string>());

                // A duplicate is removed first, so a repeated name moves to the end and the count
                // does not grow.
                words.Remove(committedText);
                // At capacity the oldest name, at index 0, is dropped before the new one is added.
                if (words.Count >= MaxValuesCount)
                    words.RemoveAt(0);
                words.Add(committedText);
            }

            public static List<string> GetRecentMembers(NodeUsage usage)
            {
                List<string> words;
                if (!s_dict.TryGetValue(usage, out words))
                {
                    // An unknown usage yields a new empty list that is not stored, so adding to it
                    // has no effect on the cache.
                    return new List<string>();
                }

                // The cached list itself is returned, not a copy, so callers see later changes to
                // it.
                return words;
            }
        }

        #endregion

        #region IDisposable Members

        void IDisposable.Dispose()
        {

        }

        #endregion

    }
}
