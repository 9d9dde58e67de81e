using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Text;
using System.Diagnostics;
using System;

namespace Renvilia.PHP.CodeSense.Parser.Rules
{
	[DebuggerDisplay("{Span} {QualifiedName}")]
	internal sealed class QualifiedNameInfo
	{
		/// <summary>
		/// Name, Class, Class::Method, Function name.
		/// </summary>
		public QualifiedName QualifiedName;

		/// <summary>
		/// Qualified name span.
		/// </summary>
		public Span Span;

		/// <summary>
		/// Unqualified name (rightmost name) span.
		/// </summary>
		public Span NameSpan;

		public QualifiedNameInfo(QualifiedName qname, Span span, Span nameSpan)
		{
			this.QualifiedName = qname;
			this.Span = span;
			this.NameSpan = nameSpan;
		}

		public QualifiedNameInfo(int position)
		{
			Span = NameSpan = new Span(position, 0);
			QualifiedName = new QualifiedName(Name.EmptyBaseName, Name.EmptyNames);
		}

		#region Object Overrides

		public override string/*!*/ ToString()
		{
			return QualifiedName.ToString();
		}

		#endregion
	}

	/// <summary>
	/// Detection parsing method-call, def. class, function-call and others.
	/// </summary>
	/// <example>
	/// $abc->def()
	/// ClassName::method()
	/// function()
	/// x instanceof ClassName
	/// (instance of ClassName)x
	/// \abc\ns\ClassName::method(...)
	/// MF_TEXT3
	/// Predecessor Description
	/// self::_factory(self::MF_TEXT3, REQUIREMENT_ALTERNATE);
	///             ^- index
	/// </example>
	/// <remarks>
	/// Detect function call, method call (object), method call (class), class name.
	/// Result is example above is QualifiedNameInfo with detection for:
	///   method call (class)
	///   <convensions!>[static]Class::method
	/// </remarks>
	internal sealed class QualifiedNameRule : BaseRule
	{
		private static void LazyAdd(ref List<Name> list, Name value)
		{
			if (list == null) list = new List<Name>();
			list.Add(value);
		}

		private static bool IsNonStringFQNToken(TokenInfo t)
		{
			switch (t.Token)
			{
				case Tokens.T_EVAL:
				case Tokens.T_PRINT:
				case Tokens.T_PUBLIC:
				case Tokens.T_PROTECTED:
				case Tokens.T_PRIVATE:
				case Tokens.T_ABSTRACT:
				case Tokens.T_FINAL:
				case Tokens.T_STATIC:
				case Tokens.T_VAR:
				case Tokens.T_ELSEIF:
				case Tokens.T_ECHO:
				case Tokens.T_DO:
				case Tokens.T_WHILE:
				case Tokens.T_FOREACH:
				case Tokens.T_FUNCTION:
				case Tokens.T_USE:
				case Tokens.T_GLOBAL:
				case Tokens.T_CLASS:
				case Tokens.T_TRAIT:
				case Tokens.T_INTERFACE:
				case Tokens.T_LIST:
				case Tokens.T_ARRAY:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Detect a qualified name before index.
		/// </summary>
		public override bool TryParse(Parser parser, ref int index, out object value)
		{
			// move if BackwardsMore index is at the start of the token:
			while (parser[index].IsWhitespace && index > 0) --index;

			var startPos = Span.Invalid;
			int pos = -1;
			List<Name> names = null;
			bool expectIdentifier = true;
			// Lets a leading '\' be taken on the first token even when an identifier was expected,
			// for a name that ends in a separator.
			bool firstIteration = true; // previous two are tokens are expected

			for (; ; )
			{
				var token = parser[index];

				// 'namespace' can only start a relative name, so the scan ends there.
				if (expectIdentifier && token.Token == Tokens.T_NAMESPACE) // namespace
				{
					LazyAdd(ref names, new Name(parser.GetTokenText(token)));

					if (!startPos.IsValid) startPos = token.Span;
					pos = index;

					break;
				}
				else if (
					expectIdentifier && (   // "<identifier>"
						token.Token == Tokens.T_STRING ||

						// "<keyword>" which can be used as class/function name
						token.Token == Tokens.T_EVAL || token.Token == Tokens.T_INCLUDE ||
						token.Token == Tokens.T_INCLUDE_ONCE || token.Token == Tokens.T_REQUIRE ||
						token.Token == Tokens.T_REQUIRE_ONCE || token.Token == Tokens.T_PUBLIC ||
						token.Token == Tokens.T_PROTECTED || token.Token == Tokens.T_PRIVATE ||
						token.Token == Tokens.T_ABSTRACT || token.Token == Tokens.T_LOGICAL_AND ||
						token.Token == Tokens.T_LOGICAL_XOR || token.Token == Tokens.T_LOGICAL_OR ||
						token.Token == Tokens.T_ARRAY || token.Token == Tokens.T_CLASS ||
						token.Token == Tokens.T_CLASS_C || token.Token == Tokens.T_TRAIT ||
						token.Token == Tokens.T_TRAIT_C || token.Token == Tokens.T_FUNCTION ||
						token.Token == Tokens.T_METHOD_C || token.Token == Tokens.T_LINE ||
						token.Token == Tokens.T_FILE || token.Token == Tokens.T_DIR ||
						token.Token == Tokens.T_NS_C || token.Token == Tokens.T_ENDFOR ||
						token.Token == Tokens.T_ENDFOREACH || token.Token == Tokens.T_ENDIF ||
						token.Token == Tokens.T_ENDSWITCH || token.Token == Tokens.T_ENDWHILE ||
						token.Token == Tokens.T_CALLABLE || token.Token == Tokens.T_MATCH)
					)
				{
					LazyAdd(ref names, new Name(parser.GetTokenText(token)));
					expectIdentifier = false;
					if (!startPos.IsValid)
						startPos = token.Span;
					pos = index;
				}
				else if ((!expectIdentifier || firstIteration) && token.Token == Tokens.T_NS_SEPARATOR)
				{
					expectIdentifier = true;
					if (!startPos.IsValid)
						startPos = new Span(token.Span.End, 0);
					pos = index;

					// A trailing separator adds an empty last part, so "A\" is read as namespace A
					// with an empty short name.
					if (firstIteration) LazyAdd(ref names, new Name(string.Empty));
				}
				// whitespace, comment, punctuation
				else if (token.Category == TokenCategory.TriviaToken || token.Category == TokenCategory.PunctuationToken)
				{
					// ok
				}
				else
				{
					break;
				}

				firstIteration = false;

				--index;
			}

			// check correctness:
			if (
				names == null ||
				names.Count == 0 ||
				pos == -1 ||
				IsNonStringFQNToken(parser[pos]))
			{
				value = null;
				return false;
			}

			// Parts were gathered right to left; reversing puts the leftmost namespace first.
			names.Reverse();

			// The flag is still set when the leftmost token was a separator, marking a fully
			// qualified name such as "\A\B".
			bool hasSrv = expectIdentifier;
			index = pos - 1;

			Name? shortname = names.Last();
			names.RemoveLast();

			var qname = new QualifiedName(shortname.Value, names.ToArray(), hasSrv);
			var e = parser[pos].Span;

			// Runs from the leftmost token to the rightmost part; for "\A\B" Span covers all of it
			// and NameSpan is "B".
			value = new QualifiedNameInfo(qname, Span.FromBounds(e.Start, startPos.End), startPos);

			return true;
		}
	}
}
