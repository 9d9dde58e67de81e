using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.TextManager.Interop;
using static Renvilia.VisualStudio.Shell.Services;
using Drawing = System.Drawing;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Navigation.CodeDefView;
using PHP.VisualStudio.Language.Editor.Commands;
using PHP.VisualStudio.Language.Editor.Structure;
using PHP.VisualStudio.Language.Editor.Outlining;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Ast.Analysis;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Expression = Renvilia.PHP.Syntax.Ast.Expression;

namespace PHP.VisualStudio.Language.Editor.TextView
{
    #region ExpressionSpanLookup

    /// <summary>
    /// Visits given position and gets the expression at the position.
    /// </summary>
    sealed class ExpressionSpanLookup : TreeVisitor
    {
		/// <summary>
		/// Gets the resulting expression.
		/// </summary>
		public ILangElement Expression { get; private set; }

		/// <summary>
		/// The position in non-visual tree (PHP language file).
		/// </summary>
		readonly int pos;

		/// <summary>
		/// Whether the searched element can be also a function call (used when displaying signature).
		/// </summary>
		bool AllowFunctionCall { get; set;}

		#region Construction

		private ExpressionSpanLookup(int pos)
		{
            this.pos = pos;
		}

		/// <summary>
		/// Finds an expression at given source text position (for data tooltip etc.).
		/// </summary>
		/// <param name="pt">Mapped snapshot position.</param>
		/// <returns>The expression containing the <see cref="pt"/> position.</returns>
		public static Expression FindExpression(SnapshotPoint pt)
		{
            if (pt.Snapshot == null || !ClassifyUtils.IsPhpBuffer(pt.Snapshot))
                return null; // Not a PHP buffer - mapping may return outside C#, we can't analyze it safely

			var globalCode = AstProvider.GetProvider(pt.Snapshot.TextBuffer).Ast;
            if (globalCode == null)
				return null;

            // check up-to-date AST
            var astVersion = globalCode.GetTextVersion();
            if (astVersion == null || astVersion.TextBuffer != pt.Snapshot.TextBuffer)
                return null; // Not a PHP buffer - mapping may return outside C#, we can't analyze it safely

            // convert pt to the AST snaspshot version
            var pos = Utils.TrackPosition(pt.Position, pt.Snapshot.Version, astVersion);

			// AllowFunctionCall lets a direct function call match when the position is on its
			// name, so the data tip can evaluate a call; FindExpressionSpan leaves it off.
			var expressionSpanLookup = new ExpressionSpanLookup(pos){ AllowFunctionCall = true };
			expressionSpanLookup.VisitGlobalCode(globalCode);
			return expressionSpanLookup.Expression as Expression;
		}

		/// <summary>
		/// Finds the span of an expression containing given source text position at for operations with whitespaces ignoring
		/// (such as Go To Definition, Find All References).
		/// </summary>
		/// <param name="pt">The caret position in the current snapshot.</param>
		/// <returns>The expression span or <c>null</c>.</returns>
        public static SnapshotSpan? FindExpressionSpan(SnapshotPoint pt)
		{
			if (pt.Snapshot == null || !ClassifyUtils.IsPhpBuffer(pt.Snapshot))
                // Not a PHP buffer - mapping may return outside C#, we can't analyze it safely
                return null;

			var astProvider = AstProvider.GetProvider(pt.Snapshot.TextBuffer);
            var globalCode = astProvider.Ast;
            if (globalCode == null)
                return null;

            // check the AST is up-to-date wrt text buffer
            var astVersion = globalCode.GetTextVersion();
            if (astVersion == null || astVersion.TextBuffer != pt.Snapshot.TextBuffer)
                return null;    // AST is not up-to-date with text buffer

            // convert pt to the AST snaspshot version
            var pos = Utils.TrackPosition(pt.Position, pt.Snapshot.Version, astVersion);

			// Without AllowFunctionCall a function call is never taken, so the visitor descends
			// into its arguments instead.
			var expressionSpanLookup = new ExpressionSpanLookup(pos);
            expressionSpanLookup.VisitGlobalCode(globalCode);

            if (expressionSpanLookup.Expression != null)
            {
                var span = GetExpressionSpan(expressionSpanLookup.Expression, pos);
                if (span.HasValue && span.Value.IsValid)
                {
                    // convert span back to the pt.Snapshot's text snapshot version
                    var snapshot = astProvider.TextBuffer.CurrentSnapshot;
                    // The span comes from the AST's version and is tracked forward to the current
                    // snapshot; if the expression was edited away it becomes empty and null is
                    // returned.
                    var spantoconvert = Utils.TrackSpan(span.Value, astVersion, snapshot.Version);
                    if (spantoconvert.IsValid && !spantoconvert.IsEmpty)
                        return new SnapshotSpan(snapshot, Utils.ToVsSpan(spantoconvert));
                }
            }

            return null;
		}

