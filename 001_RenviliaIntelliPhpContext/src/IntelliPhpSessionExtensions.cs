/*
 * Builds the extended prediction context for a completion session. TryGetExtendedContext first
 * normalizes every token before the cursor into the primary context string. It then scans
 * backwards along the cursor's line to count unbalanced braces and parentheses. Finally it scans
 * backwards through the buffer to find whether the nearest string literal used single quotes. Each
 * scan starts at CurrentTokenIndex - 1 and reads tokens through the session's ITokensSource.
 */
extern alias original;
extern alias original_tokens;

using System;
using System.Linq;
using Renvilia.IntelliPhp.Context.CodeGenerator;
using Renvilia.IntelliPhp.Context.Tokens;
using Renvilia.PHP.DocComments.ObjectPool;
using original::Renvilia.PHP.Syntax;
using original::Renvilia.PHP.Syntax.Ast;
using PhpTokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	/// Defines extension methods for <see cref="IIntelliPhpSessionContext">PHP Intellisense context</see>.
	/// </summary>
	public static class IntelliPhpSessionExtensions
	{
		public const bool UseExtendedContext = false;

		/// <summary>
		/// Tries to get PHP succinct context.
		/// </summary>
		public static bool TryGetExtendedContext(this IIntelliPhpSessionContext session, ITokenNormalizer tokenNormalizer,
			out ExtendedIntelliPhpContext extended)
		{
			// The check comes first because every helper called below dereferences session.
			if (session == null) { throw new ArgumentNullException(nameof(session)); }

			// SecondaryContext is left null. Passing from = 0 makes the primary string start with
			// the "<s> " marker and cover the buffer from its first token up to the cursor.
			extended = new ExtendedIntelliPhpContext()
			{
				PrimaryContext = CreatePrimaryContextString(session, tokenNormalizer, 0),
				SecondaryContext = null
			};

			// The counts are net values. For example, `foo(bar(` before the cursor gives
			// parentheses = 2, while `foo(a) {` gives parentheses = 0 and braces = 1.
			var parenthesesInfo = CountOpenedParenthesesOnCurrentLine(session);
			extended.OpenBracesOnCurrentLine = parenthesesInfo.braces;
			extended.OpenedParenthesesOnCurrentLine = parenthesesInfo.parentheses;

			extended.PreferSingleQuotes = IsLastUsedQuoteSingle(session);

			// Every path that does not throw returns true.
			return true;
		}

		/// <summary>
		/// Walks back from the token just before the cursor to the closest
		/// T_CONSTANT_ENCAPSED_STRING and reports whether it opens with a single quote. When no
		/// such literal lies before the cursor, or CurrentTokenIndex is 0, it returns false, so
		/// double quotes are the default.
		/// </summary>
		private static bool IsLastUsedQuoteSingle(IIntelliPhpSessionContext session)
		{
			var tokens = session.Tokens;
			for(var nextIdx = session.CurrentTokenIndex - 1; nextIdx >= 0; nextIdx--)
			{
				var tokenValue = tokens[nextIdx];
				if(tokenValue.Token == PhpTokens.T_CONSTANT_ENCAPSED_STRING)
				{
					// Only the opening character is checked: 'abc' gives true and "abc" gives
					// false.
					return tokenValue.Value[0] == '\'';
				}
			}

			return false;
		}

		/// <summary>
		/// Walks back from the token before the cursor while tokens stay on the cursor token's
		/// line. It adds one for each opening paren or brace and subtracts one for each closing
		/// one. The line number is read from tokens[CurrentTokenIndex], so the index must point at
		/// an existing token.
		/// </summary>
		private static (int braces, int parentheses) CountOpenedParenthesesOnCurrentLine(IIntelliPhpSessionContext session)
		{
			var tokens = session.Tokens;
			var currLine = tokens[session.CurrentTokenIndex].Line;

			int braces = 0, parentheses = 0;
			for (var nextIdx = session.CurrentTokenIndex - 1; nextIdx >= 0; nextIdx--)
			{
				var tokenValue = tokens[nextIdx];
				// The first token on an earlier line ends the scan. A closer with no opener after
				// it on the line drives a count negative, e.g. `) {` yields parentheses = -1 and
				// braces = 1.
				if (tokenValue.Line != currLine) { break; }

				switch (tokenValue.Token)
				{
					case PhpTokens.T_LPAREN:
						parentheses++;
						break;
					case PhpTokens.T_RPAREN:
						parentheses--;
						break;
					case PhpTokens.T_LBRACE:
						braces++;
						break;
					case PhpTokens.T_RBRACE:
						braces--;
						break;
				}
			}

			return (braces, parentheses);
		}

		/// <summary>
		/// Takes a pooled StringBuilder and writes "&lt;s&gt; " only when starting from the first
		/// token. It then lets the normalizer append each token from `from` up to, but not
		/// including, the current token. GetStringAndFree returns the text and hands the builder
		/// back to the pool.
		/// </summary>
		static string CreatePrimaryContextString(IIntelliPhpSessionContext session, ITokenNormalizer tokenNormalizer, int from)
		{
			var tokens = session.Tokens;
			var sb = PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();
			if (from == 0)
			{
				sb.Append("<s>");
				sb.Append(' ');
			}

			for (int i = from; i < session.CurrentTokenIndex; i++)
			{
				// The value is passed as a callback so the normalizer decides whether to build the
				// token text. The lambda captures the shared loop variable i, so it has to be
				// invoked within this iteration.
				tokenNormalizer.NormalizeToken(
					sb,
					tokens[i].Token,
					() => tokens[i].Value.ToString());
			}

			return PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(sb);
		}

		static bool TryFindFunctionHeader(IIntelliPhpSessionContext session, out int from)
		{
			from = -1;
			var tokens = session.Tokens;

			var containsUnopenedClosingBrace = false;
			using (var listScope = PHP.DocComments.ObjectPool.ListPool<int>.Scoped(out var pStack))
			{
				for (var nextIdx = session.CurrentTokenIndex - 1; nextIdx >= 0 && from == -1; nextIdx--)
				{
					var token = tokens[nextIdx].Token;
					switch (token)
					{
						case PhpTokens.T_LBRACE:
							pStack.Add(-1);
							break;
						case PhpTokens.T_RBRACE:
							pStack.Add(1);
							break;
						case PhpTokens.T_FUNCTION:
						{
							var counter = 0;
							for (var idx = pStack.Count - 1; idx >= 0; idx--) counter += pStack[idx];
							if (counter >= 0)
							{
								continue;
							}

							containsUnopenedClosingBrace = true;
							from = nextIdx;
							break;
						}
						case PhpTokens.T_PROTECTED:
						case PhpTokens.T_PUBLIC:
						case PhpTokens.T_FINAL:
						case PhpTokens.T_STATIC:
						case PhpTokens.T_PRIVATE:
						case PhpTokens.T_WHITESPACE:
							// skip
							break;
						default:
						{
							if (containsUnopenedClosingBrace)
							{
								from = nextIdx;
							}

							break;
						}
					}
				}
			}

			return containsUnopenedClosingBrace;
		}

		static string CreateSecondaryContextString(IIntelliPhpSessionContext session)
		{
			var element = session.CurrentElement;
			if (element == null) { return string.Empty; }

			var nsDecl = element.LookupContainingElement<NamespaceDecl>();
			var naming = (nsDecl != null)
				? nsDecl.Naming
				: element.LookupContainingElement<GlobalCode>().ContainingSourceUnit.Naming;

			var method = element.LookupContainingElement<IFunctionDeclaration>();
			var type = element.LookupContainingElement<TypeDecl>();
			var outputString = PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();

			var generator = new SimplePhpCodeGenerator(outputString, method as TypeMemberDecl);

			// output naming
			if (naming.CurrentNamespace != null)
			{
				generator.ProcessToken(PhpTokens.T_NAMESPACE);
				generator.VisitQualifiedName(naming.CurrentNamespace.Value.WithFullyQualified(false));
				generator.ProcessToken(PhpTokens.T_SEMI);
			}

			if (naming.Aliases != null && naming.Aliases.Count > 0)
			{
				foreach (var alias in naming.Aliases)
				{
					generator.ProcessToken(PhpTokens.T_USE);
					generator.ProcessToken(alias.Key.Kind.GetAliasKindToken());
					generator.VisitQualifiedName(alias.Value);

					if (alias.Key.Name != alias.Value.Name)
					{
						generator.ProcessToken(PhpTokens.T_AS);
						generator.ProcessToken(PhpTokens.T_STRING, alias.Key.Name.Value);
					}

					generator.ProcessToken(PhpTokens.T_SEMI);
				}
			}

			if (type != null)
			{
				outputString.AppendLine();
				generator.VisitTypeDeclHeader(type, null);
				generator.ProcessToken(PhpTokens.T_LBRACE);
				generator.VisitList(type.Members);
			}

			return PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(outputString);
		}
	}
}
