/*
 * Walks the PHP tree and feeds tokens to the composer, overriding the base visitor where Twig
 * output differs. Before each element that carries debug info it writes a // line comment, but
 * only when the line number changes. Visibility modifiers, array literals, HTML echoes and
 * encapsulated expressions are written in their own forms.
 */
using Renvilia.PHP.Formatter.Helpers;

using Renvilia.PHP.Formatter.Visitor;

using Renvilia.PHP.Syntax;

using Renvilia.PHP.Syntax.Ast;

using Renvilia.PHP.Text;



using System.Linq;



namespace Renvilia.Twig.Parser.Compiler

{
	/// <summary>

	/// Specialized token visitor for Twig.

	/// </summary>

	internal class TwigTokenVisitor : TokenVisitor

	{

		public TwigTokenVisitor(TreeContext initialContext, ITokenComposer composer, ISourceTokenProvider tokenProvider = null)

			: base(initialContext, composer, tokenProvider)

		{

		}



		int _lastDebug = -1;

		public override void VisitElement(ILangElement element)

		{

			if (TwigAstUtils.TryGetDebugInfo(element, out var line))

			{

				if (_lastDebug != line)

				{

					var debugComment = "// line " + line ;

					// Span.Invalid keeps the comment out of the span mapping and leaves its Lines
					// entry at -1.
					base.ConsumeToken(Tokens.T_COMMENT, debugComment, Span.Invalid);

					_lastDebug = line;

				}

			}



			base.VisitElement(element);

		}



		protected override void ConsumeModifiers(LangElement element, PhpMemberAttributes modifiers, ISourceToken[] tokens, Span span)

		{

			if (element is TypeMemberDecl)

			{

				// Only the private and protected bits take part in the switch. Public is given its
				// text explicitly, and the composer drops it when it is the first token written.
				switch (modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected))

				{

					case PhpMemberAttributes.Public:

						ConsumeToken(Tokens.T_PUBLIC, "public", span);

						break;

					case PhpMemberAttributes.Private:

						ConsumeToken(Tokens.T_PRIVATE, span);

						break;

					case PhpMemberAttributes.Protected:

						ConsumeToken(Tokens.T_PROTECTED, span);

						break;

				}

			}



			// Static, abstract and final follow any visibility, in this order, for every element
			// kind.
			if ((modifiers & PhpMemberAttributes.Static) != 0)

				ConsumeToken(Tokens.T_STATIC, span);



			if ((modifiers & PhpMemberAttributes.Abstract) != 0)

				ConsumeToken(Tokens.T_ABSTRACT, span);



			if ((modifiers & PhpMemberAttributes.Final) != 0)

				ConsumeToken(Tokens.T_FINAL, span);

		}



		public override void VisitArrayEx(ArrayEx x)

		{

			// Arrays are written as the operation's token, then explicit parentheses around
			// comma-separated items.
			ConsumeToken(x.Operation.GetOperationToken(), x.Span);

			ConsumeToken(Tokens.T_LPAREN, x.Span);



			VisitItemList(x.Items, Tokens.T_COMMA,

				new SourceToken(Tokens.T_LPAREN, x.Span, -1),

				x.Span);



			ConsumeToken(Tokens.T_RPAREN, x.Span);

		}



		public override void VisitEchoStmt(EchoStmt x)

		{

			// Write html code as an echo of its string literal.

			if (x.IsHtmlCode)

			{

				// The echo keyword maps to the first four characters of the statement and the
				// semicolon to its last one. Single requires exactly one parameter.
				ConsumeToken(Tokens.T_ECHO, new Span(x.Span.Start, 4));

				ConsumeLiteral((StringLiteral)x.Parameters.Single());

				ConsumeToken(Tokens.T_SEMI, new Span(x.Span.End - 1, 1));



				return;

			}



			base.VisitEchoStmt(x);

		}



		public override void VisitEncapsedExpression(EncapsedExpression x)

		{

			var label = x is EncapsedExpression.StringEncapsedExpression ? ((EncapsedExpression.StringEncapsedExpression)x).OpenLabel : x.OpenToken.GetTokenText();

			// Braces inside a concatenation are written as a curly-open token. Labels come from
			// the string expression's own open and close labels when it has them; otherwise they
			// come from the token text.
			ConsumeToken(x.ContainingElement is ConcatEx && x is EncapsedExpression.BracesExpression ? Tokens.T_CURLY_OPEN : x.OpenToken, label, x.Span.IsValid ? new Span(x.Span.Start, 1) : Span.Invalid);



			VisitElement(x.Expression);



			label = x is EncapsedExpression.StringEncapsedExpression ? ((EncapsedExpression.StringEncapsedExpression)x).CloseLabel : x.CloseToken.GetTokenText();

			ConsumeToken(x.CloseToken, label, x.Span.IsValid ? new Span(x.Span.End - 1, 1) : Span.Invalid);

		}



        /// <summary>
        /// Every non-null element counts as a scope.
        /// </summary>
        protected override bool IsScopeElement(ILangElement element) => element != null;

	}

}
