/*
 * Collects the source spans of PHP keywords that belong together with the keyword in _node, for
 * example a loop's own keywords for a break, or the whole if/elseif/else chain. FindReferences
 * builds one visitor and walks either every file, when the node has no Scope, or only the node's
 * Scope element. Each override reads _node.ElementName, compares the visited element with
 * _node.Scope, and adds spans that start at the element's start and are as long as the keyword
 * text. Each override also decides whether to descend, so keywords owned by nested loops or
 * functions are not collected.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Visitors
{
	internal sealed class FindKeywordVisitor : FindReferenceVisitor
	{
		#region Fields and Properties

		/// <summary>
		/// The selected keyword node: ElementName chooses which overrides add references, and Scope
		/// limits which statements match.
		/// </summary>
		private readonly INodeInfo _node;

		private bool IsBreakContinue
		{
			get
			{
				return _node.ElementName == "break" || _node.ElementName == "continue";
			}
		}

		private bool IsYield
		{
			get
			{
				return _node.ElementName == "yield";
			}
		}

		private bool IsTryCatchFinally
		{
			get
			{
				return _node.ElementName == "try" ||
					_node.ElementName == "catch" ||
					_node.ElementName == "finally";
			}
		}

		private bool IsIfKeyword
		{
			get
			{
				return _node.ElementName == "if" ||
					_node.ElementName == "elseif" ||
					_node.ElementName == "else" ||
					_node.ElementName == "endif";
			}
		}

		#endregion
		#region Constructors

		public FindKeywordVisitor(INodeInfo node, ITypeProvider types)
			: base(types)
		{
			// Every property and override reads _node, so a null node is rejected here.
			Contract.ThrowIfNull(node);
			_node = node;
		}

		#endregion
		#region Methods

		public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
		{
			var visitor = new FindKeywordVisitor(node, types);

			//if the keyword is not bound to a scope, search all files

			if (node.Scope == null)
			{
				files.ForEach(x => visitor.VisitFileInfo(x));
			}
			else
			{
				// Only the scope element is walked, so the node's file is assigned by hand before
				// visiting.
				visitor.File = node.File;
				visitor.VisitElement(node.Scope);
			}

			return visitor.AsList();
		}

		#endregion
		#region Visitors

		#region for, foreach, while

		public override void VisitForeachStmt(ForeachStmt x)
		{
			// For break/continue, only the loop that is the scope adds its keywords; any other
			// loop returns without descending, so the break or continue statements it owns are not
			// collected.
			if (IsBreakContinue)
			{
				if (_node.Scope == x)
				{
					// The keyword starts the statement, so a start plus the keyword length
					// ("foreach" is 7 characters) covers it.
					AddReference(new Span(x.Span.Start, "foreach".Length), x, ContextVisitor.TypeNameMatch.Safe);

					Span span;
					// The alternative syntax "foreach (...): ... endforeach;" also adds the
					// closing endforeach token.
					if (RefactoringFacts.IsColonBlock(x.Body, Tokens.T_ENDFOREACH, out span))
					{
						AddReference(span, x, ContextVisitor.TypeNameMatch.Safe);
					}
				}
				else
				{
					return;
				}
			}

			base.VisitForeachStmt(x);
		}

		public override void VisitForStmt(ForStmt x)
		{
			if (IsBreakContinue)
			{
				if (_node.Scope == x)
				{
					AddReference(new Span(x.Span.Start, "for".Length), x, ContextVisitor.TypeNameMatch.Safe);

					Span span;
					if (RefactoringFacts.IsColonBlock(x.Body, Tokens.T_ENDFOR, out span))
					{
						AddReference(span, x, ContextVisitor.TypeNameMatch.Safe);
					}
				}
				else
				{
					return;
				}
			}

			base.VisitForStmt(x);
		}

		public override void VisitWhileStmt(WhileStmt x)
		{
			if (IsBreakContinue)
			{
				if (_node.Scope == x)
				{
					AddReference(x.WhileSpan, x, ContextVisitor.TypeNameMatch.Safe);

					// For a do-while, "while" comes from WhileSpan and "do" is taken as 2
					// characters from the statement start.
					if (x.LoopType == WhileStmt.Type.Do)
					{
						AddReference(new Span(x.Span.Start, "do".Length), x, ContextVisitor.TypeNameMatch.Safe);
					}

					Span span;
					if (RefactoringFacts.IsColonBlock(x.Body, Tokens.T_ENDWHILE, out span))
					{
						AddReference(span, x, ContextVisitor.TypeNameMatch.Safe);
					}
				}
				else
				{
					return;
				}
			}

			base.VisitWhileStmt(x);
		}

		#endregion
		#region switch, case, default

		public override void VisitSwitchStmt(SwitchStmt x)
		{
			// Only break is paired with switch; for continue, the switch is walked like any other
			// statement.
			if (_node.ElementName == "break")
			{
				if (_node.Scope == x)
				{
					AddReference(new Span(x.Span.Start, "switch".Length), x, ContextVisitor.TypeNameMatch.Safe);

					Span span;
					if (RefactoringFacts.IsColonBlock(x, out span))
					{
						AddReference(span, x, ContextVisitor.TypeNameMatch.Safe);
					}
				}
				else
				{
					return;
				}
			}

			base.VisitSwitchStmt(x);
		}

		public override void VisitSwitchItem(SwitchItem x)
		{
			// Only items whose containing switch is the scope add a reference.
			if (x.ContainingElement == _node.Scope)
			{
				if (_node.ElementName == "case" || _node.ElementName == "default")
				{
					// A CaseItem gives "case" (4 characters); any other item gives "default" (7).
					string kw = (x is CaseItem) ? "case" : "default";
					AddReference(new Span(x.Span.Start, kw.Length), x, ContextVisitor.TypeNameMatch.Safe);
				}
			}

			base.VisitSwitchItem(x);
		}

		#endregion
		#region try, catch, finally

		public override void VisitTryStmt(TryStmt x)
		{
			// try, catch and finally all share the TryStmt as scope, so any of them selects every
			// part.
			if (_node.Scope == x && IsTryCatchFinally)
			{
				AddReference(new Span(x.Span.Start, "try".Length), x, ContextVisitor.TypeNameMatch.Safe);
			}

			base.VisitTryStmt(x);
		}

		public override void VisitCatchItem(CatchItem x)
		{
			if (_node.Scope == x.ContainingElement && IsTryCatchFinally)
			{
				AddReference(new Span(x.Span.Start, "catch".Length), x, ContextVisitor.TypeNameMatch.Safe);
			}

			base.VisitCatchItem(x);
		}

		public override void VisitFinallyItem(FinallyItem x)
		{
			if (_node.Scope == x.ContainingElement && IsTryCatchFinally)
			{
				AddReference(new Span(x.Span.Start, "finally".Length), x, ContextVisitor.TypeNameMatch.Safe);
			}

			base.VisitFinallyItem(x);
		}

		#endregion
		#region if, elseif, else

		public override void VisitIfStmt(IfStmt x)
		{
			// When this if is the scope, base is not called, so statements inside its branches are
			// not walked.
			if (_node.Scope == x && IsIfKeyword)
			{
				VisitIfKeyword(x);
			}
			else
			{
				base.VisitIfStmt(x);
			}
		}

		private void VisitIfKeyword(IfStmt x)
		{
			var index = 0;
			foreach (var conditionalStmt in x.Conditions)
			{
				// The first branch is "if"; later branches are "elseif" if they have a condition,
				// otherwise "else". Example: if/elseif/else gives index 0, 1, 2 → "if", "elseif",
				// "else".
				var keyword = index == 0 ? "if" : conditionalStmt.Condition != null ? "elseif" : "else";
				var kwtext = keyword;
				var kwspan = conditionalStmt.Span;
				// Every reference is attached to the outer IfStmt, including ones found through
				// recursion.
				AddReference(new Span(kwspan.Start, kwtext.Length), x, ContextVisitor.TypeNameMatch.Safe);

				// An else branch whose Else is null and whose body is itself an IfStmt is
				// followed, so the nested if's keywords join the same chain.
				if (conditionalStmt.Else == null && conditionalStmt.Condition == null)
				{
					var nested = conditionalStmt.Statement as IfStmt;
					if (nested != null)
					{
						VisitIfKeyword(nested);
					}
				}

				Span span;
				// With colon syntax, the closing endif token is added as well.
				if (conditionalStmt.Else == null && RefactoringFacts.IsColonBlock(conditionalStmt.Statement, Tokens.T_ENDIF, out span))
				{
					AddReference(span, x, ContextVisitor.TypeNameMatch.Safe);
				}

				index += 1;
			}
		}

		#endregion
		#region function, method, lambda

		public override void VisitFunctionDecl(FunctionDecl x)
		{
			// When the node has a scope, functions other than the scope are skipped, so a return
			// in a nested function is not matched; with no scope, all are walked.
			if ((_node.Scope != null) && (_node.Scope != x))
			{
				return;
			}

			base.VisitFunctionDecl(x);
		}

		public override void VisitMethodDecl(MethodDecl x)
		{
			if ((_node.Scope != null) && (_node.Scope != x))
			{
				return;
			}

			base.VisitMethodDecl(x);
		}

		public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
		{
			if ((_node.Scope != null) && (_node.Scope != x))
			{
				return;
			}

			base.VisitLambdaFunctionExpr(x);
		}

		#endregion
		#region return, break, continue

		public override void VisitJumpStmt(JumpStmt x)
		{
			// return matches anywhere that is walked; limiting it to one function comes from the
			// function, method and lambda overrides.
			if (_node.ElementName == "return")
			{
				//we're looking for a return keyword

				if (x.Type == JumpStmt.Types.Return)
				{
					AddReference(new Span(x.Span.Start, "return".Length), x, ContextVisitor.TypeNameMatch.Safe);
				}
			}
			else if (IsBreakContinue)
			{
				//we're looking at either a break / continue

				var depth = x.Expression as LongIntLiteral;
				// A literal depth gives the level; a missing or non-literal expression counts as
				// 1. Only level 1 matches, so "break 2;" is skipped.
				var level = (depth != null) ? depth.Value : 1;

				if (level == 1)
				{
					if (x.Type == JumpStmt.Types.Break)
					{
						AddReference(new Span(x.Span.Start, "break".Length), x, ContextVisitor.TypeNameMatch.Safe);
					}
					else if (x.Type == JumpStmt.Types.Continue)
					{
						AddReference(new Span(x.Span.Start, "continue".Length), x, ContextVisitor.TypeNameMatch.Safe);
					}
				}
			}

			base.VisitJumpStmt(x);
		}

		#endregion
		#region yield

		public override void VisitYieldEx(YieldEx x)
		{
			// Both yield and yield from use "yield", 5 characters, from the expression start.
			if (IsYield)
			{
				AddReference(new Span(x.Span.Start, "yield".Length), x, ContextVisitor.TypeNameMatch.Safe);
			}

			base.VisitYieldEx(x);
		}

		public override void VisitYieldFromEx(YieldFromEx x)
		{
			if (IsYield)
			{
				AddReference(new Span(x.Span.Start, "yield".Length), x, ContextVisitor.TypeNameMatch.Safe);
			}

			base.VisitYieldFromEx(x);
		}

		#endregion
		#region echo

		public override void VisitEchoStmt(EchoStmt x)
		{
			var echoText = "echo";
			// Unlike the other keywords, echo is compared ignoring case. Base is not called, so
			// nothing inside an echo statement is walked.
			if (string.Equals(_node.ElementName, echoText, StringComparison.OrdinalIgnoreCase))
			{
				if (FindNodeVisitor.IsEchoKeyword(x))
				{
					AddReference(new Span(x.Span.Start, echoText.Length), x, ContextVisitor.TypeNameMatch.Safe);
				}
			}
		}

		#endregion

		#endregion
	}
}
