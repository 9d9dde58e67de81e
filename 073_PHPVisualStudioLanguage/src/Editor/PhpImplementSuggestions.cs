/*
 * Offers refactoring suggestions for a PHP class declaration, based on where the caret sits in its
 * heading. GetApplicableSpan first narrows the position to a whitespace token. GetActionsAsync
 * then walks the AST with SmartTagActionVisitor, which descends only into nodes whose span
 * contains the position. When the caret is on the base class, the visitor offers overriding or
 * implementing abstract members. When it is on an entry of the implements list, it offers
 * implementing that interface. The visitor's collected actions and span become the result, or a
 * default result when nothing matched.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Refactoring;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Nodes.Tables;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Implementation of suggestions for "abstract/interface implementations".
    /// </summary>
    internal class PhpImplementSuggestions : PhpBaseCodeSuggestionSource
    {
        public PhpImplementSuggestions(ITextView view, ITextBuffer buffer)
            : base(view, buffer)
        {

        }

        #region SmartTagActionVisitor

        /// <summary>
        /// Walks the AST to determine what actions whould be returned.
        /// </summary>
        private sealed class SmartTagActionVisitor : TreeVisitor
        {
            #region Fields

            /// <summary>
            /// Position in the source code.
            /// </summary>
            private readonly int _position;

            /// <summary>
            /// Whole AST. Cannot be <c>null</c>.
            /// </summary>
            private readonly GlobalCode _ast;

            /// <summary>
            /// Current text view. Cannot be <c>null</c>.
            /// </summary>
            private readonly ITextView _view;

            /// <summary>
            /// Current project. Cannot be <c>null</c>.
            /// </summary>
            private readonly IProjectContainer _project;

            #endregion
            #region Output

            /// <summary>
            /// Gets actions available for specific position in a file.
            /// </summary>
            public SuggestionSource.IPhpSuggestedAction[] Actions { get { return _actionSetList.ToArray(); } }

            /// <summary>
            /// Accumulates actions from every AddActionsSet call; SmartTagFound needs it non-empty.
            /// </summary>
            private ValueList<SuggestionSource.IPhpSuggestedAction> _actionSetList;

            /// <summary>
            /// Gets (source) range of text corresponding to gathered actions.
            /// </summary>
            public Microsoft.VisualStudio.Text.Span ActionSpan { get { return Utils.ToVsSpan(_span); } }

            /// <summary>
            /// Starts as the default span and is overwritten by each non-empty AddActionsSet call,
            /// so the span of the last added set is reported.
            /// </summary>
            private Renvilia.PHP.Text.Span _span;

            /// <summary>
            /// Gets value indicating the smart tag should be returned.
            /// </summary>
            public bool SmartTagFound { get { return _span.IsValid && _actionSetList.Count != 0; } }

            #endregion

            /// <summary>
            /// Adds actions to the result.
            /// </summary>
            /// <param name="span">Context span for which actions are added.</param>
            /// <param name="actions">Actions to be added.</param>
            void AddActionsSet(Renvilia.PHP.Text.Span span, params SuggestionSource.IPhpSuggestedAction[] actions)
            {
                // An empty or null set leaves both the list and the span untouched, so it cannot
                // make SmartTagFound true.
                if (actions == null || actions.Length == 0)
                {
                    return;
                }

                _actionSetList.AddRange(actions);
                _span = span;
            }


            /// <summary>
            /// Creates a <see cref="SmartTagActionVisitor"/>.
            /// </summary>
            /// <param name="view">Current view.</param>
            /// <param name="position">Position in text.</param>
            /// <param name="ast">Text AST as determined for provided text snapshot.</param>
            public SmartTagActionVisitor(ITextView view, int position, GlobalCode ast)
            {
                ExceptionUtils.ThrowIfNull(view);
                ExceptionUtils.ThrowIfNull(ast);
                if (_position < 0) throw new ArgumentOutOfRangeException("position");

                _view = view;
                _position = position;
                _ast = ast;
                _project = ast.GetProject();
            }

            /// <summary>
            /// Skipping blocks that do not contain the position prunes the walk to the chain of
            /// nodes enclosing the caret.
            /// </summary>
            public override void VisitBlockStmt(BlockStmt x)
            {
                if (x.Span.Contains(_position))
                {
                    base.VisitBlockStmt(x);
                }
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                if (x.Span.Contains(_position))
                {
                    base.VisitFunctionDecl(x);
                }
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                if (x.Span.Contains(_position))
                {
                    base.VisitMethodDecl(x);
                }
            }

            /// <summary>
            /// Each early return below stops the walk for this type, so at most one action set
            /// comes from a given declaration.
            /// </summary>
            public override void VisitTypeDecl(TypeDecl x)
            {
                if (!x.Span.Contains(_position))
                {
                    // no action to return
                    return;
                }

                // Bit test on the member attributes; interfaces get no actions but still return
                // early from the base and heading checks.
                bool isInterface = (x.MemberAttributes & PhpMemberAttributes.Interface) != 0;

                // do not show actions when on class name (renaming)
                if (x.Name.Span.Contains(_position))
                {
                    // no action to return
                    return;
                }

                // Inherit or Implement all abstract members
                var baseclass = x.BaseClass;
                if (baseclass != null && baseclass.Span.Contains(_position))
                {
                    if (!isInterface)
                    {
                        // The first action passes the base class name and implements abstract
                        // members; the second passes null with Recursive. The second also carries
                        // a lazy flag that looks the base class up in project tables only when
                        // first read.
                        AddActionsSet(baseclass.Span,
                            new SuggestionSource.PhpSuggestionAction(Resources.Resources.OverrideMembers, () => { ImplementClassCommand.ImplementClass(_view, x, x.BaseClass.ClassName, ImplementClassMode.ImplementInterface | ImplementClassMode.ImplementAbstractMembers | ImplementClassMode.DoReformat); }),
                            new SuggestionSource.PhpSuggestionAction(Resources.Resources.ImplementAbstractMembers, () => { ImplementClassCommand.ImplementClass(_view, x, null, ImplementClassMode.ImplementAbstractMembers | ImplementClassMode.DoReformat | ImplementClassMode.Recursive); }, new Lazy<bool>(() => { return IsClassAbstract(_project, x.BaseClass.ClassName); }, System.Threading.LazyThreadSafetyMode.None)));
                    }
                    // Returning here keeps the heading check below from also matching the base
                    // class span.
                    return;
                }

                // Implement specific interface or all abstract members
                if (x.HeadingSpan.Contains(_position))
                {
                    if (!isInterface)
                    {
                        // Only the implements entry whose span contains the caret yields an
                        // action; its label appends the quoted interface name.
                        foreach (var iface in x.ImplementsList)
                        {
                            if (iface.Span.Contains(_position))
                            {
                                AddActionsSet(iface.Span,
                                    new SuggestionSource.PhpSuggestionAction(Resources.Resources.ImplementInterface + " '" + iface.ClassName.ToString() + "'", () => { ImplementClassCommand.ImplementClass(_view, x, iface.ClassName, ImplementClassMode.ImplementInterface | ImplementClassMode.DoReformat | ImplementClassMode.Recursive); }));

                                return;
                            }
                        }
                    }
                    // On the heading but not on a base class or an interface entry, nothing is
                    // offered and members are not visited.
                    return;
                }


                // The position lies in the body, so member declarations are visited for further
                // matches.
                base.VisitTypeDecl(x);
            }
        }

        #endregion

        /// <summary>
        /// Returns the whitespace token at the caret, or the whitespace just before it. For
        /// example, with a whitespace token at [8,10) and a name token at [10,15), position 10
        /// starts a non-whitespace token at index above zero, so the previous token is taken and
        /// [8,10) is returned. Position 12 stays on the name token and yields Invalid.
        /// </summary>
        protected override Renvilia.PHP.Text.Span GetApplicableSpan(TokensBuffer tokens, int position)
        {
            int idx = tokens.FindTokenAt(position);
            if (idx >= 0)
            {
                var token = tokens[idx];
                // The idx > 0 guard keeps the first token from stepping back to index -1.
                if (token.Span.Start == position && token.Category != TokenCategory.Whitespace && idx > 0)
                {
                    token = tokens[idx - 1];
                }

                if (token.Category == TokenCategory.Whitespace)
                {
                    return token.Span;
                }
            }

            return Renvilia.PHP.Text.Span.Invalid;
        }

        protected override async System.Threading.Tasks.Task<GetActionsResult> GetActionsAsync(GlobalCode ast, SnapshotSpan position)
        {
            // Yielding lets the caller continue before the AST walk runs as a continuation.
            await System.Threading.Tasks.Task.Yield();

			// A default SnapshotSpan has a null snapshot; together with the disposed check this
			// skips the walk.
			if (position.Snapshot != null && !_disposed)
			{
                // Only the start of the requested span is used as the caret position.
                var visitor = new SmartTagActionVisitor(_view, position.Start.Position, ast);
                visitor.VisitGlobalCode(ast);

                if (visitor.SmartTagFound)
                {
                    return new GetActionsResult()
                    {
                        Actions = visitor.Actions,
                        ApplicableSpan = visitor.ActionSpan,
                    };
                }
			}

			// The default result has null actions and an empty span, meaning no suggestions.
			return default(GetActionsResult);   // no suggestions
		}

        #region Helper methods

        /// <summary>
        /// Yields false when the project, its analysis or the class entry is missing, so an
        /// unresolved base class counts as not abstract.
        /// </summary>
        static bool IsClassAbstract(IProjectContainer project, Renvilia.PHP.Syntax.QualifiedName qname)
        {
            if (project != null && project.Analysis != null)
            {
                var type = project.Analysis.Tables.GetClass(qname);
                return type != null && type.IsAbstract;
            }

            return false;
        }

        #endregion

        #region Unused PhpBaseCodeSuggestionSource implementation

        protected override bool IsEphemeral => false;

        protected override string Title => null;

        protected override string Category => "Refactoring";

        #endregion
    }
}