		private static Renvilia.PHP.Text.Span GetExpressionSpan(Expression expr)
		{
			var span = expr.Span;

			if (expr is VarLikeConstructUse vlcUse)
			{
                var itemUse = expr as ItemUse;
                // For a member access or an array item such as $a->b[0], the owning expression is
                // taken from the use itself or from the indexed array, so the span grows to cover
                // the whole chain.
                var parent = vlcUse.IsMemberOf ?? (itemUse?.Array as VarLikeConstructUse)?.IsMemberOf;
				if (vlcUse != null && parent != null)
				{
					var parentspan = GetExpressionSpan(parent);
					// The span is the union of both spans; recursion continues up the chain until
					// no owner remains.
					span = Renvilia.PHP.Text.Span.FromBounds(Math.Min(span.Start, parentspan.Start), Math.Max(span.End, parentspan.End));
				}
			}

			return span;
		}

        private static Renvilia.PHP.Text.Span? GetExpressionSpan(ILangElement element, int pos)
		{
			// Literals, new and eval expressions yield no span, which avoids the deep recursion
			// seen with these kinds.
			if (element is Literal || element is NewEx || element is EvalEx)
				return null; // omit the following check for some types of expression for which searching in the tree would causes a stack overflow

			if (element is Expression expr)
                return GetExpressionSpan(expr);

            // handle some params explicitly since FormalParam is not an expression
            if (element is FormalParam param)
            {
                if (param.Name.Span.Contains(pos)) return param.Name.Span;
                if (param.InitValue != null && param.InitValue.Span.Contains(pos)) return param.InitValue.Span;
                if (param.TypeHint != null && param.TypeHint.Span.Contains(pos)) return param.TypeHint.Span;
            }

			return null;
		}

		private bool IsAllowedExpression(ILangElement element)
		{
			if (element is Expression)
			{
                // is it a direct function call or some reference to a type?
                if ((AllowFunctionCall && element is DirectFcnCall fcall && fcall.NameSpan.Contains(pos)) ||
                    element is DirectStFldUse || element is DirectVarUse || element is ItemUse || element is GlobalConstUse || element is ClassConstUse || element is PseudoConstUse || element is ArrayEx || element is Literal)
                {
                    VarLikeConstructUse vlcuse;
                    Expression memberof = (vlcuse = element as VarLikeConstructUse) != null ? vlcuse.IsMemberOf : null;

                    // An item use takes its owner from the indexed array when it has none of its
                    // own, so $o->arr[1] is checked through $o.
                    if (element is ItemUse item && (item.Array as VarLikeConstructUse) is var itemvlcuse && itemvlcuse != null && memberof == null)
                        memberof = itemvlcuse.IsMemberOf;

                    // A match also needs every owner up the chain to be an allowed kind; otherwise
                    // the whole element is rejected.
                    return memberof == null || IsAllowedExpression(memberof);
                }
            }

            return false;
		}

		#endregion

		public override void VisitElement(ILangElement element)
		{
			if (element == null)
				return;

            // Item uses are always handled by VisitItemUse, which chooses between index, array and
            // the item itself.
            if (element is ItemUse itemuse)
            {
                VisitItemUse(itemuse);
                return;
            }

            if (element.Span.Contains(pos) && IsAllowedExpression(element))
            {
                this.Expression = element;

                // An array literal is kept as a fallback but still descended into, so a nested
                // element at the position replaces it.
                if (!(element is ArrayEx))
                    return;
            }

			base.VisitElement(element);
		}

		public override void VisitFormalParam(FormalParam x)
		{
			if (x.Name.Span.Contains(pos))
			{
				this.Expression = x;
				return;
			}
			else if (x.TypeHint != null && x.TypeHint.Span.Contains(pos))
			{
				this.Expression = x.TypeHint;
				return;
			}

			base.VisitFormalParam(x);
		}

		public override void VisitItemUse(ItemUse x)
		{
			if (x.Span.Contains(pos))
			{
				var index = x.Index;
				if (index != null && index.Span.Contains(pos))
					VisitElement(index);
				else if (x.Array.Span.Contains(pos) || pos < x.Array.Span.Start)
					VisitElement(x.Array);
				else
					this.Expression = x;
			}
		}

		public override void VisitFieldDecl(FieldDecl x)
		{
            // we are not training field initializators
		}

		public override void VisitForeachStmt(ForeachStmt x)
		{
            // The base visit is skipped when the position is outside the loop, which prunes the
            // tree walk.
            if (!x.Span.Contains(pos))
                return;

			// declaration of iterating variables
			base.VisitForeachStmt(x);

            // The key and value targets are visited after the body, so a match on the loop
            // variables takes precedence over earlier matches.
            if (x.KeyVariable != null)
			    VisitElement(x.KeyVariable.Target);
			VisitElement(x.ValueVariable.Target);
		}

		public override void VisitStaticVarDecl(StaticVarDecl x)
		{
			if (x.NameSpan.Contains(pos))
				this.Expression = DirectVarUse.Create(x.NameSpan, x.Variable);
		}

        public override void VisitTypeDecl(TypeDecl x)
        {
            // Type, function and method bodies are only entered when they contain the position,
            // which keeps the walk limited to the enclosing declaration.
            if (x.Span.Contains(pos))
                base.VisitTypeDecl(x);
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (x.Span.Contains(pos))
                base.VisitFunctionDecl(x);
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (x.Span.Contains(pos))
                base.VisitMethodDecl(x);
        }
	}

	#endregion
}
