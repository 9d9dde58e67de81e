using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Features;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Refactoring.RegexToolWindow;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Analysis.Errors;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Provides Code suggestions lightbulb when caret is inside of PHP function or method.
    /// </summary>
    class PhpCodeSuggestions : PhpBaseCodeSuggestionSource
    {
        #region CodeSuggestionVisitor

        /// <summary>
        /// Helper visitor class for collecting code actions.
        /// </summary>
        class CodeSuggestionVisitor : TreeVisitor
        {
            #region Fields & Properties

            /// <summary>
            /// Stored so the constructor and accessor actions can edit through this view when the
            /// user invokes them.
            /// </summary>
            readonly ITextView View;
            readonly ITextBuffer Buffer;

            /// <summary>
            /// Characters position which triggered this analysis.
            /// </summary>
            readonly Renvilia.PHP.Text.Span ApplicableTo;

            /// <summary>
            /// Number of use statements whose span intersects ApplicableTo; any value above zero
            /// turns on the use-sorting actions in CollectActions.
            /// </summary>
            int HasUses = 0;

            /// <summary>
            /// Actions in the order they were added, which is also the order handed back in the
            /// result array.
            /// </summary>
            ValueList<IPhpSuggestedAction> _actions = new();

            #endregion

            #region Construction

            /// <summary>
            /// Converts the editor span into the parser's span type once, so every IsIn check
            /// compares spans of the same kind.
            /// </summary>
            private CodeSuggestionVisitor(ITextView view, ITextBuffer buffer, Microsoft.VisualStudio.Text.Span applicableTo)
            {
                this.View = view;
                this.Buffer = buffer;
                this.ApplicableTo = Utils.ToSpan(applicableTo);
            }

            #endregion

            /// <summary>
            /// Gets list of avaliable code actions depending on current position.
            /// </summary>
            public static GetActionsResult CollectActions(ITextView view, ITextBuffer buffer, GlobalCode/*!*/ast, Microsoft.VisualStudio.Text.Span applicableTo, Microsoft.VisualStudio.Text.Span selection)
            {
                // Token buffer for the current text, scanned below from the token at the span
                // start to find regex literals.
                var tokens = TokensProvider.GetTokens(buffer);
                
                // Depth-first traversal of tree
                var visitor = new CodeSuggestionVisitor(view, buffer, applicableTo);
                // Runs the visitor overrides first, so tree-based suggestions come before every
                // global action added below.
                visitor.VisitGlobalCode(ast);

                // Refactoring, global
                if (visitor.HasUses > 0)
                {
                    // Always offered when a use statement touches the applicable span, even if
                    // nothing needs reordering; the flags value must
                    // match the one given to the remove-unused check below.
                    visitor.AddAction(PhpSuggestionAction.FromCodeAction(view, Resources.Resources.Action_SortUses, RefactoringFactory.GetSortUsesCodeAction(SortUsesFlags.Default), buffer, applicableTo.Start, false));

                    // Refactoring, global - remove unused
                    if (RefactoringFactory.TryGetRemoveUnusedUsesCodeAction(ast, SortUsesFlags.Default, out var removeUsesCommand, out var _))
                    {
                        // Added only when the factory reports something removable; the second out
                        // value is discarded.
                        visitor.AddAction(PhpSuggestionAction.FromCodeAction(view, Resources.Resources.Action_RemoveSortUses, removeUsesCommand, buffer, applicableTo.Start, false));
                    }
                }

                // = INSPECT =
                for (int t = tokens.FindTokenAt(applicableTo.Start); tokens[t].Span.Start < applicableTo.End && tokens[t].Token != default; t++)
                {
                    // INSPECT: RegEx Designer
                    if (RegexClassifier.IsRegExToken(tokens, t, out int contentStart, out int contentEnd))
                    {
                        // The span runs from the first to the last content token, and
                        // EdgeInclusive lets it grow when text is typed at its ends, so the
                        // designer stays bound to the live regex text after edits.
                        var regexText = buffer.CurrentSnapshot.CreateTrackingSpan(
                            Microsoft.VisualStudio.Text.Span.FromBounds(tokens[contentStart].Span.Start, tokens[contentEnd].Span.End),// there might be modifiers
                            SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.Backward);

                        // The lambda runs only when the user picks the action: it shows the regex
                        // tool window and binds it to the tracked span.
                        visitor.AddAction(new PhpSuggestionAction(Resources.Resources.Action_RegexDesigner, () =>
                        {
                            ShellUtils.ShowToolWindow<RegexToolWindow>(out var regex);
                            regex.Bind(regexText);
                        })
                        {
                            // check the feature availability
                            Feature = KnownPhpFeatures.RegExEditor
                        });
                    }
                }

                // Refactoring
                foreach (var refactoring in RefactoringFactory.GetCodeActions(AstHelpers.GetProject(ast), ast, Utils.ToSpan(applicableTo)))
                {
                    // Factory refactorings are computed for the applicable line span, not the
                    // selection; any null result is dropped by AddAction.
                    visitor.AddAction(PhpSuggestionAction.FromCodeAction(view, null, refactoring/*!*/, buffer, applicableTo.Start, true));
                }

                // Refactoring: Extract selection
                if (RefactoringFactory.TryGetExtractCodeAction(ast, Utils.ToSpan(selection), out var extractCommand))
                {
                    // Unlike the refactorings above, extraction is computed from the selection
                    // span rather than the applicable line span.
                    visitor.AddAction(PhpSuggestionAction.FromCodeAction(view, null, extractCommand, buffer, applicableTo.Start, true));
                }

                // Returns the collected actions together with the span they were computed for.
                return new GetActionsResult()
                {
                    Actions = visitor._actions.ToArray(),
                    ApplicableSpan = applicableTo,
                };
            }

            #region Helpers

            /// <summary>
            /// Adds action to actions, while <c>null</c> won't be added.
            /// </summary>
            void AddAction(IPhpSuggestedAction action)
            {
                // Filtering here keeps the result array free of null entries, so a factory result
                // can be passed straight in.
                if (action != null)
                {
                    _actions.Add(action);
                }
            }

            /// <summary>
            /// Gets value indicating given node contains or intersects applicable span.
            /// </summary>
            bool IsIn(Renvilia.PHP.Text.Span span) => span.IntersectsWith(ApplicableTo);

            /// <summary>
            /// Determines whether the type has method with given name.
            /// </summary>
            static bool HasMethod(TypeDecl t, string name) => t != null && t.Members.Any(m => m is MethodDecl mm && mm.Name.Name.Equals(name));

            #endregion

            #region TreeVisitor

            /// <summary>
            /// Counts only use statements touching the span, then continues the walk into the
            /// statement's children.
            /// </summary>
            public override void VisitUseStatement(UseStatement x)
            {
                if (IsIn(x.Span))
                {
                    HasUses++;
                }

                base.VisitUseStatement(x);
            }

            /// <summary>
            /// A type that does not intersect the span is skipped entirely, members included; its
            /// fields are reached only through base.VisitTypeDecl.
            /// </summary>
            public override void VisitTypeDecl(TypeDecl x)
            {
                if (IsIn(x.Span))
                {
                    // INSPECT: add ctor action
                    if (IsIn(x.HeadingSpan) && !x.MemberAttributes.IsInterface() && !HasMethod(x, Name.SpecialMethodNames.Construct.Value))
                    {
                        // Offered only when the caret line crosses the type heading, the type is
                        // not an interface and no method has the special constructor name; DoEdit
                        // runs on invocation with its property flag off.
                        AddAction(new PhpSuggestionAction(Resources.Resources.Action_GenCtor, () => AddCtorCommand.DoEdit(View, x, false)));
                        if (x.Members.OfType<FieldDeclList>().Any())
                        {
                            // The variant with the flag set is added only when the type declares
                            // at least one field list.
                            AddAction(new PhpSuggestionAction(Resources.Resources.Action_GenCtorWithProps, () => AddCtorCommand.DoEdit(View, x, true)));
                        }
                    }

                    base.VisitTypeDecl(x);
                }
            }

            /// <summary>
            /// Expression statements outside the span are not descended into, so nothing inside
            /// them is inspected.
            /// </summary>
            public override void VisitExpressionStmt(ExpressionStmt x)
            {
                if (IsIn(x.Span))
                {

                    base.VisitExpressionStmt(x);
                }
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                if (IsIn(x.Span))
                {

                }
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                if (IsIn(x.Span))
                {

                }
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
            }

            /// <summary>
            /// Same span filter as for types; a matching list passes each of its fields on to
            /// VisitFieldDecl.
            /// </summary>
            public override void VisitFieldDeclList(FieldDeclList x)
            {
                if (IsIn(x.Span))
                {
                    base.VisitFieldDeclList(x);
                }
            }

            /// <summary>
            /// Offers accessor generation for a field on the caret line. HasMethod compares names
            /// with string.Equals, so a method whose name differs only in letter case counts as
            /// missing.
            /// </summary>
            public override void VisitFieldDecl(FieldDecl x)
            {
                if (IsIn(x.Span))
                {
                    var t = x.ContainingType;

                    // Both accessor names are derived from the field name, and each is checked
                    // against the containing type's methods.
                    var getter = AddGetterSetterCommand.BuildName("get", x.Name.Value);
                    var setter = AddGetterSetterCommand.BuildName("set", x.Name.Value);

                    // Becomes true once either accessor already exists, which suppresses the
                    // combined action below.
                    bool hasany = false;

                    // the type already has getter/setter?
                    if (HasMethod(t, getter))
                    {
                        hasany = true;
                    }
                    else
                    {
                        // SUGGEST: add getter()
                        AddAction(new PhpSuggestionAction(getter + "()", () => AddGetterSetterCommand.DoEdit(View, x, true, false)));
                    }

                    if (HasMethod(t, setter))
                    {
                        hasany = true;
                    }
                    else
                    {
                        // SUGGEST: add setter($x)
                        AddAction(new PhpSuggestionAction(setter + "($" + x.Name.Value + ")", () => AddGetterSetterCommand.DoEdit(View, x, false, true)));
                    }

                    // Example: with neither accessor present, three actions appear (getter,
                    // setter, both); if only the getter exists, just the setter action appears.
                    // The Lazy re-checks both names when it is first evaluated, and
                    // LazyThreadSafetyMode.None means no locking around that check.
                    if (!hasany)
                    {
                        // SUGGEST: add getter() and setter($x)
                        AddAction(new PhpSuggestionAction(
                            string.Concat(getter, "() and ", setter, "($value)"),
                            () => AddGetterSetterCommand.DoEdit(View, x, true, true),
                            new Lazy<bool>(() => !HasMethod(t, getter) && !HasMethod(t, setter), LazyThreadSafetyMode.None)));
                    }
                }
            }

            #endregion
        }

        #endregion

        protected override string Title => null;

        /// <summary>
        /// Ephemeral and in the refactoring category, unlike the error-fix source, which is not
        /// ephemeral.
        /// </summary>
        protected override bool IsEphemeral { get { return true; } }

        protected override string Category { get { return "Refactoring"; } }

        public PhpCodeSuggestions(ITextView view, ITextBuffer buffer) : base(view, buffer) { }

        protected override Task<GetActionsResult> GetActionsAsync(GlobalCode ast, SnapshotSpan position)
        {
            // Completes synchronously: the whole collection runs on the calling thread and the
            // result is wrapped in a finished task.
            return Task.FromResult(CodeSuggestionVisitor.CollectActions(_view, _buffer, ast, position.Span, _selectionSpan.Span));
        }

        /// <summary>
        /// The applicable span is the whole source line containing the position, so every node on
        /// that line counts as under the caret.
        /// </summary>
        protected override Renvilia.PHP.Text.Span GetApplicableSpan(TokensBuffer tokens, int position) => Utils.GetLineOnPositionSpan(tokens.Source, position);
    }

    /// <summary>
    /// Provides code suggestions for <see cref="ISuggestedActionsSourceProvider"/>.
    /// </summary>
    public static class PhpCodeSuggestionsProvider
    {
        public static ISuggestedActionsSource CreateTagger(ITextView view, ITextBuffer buffer)
        {
            if (Utils.IsAutogeneratedFile(Utils.GetFilePath(view)))
                return null;

            return view.Properties.GetOrCreateSingletonProperty(() => new PhpCodeSuggestions(view, buffer));
        }
    }
}
