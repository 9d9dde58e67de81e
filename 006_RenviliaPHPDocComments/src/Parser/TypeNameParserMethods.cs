/*
 * Parses PHP doc-comment type expressions into caller-defined elements by recursive descent. The
 * expressions include unions, intersections, nullable and negated types, generics, array and
 * object shapes, callables, literals and conditional return types. Parse is the only public entry:
 * it wraps the source in a CompoundLexer, which pulls tokens lazily into a pooled list so any
 * method can save its index (State) and later restore it to backtrack. Most Try/Parse methods save
 * State on entry and restore it on failure, so a caller that gets false sees no tokens consumed.
 * Every node is built through ITypeNameFactory calls, with the factory and its argument carried
 * together in FactoryData. The lexer is disposed at the end of Parse to return its list to the
 * pool.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;

#nullable enable

namespace Renvilia.PHP.DocComments.Parser;

/// <summary>
/// Generic over the element type the factory produces and the extra argument passed back to every
/// factory call.
/// </summary>
internal static class TypeNameParserMethods<TElement, TArgument>
{
	/// <summary>
	/// Bundles the factory with its argument so each parsing method passes one value instead of
	/// two.
	/// </summary>
	private struct FactoryData
	{
		public ITypeNameFactory<TElement, TArgument> Factory;

		public TArgument Argument;
	}

	/// <summary>
	/// A token kind paired with its span in the source. The default value has an empty span, which
	/// callers such as TryParseConditionalReturnType use to mean "not present".
	/// </summary>
	private struct TypeNameTokenRef
	{
		public TypeNameToken Token;

		public Span Span;
	}

	/// <summary>
	/// Parses one type, then repeatedly a separator and another type, folding left with no
	/// precedence: "A|B&amp;C" becomes Intersection(Union(A, B), C).
	/// </summary>
	private static bool TryParseTypeNameUnion(ref CompoundLexer lexer, FactoryData factory, out TElement element)
	{
		if (TryParseTypeName(ref lexer, factory, out element, afterQuestionmark: false))
		{
			// Saved after each complete pair, so a dangling separator such as the trailing "|" in
			// "int|" is rolled back and left unconsumed.
			var state = lexer.State;
			while (TryConsumeSeparator(ref lexer, out var token) && TryParseTypeName(ref lexer, factory, out var right, afterQuestionmark: false))
			{
				element = token == TypeNameToken.PIPE ?
					factory.Factory.Union(factory.Argument, element, right) :
					factory.Factory.Intersection(factory.Argument, element, right);

				state = lexer.State;
			}

			lexer.State = state;
			return true;
		}

		element = default;
		return false;
	}

	/// <summary>
	/// Reads one token and dispatches on its kind. afterQuestionmark is true only while parsing the
	/// operand of '?', where it blocks a second '?', '!', class constants, wildcards and string
	/// literals. On failure, restores State and returns default.
	/// </summary>
	private static bool TryParseTypeName(ref CompoundLexer lexer, FactoryData factory, out TElement element, bool afterQuestionmark)
	{
		var state = lexer.State;
		if (lexer.MoveNext())
		{
			var next = lexer.Current;
			var nextText = lexer.GetTokenValue(next.Span);
			switch (next.Token)
			{
				// "?int" gives Nullable over int, with the span of the '?'. "??int" fails because
				// the inner call refuses another '?'.
				case TypeNameToken.QUESTION when !afterQuestionmark:
					if (TryParseTypeName(ref lexer, factory, out var right, afterQuestionmark: true))
					{
						element = factory.Factory.Nullable(factory.Argument, next.Span, right);
						return true;
					}

					break;

				case TypeNameToken.EXCLAMATION when !afterQuestionmark:
					// The operand is parsed with afterQuestionmark false, so "!?int" is accepted.
					if (TryParseTypeName(ref lexer, factory, out right, afterQuestionmark: false))
					{
						element = factory.Factory.Negation(factory.Argument, next.Span, right);
						return true;
					}

					break;

				case TypeNameToken.EQ:
					// A leading '=' is skipped and the type after it is returned as if the '='
					// were absent.
					return TryParseTypeName(ref lexer, factory, out element, afterQuestionmark: false);

				case TypeNameToken.Identifier:
					// Class-constant forms "Foo::BAR", "Foo::*" and "Foo::BAR*" become one Literal
					// spanning the whole text.
					if (!afterQuestionmark && lexer.TryConsume(TypeNameToken.DoubleColon, out _))
					{
						var end = next.Span.End;

						// consume parent, static, identifier, this variable...
						if (lexer.TryConsume(TypeNameToken.Identifier, out var name))
						{
							// A member name containing a backslash makes the whole type fail.
							if (lexer.GetTokenValue(name.Span).IndexOf('\\') >= 0)
							{
								break;
							}

							end = name.Span.End;
						}

						if (lexer.TryConsume(TypeNameToken.ASTERISK, out var star))
						{
							end = star.Span.End;
						}

						// If nothing followed "::", end is unchanged and the case falls out to
						// failure.
						if (end != next.Span.End)
						{
							var span = Span.FromBounds(next.Span.Start, end);

							element = factory.Factory.Literal(factory.Argument, span, lexer.GetTokenValue(span));
							return true;
						}
					}
					else if (!afterQuestionmark && lexer.TryConsume(TypeNameToken.ASTERISK, out var end))
					{
						// A wildcard such as "Foo*" becomes a Literal covering the name and the
						// '*'.
						var span = Span.FromBounds(next.Span.Start, end.Span.End);
						element = factory.Factory.Literal(factory.Argument, span, lexer.GetTokenValue(span));
						return true;
					}
					else if (nextText.Equals(TypeNameParser.TemplateTypeFunctionName.AsSpan(), StringComparison.Ordinal))
					{
						// ParseTemplateTypeFunction always returns an element, so this branch
						// always succeeds.
						element = ParseTemplateTypeFunction(ref lexer, factory);
						return true;
					}
					else
					{
						// Generic arguments in angle brackets are tried for every remaining
						// identifier. typeArguments stays null and entireSpan invalid when none
						// are present.
						ParseTypeArguments(ref lexer, factory, TypeNameToken.LT, TypeNameToken.GT, out var typeArguments, out var entireSpan);

						if (nextText.Equals("array".AsSpan(), StringComparison.Ordinal) ||
							nextText.Equals("list".AsSpan(), StringComparison.Ordinal))
						{
							NameElementPair<TElement>[]? structuredArguments = null;
							bool isListShape = false;

							// Tried in order: generics already found, then a braced shape, then a
							// bracketed list. The assignment inside the last test yields true, so
							// isListShape is set only when the bracket parse succeeds.
							bool shapeFound = typeArguments != null || ParseNamedTypeArguments(ref lexer, factory, TypeNameToken.LBRACE, TypeNameToken.RBRACE, out structuredArguments, out entireSpan) ||
								ParseTypeArguments(ref lexer, factory, TypeNameToken.LBRACKET, TypeNameToken.RBRACKET, out typeArguments, out entireSpan) && (isListShape = true);

							// An empty shape such as "array{}" has length zero and falls through
							// to the plain array branch.
							if (structuredArguments is { Length: > 0 })
							{
								element = factory.Factory.StructuredArray(factory.Argument, next.Span, structuredArguments); // array{ int, string, 'foo' => bool }
							}
							else if (typeArguments is { Length: > 0 })
							{
								// "_>X,_>Y" -> fold union
								// "X,_>Y" -> last is Y
								TElement valueType;
								// Two generic arguments are read as key and value: array<int,
								// string> gives string. One argument, three or more, or a
								// bracketed list fold into a union: array[int, string] gives
								// int|string.
								if (typeArguments.Length == 2 && !isListShape)
								{
									valueType = typeArguments[1];
								}
								else
								{
									valueType = typeArguments[0];
									for (int i = 1; i < typeArguments.Length; i++)
									{
										valueType = factory.Factory.Union(factory.Argument, valueType, typeArguments[i]);
									}
								}

								element = factory.Factory.Array(factory.Argument, next.Span, valueType); // array<T>
							}
							else
							{
								element = factory.Factory.Array(factory.Argument, next.Span, default); // array
							}

							// Wraps the array so the element records the full span from the name
							// to the closing bracket.
							if (shapeFound && entireSpan.IsValid)
							{
								element = factory.Factory.Enclosed(factory.Argument, Span.Combine(next.Span, entireSpan), element, false);
							}
						}
						else if (nextText.Equals("object".AsSpan(), StringComparison.Ordinal))
						{
							// object{ int, string, 'foo' => bool }
							NameElementPair<TElement>[]? shapeArguments = null;
							// When generics were given, shapeArguments stays null, so
							// "object<...>" produces a plain Object enclosed over the
							// angle-bracket span.
							var shapeFound = typeArguments != null || ParseNamedTypeArguments(ref lexer, factory, TypeNameToken.LBRACE, TypeNameToken.RBRACE, out shapeArguments, out entireSpan);

							if (shapeArguments is { Length: > 0 })
							{
								element = factory.Factory.Object(factory.Argument, next.Span, shapeArguments); // object{ int, string, 'foo' => bool }
							}
							else
							{
								element = factory.Factory.Object(factory.Argument, next.Span, null); // object
							}

							if (shapeFound && entireSpan.IsValid)
							{
								element = factory.Factory.Enclosed(factory.Argument, Span.Combine(next.Span, entireSpan), element, false);
							}
						}
						else if (
							nextText.Equals("callable".AsSpan(), StringComparison.Ordinal) ||
							nextText.Equals("pure-callable".AsSpan(), StringComparison.Ordinal) ||
							nextText.Equals("pure-Closure".AsSpan(), StringComparison.Ordinal) ||
							nextText.Equals("Closure".AsSpan(), StringComparison.Ordinal) ||
							nextText.Equals("\\Closure".AsSpan(), StringComparison.Ordinal) ||
							(nextText.EndsWith("\\callable".AsSpan(), StringComparison.Ordinal) && nextText[0] == '\\' && lexer.Lookup() == TypeNameToken.LPAREN)) // callable(...), pure-Closure(...), \callable(...)
						{
							// Without generics, parameters come from a following parenthesized
							// list. If no such list exists, ParseCallableArguments leaves
							// valueType null. With generics, each generic argument becomes an
							// unnamed parameter.
							NameElementPair<TElement>[]? valueType = null;
							if (typeArguments == null)
							{
								ParseCallableArguments(ref lexer, factory, out valueType, out entireSpan);
							}
							else
							{
								// callable<T>(T): T
								valueType = new NameElementPair<TElement>[typeArguments.Length];
								for (int i = 0; i < typeArguments.Length; i++)
								{
									valueType[i] = new(typeArguments[i]);
								}
							}

							// (": ReturnType")
							TryConsumeReturnType(ref lexer, factory, out var returnType);

							// The original name text is passed so the factory can tell callable
							// from Closure variants.
							element = factory.Factory.Callable(factory.Argument, next.Span, nextText, valueType, returnType); // callable(int,string) : bool
						}
						else if (nextText.Equals("min".AsSpan(), StringComparison.Ordinal) ||
								 nextText.Equals("max".AsSpan(), StringComparison.Ordinal))
						{
							// "min" and "max" are kept as literals, as used in ranges like
							// int<min, max>.
							element = factory.Factory.Literal(factory.Argument, next.Span, nextText);
						}
						else if (nextText[^1] == '\\' && nextText[0] == '\\' && lexer.Lookup() == TypeNameToken.LPAREN &&
								 TryParseTypeName(ref lexer, factory, out element, afterQuestionmark: false)) // \dirname(__DIR__)
						{
							// The recursive call starts at the '(' that follows the name, so it
							// parses the parenthesized part through the LPAREN case.
							return true;
						}
						else
						{
							var elementName = nextText;
							var elementNameSpan = next.Span;

							// fold to normalized form:
							if (nextText.Length > 5 && nextText[0] == '\\')
							{
								var index = nextText.LastIndexOf('\\');

								var name = nextText[(index + 1)..];
								if (name.Equals("iterable".AsSpan(), StringComparison.Ordinal) ||
									name.Equals("class-string".AsSpan(), StringComparison.Ordinal) ||
									name.Equals("never".AsSpan(), StringComparison.Ordinal))
								{
									elementName = name;
									elementNameSpan = new PHP.Text.Span(elementNameSpan.End - name.Length, name.Length);
								}
							}

							// The generic arguments parsed above are passed directly as the type's
							// arguments.
							element = factory.Factory.Type(factory.Argument, elementNameSpan, elementName, typeArguments);

							if (entireSpan.IsValid)
							{
								element = factory.Factory.Enclosed(factory.Argument, Span.Combine(next.Span, entireSpan), element, false);
							}
						}

						// consume '[]' as property.dimensions
						while (TryConsumeBrackets(ref lexer, out var arrayEnd))
						{
							// Each trailing "[]" wraps the element again, so "int[][]" becomes
							// Array(Array(int)). The span passed is only that of the brackets.
							element = factory.Factory.Array(factory.Argument, arrayEnd, element);
						}

						return true;
					}

					break;

				case TypeNameToken.LPAREN:
					// The conditional form is tried first. If it fails, it restores State, and a
					// plain union is parsed instead. Either one must be followed by ')'.
					if (TryParseConditionalReturnType(ref lexer, factory, out var conditionalElement) || // Conditional return type "($func is \Closure(): (infer T) ? ... : null)"
						TryParseTypeNameUnion(ref lexer, factory, out conditionalElement))
					{
						if (lexer.TryConsume(TypeNameToken.RPAREN, out var rparen))
						{
							// The final true marks the element as parenthesized, unlike the shape
							// and generic wrappers above.
							element = factory.Factory.Enclosed(factory.Argument, Span.Combine(next.Span, rparen.Span), conditionalElement, true);

							while (TryConsumeBrackets(ref lexer, out var arrayEnd))
							{
								element = factory.Factory.Array(factory.Argument, arrayEnd, element);
							}

							return true;
						}
					}
					break;

				case TypeNameToken.LBRACKET:
					if (lexer.TryConsume(TypeNameToken.RBRACKET, out var end2))
					{
						// A bare "[]" stands for an untyped array.
						element = factory.Factory.Array(factory.Argument, Span.Combine(next.Span, end2.Span), default); // [] -> array
						return true;
					}
					break;

				case TypeNameToken.StringLiteral:
					if (!afterQuestionmark)
					{
						// fold string literal
						element = factory.Factory.Literal(factory.Argument, next.Span, nextText);
						return true;
					}

					break;

				case TypeNameToken.NumberLiteral:
					// Saved while the number is the current token. The flag is then reused: it
					// becomes true if the token after the number is '|'. If not, it becomes true
					// if the token before the number is '|'.
					var afterPipe = lexer.State;
					if (!afterQuestionmark)
					{
						// Restores the index to the number itself, since the lookahead check must
						// start from there.
						lexer.State = afterPipe;
						afterQuestionmark = lexer.MoveNext() && lexer.Current.Token == TypeNameToken.PIPE;
					}

					if (!afterQuestionmark)
					{
						// Steps back to the token before the number. If that index is -1, Current
						// returns default, so the check is false.
						lexer.State = state;
						afterQuestionmark = lexer.Current.Token == TypeNameToken.PIPE;
					}

					if (afterQuestionmark)
					{
						// Returns to the number so the Literal takes its span. A lone number fails
						// unless it follows '?', where the flag starts true.
						lexer.State = afterPipe;

						element = factory.Factory.Literal(factory.Argument, lexer.Current.Span, nextText);
						return true;
					}

					break;

				case TypeNameToken.DOLLAR: // Support for PSALM's $this
					// "$this" becomes the type "static". Its span starts one character before the
					// identifier to include the '$'.
					if (TryParseIdentifier(ref lexer, "this".AsSpan(), out var thisKeyword))
					{
						var span = Span.FromBounds(thisKeyword.Span.Start - 1, thisKeyword.Span.End); // include the '$'

						ParseTypeArguments(ref lexer, factory, TypeNameToken.LT, TypeNameToken.GT, out var typeArguments, out var entireSpan);

						element = factory.Factory.Type(factory.Argument, span, nameof(Syntax.Ast.ReservedTypeRef.ReservedType.@static).AsSpan(), typeArguments);

						if (entireSpan.IsValid)
						{
							element = factory.Factory.Enclosed(factory.Argument, Span.Combine(span, entireSpan), element, false);
						}

						return true;
					}

					break;
			}
		}

		element = default;
		// Any unmatched or incomplete case ends here, with the token read at the start put back.
		lexer.State = state;
		return false;
	}

	/// <summary>
	/// Accepts '|' or '&amp;', each with optional whitespace on either side. On failure, restores
	/// State, so whitespace before a non-separator stays unconsumed.
	/// </summary>
	private static bool TryConsumeSeparator(ref CompoundLexer lexer, out TypeNameToken token)
	{
		var state = lexer.State;
		lexer.TryConsume(TypeNameToken.Whitespace, out _);

		if (lexer.MoveNext())
		{
			token = lexer.Current.Token;
			if (token == TypeNameToken.PIPE || token == TypeNameToken.AMP)
			{
				lexer.TryConsume(TypeNameToken.Whitespace, out _);
				return true;
			}
		}

		lexer.State = state;
		token = TypeNameToken.EOF;
		return false;
	}

	/// <summary>
	/// Parses an optional ": Type" after a callable. The return type may itself be a union. On
	/// failure, the colon and any whitespace are put back.
	/// </summary>
	private static bool TryConsumeReturnType(ref CompoundLexer lexer, FactoryData factory, out TElement returnType)
	{
		int state = lexer.State;

		lexer.TryConsume(TypeNameToken.Whitespace, out _);

		if (lexer.TryConsume(TypeNameToken.COLON, out _))
		{
			lexer.TryConsume(TypeNameToken.Whitespace, out _);

			if (TryParseTypeNameUnion(ref lexer, factory, out returnType))
			{
				return true;
			}
		}

		returnType = default;
		lexer.State = state;
		return false;
	}

	/// <summary>
	/// Consumes at most one token each of whitespace, comment and doc-comment newline, in that
	/// order. It returns true if any was taken, so a sequence like "whitespace newline whitespace"
	/// leaves the last whitespace.
	/// </summary>
	private static bool ConsumeWsWithLineBreak(ref CompoundLexer lexer)
	{
		var result = false;
		result |= lexer.TryConsume(TypeNameToken.Whitespace, out _);
		result |= lexer.TryConsume(TypeNameToken.Comment, out _);
		result |= lexer.TryConsume(TypeNameToken.DocCommentNewLine, out _);
		return result;
	}

	private static bool ConsumeThisVariable(ref CompoundLexer lexer, out Span span)
	{
		// Matches only the variable whose name equals VariableName.ThisVariableName.Value.
		return ConsumeVariableName(ref lexer, VariableName.ThisVariableName.Value.AsSpan(), out span);
	}

	/// <summary>
	/// The resulting span is widened one character left to cover the '$'. For an identifier at 11
	/// with length 4, the span becomes start 10, length 5.
	/// </summary>
	private static bool ConsumeVariableName(ref CompoundLexer lexer, ReadOnlySpan<char> varname, out Span span)
	{
		int state = lexer.State;
		if (ConsumeVariableName(ref lexer, out var name) && lexer.GetTokenValue(name.Span).Equals(varname, StringComparison.Ordinal))
		{
			span = new Span(name.Span.Start - 1, name.Span.Length + 1);
			return true;
		}

		span = Span.Invalid;
		lexer.State = state;
		return false;
	}

	/// <summary>
	/// Requires '$' immediately followed by an identifier. A lone '$' is put back.
	/// </summary>
	private static bool ConsumeVariableName(ref CompoundLexer lexer, out TypeNameTokenRef varname)
	{
		int state = lexer.State;
		if (lexer.TryConsume(TypeNameToken.DOLLAR, out _) &&
			lexer.TryConsume(TypeNameToken.Identifier, out varname))
		{
			return true;
		}

		varname = default;
		lexer.State = state;
		return false;
	}

	/// <summary>
	/// Requires '[' directly followed by ']'. The returned span covers both brackets.
	/// </summary>
	private static bool TryConsumeBrackets(ref CompoundLexer lexer, out Span span)
	{
		var state = lexer.State;
		if (lexer.TryConsume(TypeNameToken.LBRACKET, out var start) &&
			lexer.TryConsume(TypeNameToken.RBRACKET, out var end))
		{
			span = Span.Combine(start.Span, end.Span);
			return true;
		}

		lexer.State = state;
		span = Span.Invalid;
		return false;
	}

	/// <summary>
	/// Parses a comma-separated list between the given opening and closing tokens into a pooled
	/// list. The list is copied to an array before the finally block frees it. Without the closing
	/// token, State is restored and arguments is null. "&lt;&gt;" succeeds with an empty array.
	/// </summary>
	private static bool ParseTypeArguments(ref CompoundLexer lexer, FactoryData factory, TypeNameToken opening, TypeNameToken closing, out TElement[]? arguments, out Span entireSpan)
	{
		var state = lexer.State;
		if (lexer.TryConsume(opening, out var start))
		{
			var args = ObjectPool.ListPool<TElement>.Allocate();

			try
			{
				do
				{
					ConsumeWsWithLineBreak(ref lexer);

					// ignore "covariant|contravariant"
					if (start.Token == TypeNameToken.LT)
					{
						if (TryParseIdentifier(ref lexer, "covariant".AsSpan(), out _) ||
							TryParseIdentifier(ref lexer, "contravariant".AsSpan(), out _))
						{
							ConsumeWsWithLineBreak(ref lexer);
						}

						// fold literal in Generic, e.g. Generic<1>
						if (lexer.TryConsume(TypeNameToken.NumberLiteral, out var literal))
						{
							args.Add(factory.Factory.Literal(factory.Argument, literal.Span, lexer.GetTokenValue(literal.Span)));
							// Inside a do-while, continue jumps to the comma test, so a literal
							// argument still requires a comma to go on.
							continue;
						}

						// function a(...): Type<*> { ... }
						if (lexer.TryConsume(TypeNameToken.ASTERISK, out literal))
						{
							// "Type<*>" treats the wildcard as the mixed type.
							args.Add(factory.Factory.Type(factory.Argument, literal.Span, CommonDocTypeNames.Mixed.AsSpan(), null));
							continue;
						}
					}

					if (!TryParseTypeNameUnion(ref lexer, factory, out var element))
					{
						// An argument that does not parse ends the list. Success then depends only
						// on the closing token being next.
						break;
					}

					args.Add(element);
				} while (lexer.TryConsume(TypeNameToken.COMMA, out _));

				ConsumeWsWithLineBreak(ref lexer);

				if (lexer.TryConsume(closing, out var end))
				{
					arguments = args.ToArray();
					entireSpan = Span.Combine(start.Span, end.Span);
					return true;
				}
			}
			finally
			{
				ObjectPool.ListPool<TElement>.Free(args);
			}
		}

		lexer.State = state;
		arguments = null;
		entireSpan = Span.Invalid;
		return false;
	}

	/// <summary>
	/// Parses "(...)" parameters. Each parameter may have a type (with "$this" read as self),
	/// '...', '&amp;', a $name and '='. Only the '=' sign is checked, not a default value. A
	/// parameter is kept only if it has a type or a name, so "()" yields an empty array.
	/// </summary>
	private static bool ParseCallableArguments(ref CompoundLexer lexer, FactoryData factory, out NameElementPair<TElement>[]? arguments, out Span entireSpan)
	{
		var state = lexer.State;
		if (lexer.TryConsume(TypeNameToken.LPAREN, out var start))
		{
			var args = ObjectPool.ListPool<NameElementPair<TElement>>.Allocate();

			try
			{
				do
				{
					// e.g. callable(: void $this, int $a)
					lexer.TryConsume(TypeNameToken.Whitespace, out _);

					var hasType = false;
					var isVariadic = false;
					var name = (string?)null;
					var spanName = Span.Invalid;
					TElement? type = default;

					if (ConsumeThisVariable(ref lexer, out var spanThis))
					{
						type = factory.Factory.Type(factory.Argument, spanThis, "self".AsSpan(), null);
						hasType = true;
						lexer.TryConsume(TypeNameToken.Whitespace, out _);
					}
					else if (TryParseTypeNameUnion(ref lexer, factory, out type)) // callable(int|string)
					{
						hasType = true;
						lexer.TryConsume(TypeNameToken.Whitespace, out _);
					}

					if (lexer.TryConsume(TypeNameToken.ELLIPSIS, out _)) // variadic
					{
						isVariadic = true;
						lexer.TryConsume(TypeNameToken.Whitespace, out _);
					}

					var isReference = lexer.TryConsume(TypeNameToken.AMP, out _);

					if (ConsumeVariableName(ref lexer, out var varname))
					{
						// An identifier with an empty span gives a null name rather than an empty
						// string.
						name = varname.Token == TypeNameToken.Identifier && varname.Span.Length > 0 ? lexer.GetTokenValue(varname.Span).ToString() : null;
						spanName = varname.Span;
						lexer.TryConsume(TypeNameToken.Whitespace, out _);
					}

					var hasDefaultValue = lexer.TryConsume(TypeNameToken.EQ, out _);
					if (hasType || name != null)
					{
						args.Add(new NameElementPair<TElement>(name, spanName, type, isVariadic, isReference, hasDefaultValue));
					}
				} while (lexer.TryConsume(TypeNameToken.COMMA, out _));

				if (lexer.TryConsume(TypeNameToken.RPAREN, out var end))
				{
					arguments = args.ToArray();
					entireSpan = Span.Combine(start.Span, end.Span);
					return true;
				}
			}
			finally
			{
				ObjectPool.ListPool<NameElementPair<TElement>>.Free(args);
			}
		}

		lexer.State = state;
		arguments = null;
		entireSpan = Span.Invalid;
		return false;
	}
	/// <summary>
	/// Parses shape entries between braces. Whitespace and comments before the opening brace are
	/// skipped. A key followed by ':' gives a named entry. Anything else is parsed as a type and
	/// named with TextUtils.GetNumeral of a counter, which advances only for unnamed entries.
	/// </summary>
	private static bool ParseNamedTypeArguments(ref CompoundLexer lexer, FactoryData factory, TypeNameToken opening, TypeNameToken closing, out NameElementPair<TElement>[]? arguments, out Span entireSpan)
	{
		var state = lexer.State;
		ConsumeWsWithLineBreak(ref lexer);

		if (lexer.TryConsume(opening, out var start))
		{
			var position = 0;
			var args = ObjectPool.ListPool<NameElementPair<TElement>>.Allocate();

			try
			{
				do
				{
					ConsumeWsWithLineBreak(ref lexer);

					var state2 = lexer.State;
					// The key may be an identifier, a quoted string or a number, as in "foo:",
					// "'foo':" or "0:".
					if (lexer.TryConsume(TypeNameToken.Identifier, out var name) ||
						lexer.TryConsume(TypeNameToken.StringLiteral, out name) ||
						lexer.TryConsume(TypeNameToken.NumberLiteral, out name))
					{
						if (TryParseArrayShapeEntryType(ref lexer, factory, lexer.GetTokenValue(name.Span), name.Span, out var arg2))
						{
							args.Add(arg2);
							continue;
						}

						else
						{
							// Without a colon, the key token is put back so it can be reparsed as
							// a type.
							lexer.State = state2;
						}
					}

					if (TryParseTypeNameUnion(ref lexer, factory, out var element))
					{
						lexer.TryConsume(TypeNameToken.Whitespace, out _);

						// For "{int, 'a': bool, string}", the counter gives int position 0 and
						// string position 1. name.Span is the key token's span if one was read,
						// otherwise default.
						args.Add(new NameElementPair<TElement>(TextUtils.GetNumeral(position++), name.Span, element, false, false, false));
					}
					else if (lexer.TryConsume(TypeNameToken.ELLIPSIS, out _))
					{
						// array<a, b, ...>
						TryParseUnsealedArrayShapeRemains(ref lexer, factory);
						// "..." marks an unsealed shape and ends the entries. The closing brace
						// must still follow.
						break;
					}
					else
					{
						break;
					}
				} while (lexer.TryConsume(TypeNameToken.COMMA, out _));

				ConsumeWsWithLineBreak(ref lexer);
				if (lexer.TryConsume(closing, out var end))
				{
					arguments = args.ToArray();
					entireSpan = Span.Combine(start.Span, end.Span);
					return true;
				}
			}
			finally
			{
				ObjectPool.ListPool<NameElementPair<TElement>>.Free(args);
			}
		}

		lexer.State = state;
		arguments = null;
		entireSpan = Span.Invalid;
		return false;
	}

	/// <summary>
	/// Expects "&lt;Bound, Scope, 'key'&gt;", where Bound and Scope are single types without
	/// unions. The key's surrounding quotes are trimmed. On any mismatch, State is restored and a
	/// TemplateType with default parts and the name's span is returned, so this method always
	/// produces an element.
	/// </summary>
	private static TElement ParseTemplateTypeFunction(ref CompoundLexer lexer, FactoryData factory)
	{
		var span = lexer.Current.Span;

		var state = lexer.State;
		if (lexer.TryConsume(TypeNameToken.LT, out _) &&
			TryParseTypeName(ref lexer, factory, out var parameterBound, afterQuestionmark: false))
		{
			ConsumeWsWithLineBreak(ref lexer);

			if (lexer.TryConsume(TypeNameToken.COMMA, out _))
			{
				ConsumeWsWithLineBreak(ref lexer);

				if (TryParseTypeName(ref lexer, factory, out var parameterScope, afterQuestionmark: false))
				{
					ConsumeWsWithLineBreak(ref lexer);

					if (lexer.TryConsume(TypeNameToken.COMMA, out _))
					{
						ConsumeWsWithLineBreak(ref lexer);

						if (lexer.TryConsume(TypeNameToken.StringLiteral, out var typeKey))
						{
							ConsumeWsWithLineBreak(ref lexer);

							if (lexer.TryConsume(TypeNameToken.GT, out var end))
							{
								// Template type must be resolved to "parameterBound" if found function implementation is from "parameterScope" with provided "parameterKey"
								span = PHP.Text.Span.FromBounds(span.Start, end.Span.End);
								// The span runs from the function name to the closing '>'.
								return factory.Factory.TemplateType(factory.Argument, span, parameterBound, parameterScope, lexer.GetTokenValue(typeKey.Span).Trim("\"'".AsSpan()), typeKey.Span);
							}
						}
					}
				}
			}
		}

		lexer.State = state;
		return factory.Factory.TemplateType(factory.Argument, span, default(TElement)!, default, ReadOnlySpan<char>.Empty, default);
	}
	/// <summary>
	/// Consumes an optional "&lt;Key&gt;" or "&lt;Key, Value&gt;" after "...". The parsed types are
	/// not passed to the factory.
	/// </summary>
	private static bool TryParseUnsealedArrayShapeRemains(ref CompoundLexer lexer, FactoryData factory)
	{
		var state = lexer.State;
		lexer.TryConsume(TypeNameToken.Whitespace, out _);

		if (lexer.TryConsume(TypeNameToken.LT, out var _)
			&& TryParseTypeNameUnion(ref lexer, factory, out TElement keyType)) // string|int
		{
			//optional value type
			if (lexer.TryConsume(TypeNameToken.COMMA, out _))
			{
				lexer.TryConsume(TypeNameToken.Whitespace, out _);

				if (TryParseTypeNameUnion(ref lexer, factory, out TElement valueType)
					&& lexer.TryConsume(TypeNameToken.GT, out _))
				{
					return true;
				}
			}
			else if (lexer.TryConsume(TypeNameToken.GT, out var end2))
			{
				return true;
			}
		}

		lexer.State = state;
		return false;
	}

	/// <summary>
	/// Parses "?: Type" or ": Type" after a shape key. The optional '?' is consumed without
	/// changing the entry. Quotes are trimmed from the key, so "'foo'" is stored as foo.
	/// </summary>
	private static bool TryParseArrayShapeEntryType(ref CompoundLexer lexer, FactoryData factory, ReadOnlySpan<char> name, Span nameSpan, out NameElementPair<TElement> entry)
	{
		var state = lexer.State;
		lexer.TryConsume(TypeNameToken.QUESTION, out _);

		if (lexer.TryConsume(TypeNameToken.COLON, out _))
		{
			lexer.TryConsume(TypeNameToken.Whitespace, out _);
			if (TryParseTypeNameUnion(ref lexer, factory, out var element))
			{
				lexer.TryConsume(TypeNameToken.Whitespace, out _);
				entry = new NameElementPair<TElement>(name.Trim("'\"".AsSpan()).ToString(), nameSpan, element, false, false, false);
				return true;
			}
		}

		lexer.State = state;
		entry = default;
		return false;
	}

	private static bool TryParseIdentifier(ref CompoundLexer lexer, ReadOnlySpan<char> identifier, out TypeNameTokenRef token)
	{
		// Matches an identifier token whose text equals the given text exactly and
		// case-sensitively.
		return lexer.TryConsume(TypeNameToken.Identifier, identifier, out token, StringComparison.Ordinal);
	}

	// TCond: (null is string ? true: 0|5 is 2 ? false : \A)
	private static bool TryParseTCond(ref CompoundLexer lexer, FactoryData factory, out TElement element)
	{
		// The keyword "empty" succeeds with a default element and no type.
		if (TryParseIdentifier(ref lexer, "empty".AsSpan(), out _))
		{
			element = default;
			return true;
		}

		return TryParseTypeNameUnion(ref lexer, factory, out element);
	}

	/// <summary>
	/// Parses "? T : F" with whitespace, comments or newlines allowed between parts. Both branches
	/// are required, or State is restored.
	/// </summary>
	private static bool TryParseConditionalValues(ref CompoundLexer lexer, FactoryData factory, out TElement @true, out TElement @false)
	{
		var state = lexer.State;
		ConsumeWsWithLineBreak(ref lexer);

		if (lexer.TryConsume(TypeNameToken.QUESTION, out _))
		{
			ConsumeWsWithLineBreak(ref lexer);

			if (TryParseTypeNameUnion(ref lexer, factory, out @true))
			{
				ConsumeWsWithLineBreak(ref lexer);

				if (lexer.TryConsume(TypeNameToken.COLON, out _))
				{
					ConsumeWsWithLineBreak(ref lexer);

					if (TryParseTypeNameUnion(ref lexer, factory, out @false))
					{
						ConsumeWsWithLineBreak(ref lexer);
						return true;
					}
				}
			}
		}

		lexer.State = state;
		@false = @true = default;
		return false;
	}

	/// <summary>
	/// Reads '=', '&lt;' or '&gt;' followed by an optional '='. "==" spans both signs and "&lt;"
	/// spans one. A single "=" leaves end at -1, so start &lt; end fails and State is restored.
	/// </summary>
	private static bool TryParseComparisonOperator(ref CompoundLexer lexer, out ReadOnlySpan<char> token)
	{
		var state = lexer.State;
		int start = -1, end = -1;

		if (lexer.TryConsume(TypeNameToken.EQ, out var op))
		{
			start = op.Span.Start;
		}
		else if (lexer.TryConsume(TypeNameToken.LT, out op) || lexer.TryConsume(TypeNameToken.GT, out op))
		{
			start = op.Span.Start;
			end = op.Span.End;
		}

		if (lexer.TryConsume(TypeNameToken.EQ, out op)) // >=, <=, >>=
		{
			end = op.Span.End;
		}

		if (start < end)
		{
			token = lexer.GetTokenValue(PHP.Text.Span.FromBounds(start, end));
			return true;
		}

		lexer.State = state;
		token = ReadOnlySpan<char>.Empty;
		return false;
	}

	/// <summary>
	/// Requires whitespace after "is". The words empty, true and false (the last two
	/// case-insensitively) are taken as a literal. If '|' or '&amp;' follows, the operand is
	/// rewound and parsed as a type condition instead.
	/// </summary>
	private static bool TryParseIsOperand(ref CompoundLexer lexer, FactoryData factory, out TElement? tCondition, out TypeNameTokenRef literal)
	{
		var state = lexer.State;
		tCondition = default;

		if (lexer.TryConsume(TypeNameToken.Whitespace, out _)) // optional whitespace
		{
			var state2 = lexer.State;

			if (
				// literals:
				lexer.TryConsume(TypeNameToken.Identifier, "empty".AsSpan(), out literal, StringComparison.Ordinal) ||
				lexer.TryConsume(TypeNameToken.Identifier, "true".AsSpan(), out literal, StringComparison.OrdinalIgnoreCase) ||
				lexer.TryConsume(TypeNameToken.Identifier, "false".AsSpan(), out literal, StringComparison.OrdinalIgnoreCase))
			{
				if (lexer.TryConsume(TypeNameToken.PIPE, out _) ||
					lexer.TryConsume(TypeNameToken.AMP, out _))
				{
					// base union or intersection
					lexer.State = state2;
				}
				else
				{
					return true;
				}
			}

			literal = default;
			// On this path, the result depends on TryParseTCond. A failed type parse here does not
			// rewind the whitespace consumed above.
			return TryParseTCond(ref lexer, factory, out tCondition);
		}

		literal = default;
		lexer.State = state;
		return false;
	}

	/// <summary>
	/// Parses "$var is T ? A : B" or "$var == literal ? A : B" inside parentheses. The '$' is
	/// optional. EvaluateCondition is called before the branches are parsed, and its result is
	/// passed to ConditionalReturn. Any failure restores State so the caller can try a plain union.
	/// </summary>
	private static bool TryParseConditionalReturnType(ref CompoundLexer lexer, FactoryData factory, out TElement element)
	{
		var state = lexer.State;

		lexer.TryConsume(TypeNameToken.DOLLAR, out var dollar);
		if (lexer.TryConsume(TypeNameToken.Identifier, out var varia) // ($var is TArg . . .)
		)
		{
			lexer.TryConsume(TypeNameToken.Whitespace, out _);

			// When no '$' was found, dollar is default with an empty span, so the span starts at
			// the identifier.
			PHP.Text.Span varVarSpan = PHP.Text.Span.FromBounds((dollar.Span.Length > 0) ? dollar.Span.Start : varia.Span.Start, varia.Span.End); // include $ for ($vars instanceof TArg)
			var varNameStartPosition = dollar.Span.Length > 0 ? dollar.Span.Start : varia.Span.Start;
			var varName = lexer.GetTokenValue(varVarSpan);

			// "is" operator
			if (TryParseIdentifier(ref lexer, "is".AsSpan(), out _))
			{
				if (TryParseIsOperand(ref lexer, factory, out var cond, out var typetokenref))
				{
					var op = new ConditionOperation<TElement>(
						varName,
						varVarSpan,
						typetokenref.Span.Length > 0 ? "==".AsSpan() : "is".AsSpan(),
						cond,
						typetokenref.Span.Length > 0 ? lexer.GetTokenValue(typetokenref.Span) : default);

					var evaluates = factory.Factory.EvaluateCondition(factory.Argument, op);

					// consume conditional values
					if (TryParseConditionalValues(ref lexer, factory, out var tvalue, out var fvalue))
					{
						// The end is taken from the last consumed token, which may be trailing
						// whitespace eaten by TryParseConditionalValues.
						var positionEnd = lexer.Current.Span.End;

						element = factory.Factory.ConditionalReturn(factory.Argument, Span.FromBounds(varNameStartPosition, positionEnd), op, evaluates, tvalue, fvalue);

						return true;
					}
				}
			}
			else
			{
				// comparison operator
				if (TryParseComparisonOperator(ref lexer, out var compareTokenValue))
				{
					lexer.TryConsume(TypeNameToken.Whitespace, out _);

					// "literal": string/int/float, true, false, empty,...?
					if (lexer.TryConsume(TypeNameToken.NumberLiteral, out var cond) ||
						lexer.TryConsume(TypeNameToken.StringLiteral, out cond) ||
						lexer.TryConsume(TypeNameToken.Identifier, "empty".AsSpan(), out cond, StringComparison.Ordinal) ||
						lexer.TryConsume(TypeNameToken.Identifier, "true".AsSpan(), out cond, StringComparison.OrdinalIgnoreCase) ||
						lexer.TryConsume(TypeNameToken.Identifier, "false".AsSpan(), out cond, StringComparison.OrdinalIgnoreCase) ||
						lexer.TryConsume(TypeNameToken.Identifier, "null".AsSpan(), out cond, StringComparison.OrdinalIgnoreCase)
					)
					{
						if (TryParseConditionalValues(ref lexer, factory, out var tvalue, out var fvalue))
						{
							var valueSpan = lexer.GetTokenValue(cond.Span);

							// (null is string ? true: 0|5 is 2 ? false : \A)
							var op = new ConditionOperation<TElement>(varName, varVarSpan, compareTokenValue, valueSpan);
							var evaluates = factory.Factory.EvaluateCondition(factory.Argument, op);

							var positionEnd = lexer.Current.Span.End;

							element = factory.Factory.ConditionalReturn(factory.Argument, Span.FromBounds(varNameStartPosition, positionEnd), op, evaluates, tvalue, fvalue);
							return true;
						}
					}
				}
			}
		}

		lexer.State = state;
		element = default;
		return false;
	}

	/// <summary>
	/// Returns false for empty input before the factory is checked. A null factory throws
	/// ArgumentNullException. Leading whitespace is skipped, and tokens left after the parsed union
	/// do not change the result.
	/// </summary>
	public static bool Parse(ReadOnlySpan<char> source, ITypeNameFactory<TElement, TArgument> factory, TArgument factoryArgument, out TElement element)
	{
		if (source.IsEmpty)
		{
			element = default;
			return false;
		}

		if (factory == null)
		{
			throw new ArgumentNullException(nameof(factory));
		}

		var lexer = new CompoundLexer(source);

		lexer.TryConsume(TypeNameToken.Whitespace, out _);

		var result = TryParseTypeNameUnion(ref lexer, new FactoryData
		{
			Factory = factory,
			Argument = factoryArgument
		}, out element);

		lexer.Dispose();

		return result;
	}

	/// <summary>
	/// Buffers tokens from TypeNameLexer in a pooled list so that resetting the index replays
	/// earlier tokens without lexing them again.
	/// </summary>
	private ref struct CompoundLexer
	{
		private TypeNameLexer lexer;

		/// <summary>
		/// Null only after Dispose. MoveNext then throws ObjectDisposedException.
		/// </summary>
		private List<TypeNameTokenRef>? tokens;

		/// <summary>
		/// Index of the current token, with -1 before the first token.
		/// </summary>
		private int index;

		public int State
		{
			get => index;
			set
			{
				// Only -1 through Count-1 are accepted as restore points.
				if (value < -1 || value >= tokens!.Count)
				{
					throw new ArgumentOutOfRangeException(nameof(value));
				}

				index = value;
			}
		}

		public CompoundLexer(ReadOnlySpan<char> source)
		{
			lexer = new TypeNameLexer(source);
			tokens = ObjectPool.ListPool<TypeNameTokenRef>.Allocate();
			index = -1;
		}

		public TypeNameTokenRef Current
		{
			get
			{
				// Outside the buffered range, Current is the default token, with kind default and
				// an empty span.
				if (index < 0 || index >= tokens!.Count)
				{
					return default;
				}

				return tokens[index];
			}
		}

		public ReadOnlySpan<char> GetTokenValue(Span span) => lexer.GetTokenValue(span);

		public void Reset()
		{
			index = -1;
		}

		/// <summary>
		/// Within the buffer, only the index moves. At the buffer's end, one token is pulled from
		/// the underlying lexer and appended. Past the end of input, the index is clamped to Count
		/// and false is returned.
		/// </summary>
		public bool MoveNext()
		{
			if (tokens == null)
			{
				throw new ObjectDisposedException(nameof(tokens));
			}

			index++;
			if (index < tokens.Count)
			{
				return true;
			}

			if (index == tokens.Count)
			{
				if (lexer.MoveNext())
				{
					tokens.Add(new TypeNameTokenRef
					{
						Token = lexer.CurrentToken,
						Span = lexer.CurrentTokenSpan
					});

					return true;
				}

				return false;
			}

			index = tokens.Count;

			return false;
		}

		/// <summary>
		/// Peeks at the next token's kind without consuming it. It returns default at end of input.
		/// </summary>
		public TypeNameToken Lookup()
		{
			var state = State;
			var token = MoveNext() ? Current.Token : default;
			State = state;
			return token;
		}

		/// <summary>
		/// Advances one token and keeps it only if its kind matches. Whitespace is a token of its
		/// own, so callers must consume it explicitly.
		/// </summary>
		public bool TryConsume(TypeNameToken token, out TypeNameTokenRef @ref)
		{
			int state = State;

			if (MoveNext() && Current.Token == token)
			{
				@ref = Current;
				return true;
			}

			State = state;
			@ref = default;
			return false;
		}

		public bool TryConsume(TypeNameToken token, ReadOnlySpan<char> value, out TypeNameTokenRef @ref, StringComparison comparison = StringComparison.Ordinal)
		{
			int state = State;

			// Both kind and text must match; otherwise the position before the call is restored.
			if (TryConsume(token, out @ref) && GetTokenValue(@ref.Span).Equals(value, comparison))
			{
				return true;
			}

			State = state;
			@ref = default;
			return false;
		}

		public void Dispose()
		{
			lexer = default;
			// Returns the buffer to the pool; any later MoveNext throws.
			ObjectPool.ListPool<TypeNameTokenRef>.Free(tokens!);
			tokens = null;
			index = -1;
		}
	}
}
