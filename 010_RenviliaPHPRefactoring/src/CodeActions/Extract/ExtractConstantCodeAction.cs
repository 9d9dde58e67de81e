/*
 * Extracts a selected expression into a new constant whose name is a placeholder. Apply walks up
 * from the expression to choose a place for the constant. Inside a type it goes after the body's
 * opening brace and is referenced through self::; in global code it goes before the outermost
 * statement. Apply emits that insertion and then replaces either just the selected expression or,
 * in the replace-all variant, every equal element found later in the scope. The two variants
 * differ only in Info, and the explicit interface methods switch between them.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Renvilia.Text;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Extract
{
	internal class ExtractConstantCodeAction : ExtractCodeAction, IExtractConstantCodeAction
	{
		private readonly IExpression _expression;

		public override CodeActionInfo Info { get; }

		protected override Span ElementsSpan => _expression.EntireSpan();

		public override string Placeholder => "__new_const_name__";

		public override string DefaultValue => "Constant";

		public ExtractConstantCodeAction(IExpression expression)
			: this(expression, KnownCodeActions.ExtractConstant)
		{
		}

		private ExtractConstantCodeAction(IExpression expression, CodeActionInfo info)
		{
			Info = info;
			_expression = expression ?? throw new ArgumentNullException(nameof(expression));
		}

		IExtractConstantCodeAction IExtractConstantCodeAction.WithReplaceAllInScope()
		{
			return new ExtractConstantCodeAction(_expression, KnownCodeActions.ExtractConstantAndReplace);
		}

		IExtractConstantCodeAction IExtractConstantCodeAction.WithReplaceOnlyExpression()
		{
			return new ExtractConstantCodeAction(_expression, KnownCodeActions.ExtractConstant);
		}

		/// <summary>
		/// Walks the ContainingElement chain upward from the expression. Scope is overwritten at
		/// each member or function declaration, so it ends as the outermost one met before the walk
		/// stops. The first TypeDecl found stops the walk: the constant is inserted one character
		/// after BodySpan.Start, past the opening brace, with an extra indent level relative to the
		/// type's line. Reaching GlobalCode inserts at the start of the outermost statement seen,
		/// with no extra indent. Throws if neither is found.
		/// </summary>
		private static void ResolveConstantPlacement(ILangElement element, out ILangElement scope, out int insertAt, out int baseIndentAt, out bool indent, out string prefix)
		{
			prefix = null;
			scope = null;

			IStatement lastNonBlockStatement = null;
			ILangElement node = element;
			while (node != null)
			{
				if (node is TypeMemberDecl || node is IFunctionDeclaration)
				{
					scope = node;
				}

				if (node is TypeDecl decl)
				{
					prefix = "self::";
					baseIndentAt = decl.Span.Start;
					indent = true;
					insertAt = decl.BodySpan.Start + 1;
					return;
				}
				else if (node is GlobalCode)
				{
					baseIndentAt = lastNonBlockStatement.Span.Start;
					insertAt = lastNonBlockStatement.Span.Start;
					indent = false;
					return;
				}
				else if (node is IStatement st)
				{
					lastNonBlockStatement = st;
				}

				node = node.ContainingElement;
			}

			throw new InvalidOperationException("Cannot find suitable position for new constant.");
		}

		public override IEnumerable<TextReplacement> Apply(TokensBuffer tokens, int position)
		{
			// The constant goes either into the containing type or into global code, each with its own indentation.
			ResolveConstantPlacement(_expression, out var scope, out var insertAt, out var baseIndentAt, out var indent, out var prefix);
			// In global code no member or function was met, so the scope falls back to the
			// containing routine's element.
			if (scope == null)
			{
				scope = _expression.GetContainingRoutine().Element;
			}

			string exprText = tokens.GetText(_expression.Span);
			// Takes the leading whitespace of the line that holds baseIndentAt, which is the type
			// declaration's line or the target statement's line.
			var indentStr = tokens.Source.GetLineAsSpan(TextUtils.GetLineFromPosition(tokens.Source, baseIndentAt)).GetWhitespaceSpan();
			string innerIndent = String.Empty;
			if (indent)
			{
				// Copies the file's indentation style. If the type's line starts with a tab, the
				// constant line gets that indent plus "\t"; otherwise it gets four more spaces.
				innerIndent = indentStr.Length != 0 && indentStr[0] == '\t' ? "\t" : "    ";
			}

			// For example, "self::__new_const_name__" inside a class, or just "__new_const_name__"
			// in global code.
			string callsite = prefix + Placeholder;

			// A zero-length span, so this is a pure insertion, for example "\n\tconst
			// __new_const_name__ = 42;\n" right after a class's "{".
			yield return new TextReplacement
			{
				Span = new Span(insertAt, 0),
				NewText = "\n" + indentStr.ToString() + innerIndent + "const " + Placeholder + " = " + exprText + ";\n",
			};

			if (Info.Id == KnownCodeActions.ExtractConstantAndReplace.Id)
			{
				foreach (var element in scope.Elements())
				{
					// Only elements that start after the insertion point and that IsSame matches
					// with the selected expression are replaced. In global code this skips
					// statements that come before the new constant.
					if (element.Span.Start > insertAt && element.IsSame(_expression))
					{
						yield return new TextReplacement
						{
							Span = element.EntireSpan(),
							NewText = callsite
						};
					}
				}
			}
			else
			{
				// The plain variant rewrites only the selected expression.
				yield return new TextReplacement
				{
					Span = _expression.EntireSpan(),
					NewText = callsite
				};
			}
		}
	}
}
