/*
 * Turns a stream of PHP tokens, fed in traversal order through ConsumeToken, into formatted source
 * text in a StringBuilder. Spaces, line breaks and four-space indentation are chosen from the
 * current token and the two before it. Alongside the text it keeps two maps: SpanMapping links
 * each token's source span, or that of its enclosing expression or statement, to where its text
 * lands in the output, and Lines keeps, for each output line, the source offset of its first
 * positioned token. Reset must run before the first token, since the initial line counter of -1
 * would make the Lines lookup index out of range; the last two tokens are not cleared by Reset.
 */
using Renvilia.PHP.Formatter.Helpers;

using Renvilia.PHP.Formatter.Visitor;

using Renvilia.PHP.Syntax;

using Renvilia.PHP.Syntax.Ast;

using Renvilia.PHP.Text;

using System.Collections.Generic;


using System.Text;



namespace Renvilia.Twig.Parser.Compiler

{
	/// <summary>

	/// Generates output source code based on a tree traversal.

	/// </summary>

	internal class TwigTokenComposer : ITokenComposer

	{

		#region Consts



		/// <summary>
		/// Spaces per indentation level; Deindent removes exactly this many characters.
		/// </summary>
		private const int IndentMultiplier = 4;



		#endregion



		#region Fields and Properties



		/// <summary>
		/// Prefix written at the start of the output by the constructor and again by every Reset.
		/// </summary>
		private string _initialString = string.Empty;

		private StringBuilder _builder = new StringBuilder();

		/// <summary>
		/// Index of the output line being written: -1 until Reset sets it, then advanced by every
		/// newline appended.
		/// </summary>
		private int _line = -1;

		private bool _isEcho;



		/// <summary>

		/// Composed source code.

		/// </summary>

		public string SourceCode => _builder.ToString();



		/// <summary>

		/// A mapping for spans in the original source and the target string.

		/// </summary>

		public TwigSpanMapping SpanMapping => _spanMapping;

		private TwigSpanMapping _spanMapping = new TwigSpanMapping();



		/// <summary>

		/// Context of the generator.

		/// </summary>

		private ITreeContext _context;



		/// <summary>

		/// Length of the identation in number of whitespaces.

		/// </summary>

		private int IndentLiength => _indent * IndentMultiplier;



		/// <summary>

		/// Code indentation.

		/// </summary>

		private int _indent;



		/// <summary>
		/// For each output line, the source start offset of the first token with a valid span
		/// written on it, or -1 when there is none.
		/// </summary>
		private List<int> _lines = new List<int>();



		public List<int> Lines => _lines;



		#endregion



		/// <summary>

		/// Creates a token composer.

		/// </summary>

		/// <param name="context">Context.</param>

		/// <param name="initialCode">Initial string of the token composer, used for example to keep the same indentation as the original code.</param>

		public TwigTokenComposer(ITreeContext context, string initialCode = "")

		{

			_context = context;

			// The initial code is kept so that Reset can put it back after clearing the builder.
			_builder.Append(_initialString = initialCode);

		}



		/// <summary>
		/// Starts a new composition at indentation level indent, with line numbering beginning at
		/// lines: Lines is pre-filled with that many -1 entries, so lines = 3 gives [-1, -1, -1]
		/// and the first token fills index 3. The first line's indentation is written immediately.
		/// </summary>
		public void Reset(int indent, int lines) 

		{

			_indent = indent;

			_builder.Clear();

			_builder.Append(_initialString);



			_line = lines;

			_lines.Clear();

			for (int i = 0; i < _line; i++)

			{

				_lines.Add(-1);

			}



			Indent();

		}



		protected void ConsumeToken(Tokens token, Span position) => ConsumeToken(token, TokenFacts.GetTokenText(token), position);



		static bool IsOperator(Tokens token)

		{

			return token == Tokens.T_EXCLAM ||

					token == Tokens.T_DOUBLE_QUOTES ||

					token == Tokens.T_PERCENT ||

					token == Tokens.T_MUL ||

					token == Tokens.T_PLUS ||

					token == Tokens.T_MINUS ||

					token == Tokens.T_DOT ||

					token == Tokens.T_SLASH ||

					token == Tokens.T_COLON ||

					token == Tokens.T_LGREATER ||

					token == Tokens.T_EQ ||

					token == Tokens.T_GREATER ||

					token == Tokens.T_QUESTION ||

					token == Tokens.T_AT ||

					token == Tokens.T_CARET ||

					token == Tokens.T_PIPE ||

					token == Tokens.T_TILDE ||

					token == Tokens.T_DOUBLE_ARROW ||

					token == Tokens.T_PLUS_EQUAL ||

					token == Tokens.T_MINUS_EQUAL ||

					token == Tokens.T_MUL_EQUAL ||

					token == Tokens.T_DIV_EQUAL ||

					token == Tokens.T_CONCAT_EQUAL ||

					token == Tokens.T_MOD_EQUAL ||

					token == Tokens.T_AND_EQUAL ||

					token == Tokens.T_OR_EQUAL ||

					token == Tokens.T_XOR_EQUAL ||

					token == Tokens.T_SL_EQUAL ||

					token == Tokens.T_SR_EQUAL ||

					token == Tokens.T_POW_EQUAL ||

					token == Tokens.T_COALESCE ||

					token == Tokens.T_BOOLEAN_OR ||

					token == Tokens.T_BOOLEAN_AND ||

					token == Tokens.T_IS_EQUAL ||

					token == Tokens.T_IS_NOT_EQUAL ||

					token == Tokens.T_IS_IDENTICAL ||

					token == Tokens.T_IS_NOT_IDENTICAL ||

					token == Tokens.T_SPACESHIP ||

					token == Tokens.T_IS_SMALLER_OR_EQUAL ||

					token == Tokens.T_IS_GREATER_OR_EQUAL ||

					token == Tokens.T_SL ||

					token == Tokens.T_SR ||

					token == Tokens.T_INC ||

					token == Tokens.T_DEC ||

					token == Tokens.T_INT_CAST ||

					token == Tokens.T_DOUBLE_CAST ||

					token == Tokens.T_STRING_CAST ||

					token == Tokens.T_ARRAY_CAST ||

					token == Tokens.T_OBJECT_CAST ||

					token == Tokens.T_BOOL_CAST ||

					token == Tokens.T_UNSET_CAST ||

					token == Tokens.T_POW ||

					token == Tokens.T_OBJECT_OPERATOR ||

					token == Tokens.T_DOUBLE_COLON ||

					token == Tokens.T_NS_SEPARATOR ||

					token == Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG ||

					token == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG;

		}



		/// <summary>

		/// Writes composed <paramref name="text"/> to the output.

		/// </summary>

		/// <param name="token">Token.</param>

		/// <param name="text">Text to write.</param>

		public void ConsumeToken(Tokens token, string text, Span position)

		{

			// A leading public is dropped while both remembered tokens still hold their default
			// value, as they do before the first token after construction.
			if (token == Tokens.T_PUBLIC && _lastToken == default(Tokens) && _prelastToken == default(Tokens))

			{

				return;

			}



			int startOfToken = position.IsValid ? position.Start : -1;

			// Makes sure Lines has a slot for the current line: with Count 3 and _line 5, -1 is
			// added at 3 and 4 and then this token's start at 5. An existing slot is filled only
			// while it is still -1, so the first positioned token on a line wins.
			if (_lines.Count <= _line)

			{

				while (_lines.Count < _line)
				{
					_lines.Add(-1);
				}

				_lines.Add(startOfToken);

			}

			else if (_lines[_line] < 0)

			{

				_lines[_line] = startOfToken;

			}



			switch (token)

			{

				// Visibility modifiers begin on a new line, unless they directly follow a comment
				// or an opening brace, which already ended the line.
				case Tokens.T_PUBLIC:

				case Tokens.T_PROTECTED:

				case Tokens.T_PRIVATE:

					if (_lastToken != Tokens.T_COMMENT && _lastToken != Tokens.T_LBRACE)

					{

						IndentAddLine();

					}

					break;

			}



			bool prelastIsOperator = IsOperator(_prelastToken);

			bool lastIsOperator = IsOperator(_lastToken);

			bool tokenIsOperator = IsOperator(token);



			// An opening brace goes on its own line at the current indentation. A closing brace
			// first takes one level off the indentation already written for its line.
			if (token == Tokens.T_LBRACE)

			{

				AddStatementEnd();

			}

			else if (token == Tokens.T_RBRACE)

			{

				Deindent();

			}

			else if (prelastIsOperator && lastIsOperator && _lastToken != Tokens.T_EXCLAM)

			{

				// For two operators in a row, a space is inserted two characters before the end of
				// the output, and none is added before the current token.
				_builder.Insert(_builder.Length - 2, ' ');

			} 

			else

			{

				// A space goes before an operator, after a binary operator, after a comma unless a
				// closing parenthesis follows, and before instanceof. It never goes next to :: or
				// -> or after !. An operator right after ( or , is treated as unary and gets no
				// space after it.
				if ((tokenIsOperator && token != Tokens.T_EXCLAM && !lastIsOperator ||

					lastIsOperator && _lastToken != Tokens.T_NS_SEPARATOR && _prelastToken != Tokens.T_LPAREN && _prelastToken != Tokens.T_COMMA ||

					token == Tokens.T_INSTANCEOF || _lastToken == Tokens.T_COMMA && token != Tokens.T_RPAREN) &&

					token != Tokens.T_DOUBLE_COLON && _lastToken != Tokens.T_DOUBLE_COLON && token != Tokens.T_OBJECT_OPERATOR && _lastToken != Tokens.T_OBJECT_OPERATOR &&

					_lastToken != Tokens.T_EXCLAM)

				{

					AddSpace();

				}

				else

				{

					// No space goes before ;, { or }, nor after ;, { or a comment, since those
					// already end or start a line.
					switch (token)

					{

						case Tokens.T_SEMI:

						case Tokens.T_LBRACE:

						case Tokens.T_RBRACE:

							break;



						default:

							if (_lastToken != Tokens.T_SEMI && _lastToken != Tokens.T_LBRACE && _lastToken != Tokens.T_COMMENT)

							{

								// Other tokens are separated by a space unless either side is a
								// bracket, a parenthesis, a dot, :: or ->, the token is a comma,
								// or the previous token is a namespace separator or } or there is
								// none yet. A + - or ! that follows ( or , sticks to the next
								// token. echo, if, elseif, foreach and for keep a space before
								// their parenthesis, and as always gets one.
								if (_lastToken != Tokens.T_LBRACE && _lastToken != Tokens.T_RBRACE &&

									token != Tokens.T_LBRACKET && _lastToken != Tokens.T_LBRACKET &&

									token != Tokens.T_DOT && _lastToken != Tokens.T_DOT &&

									_lastToken != Tokens.T_NS_SEPARATOR &&

									token != Tokens.T_RBRACKET && _lastToken != Tokens.T_RBRACKET &&

									_lastToken != default(Tokens) &&

									token != Tokens.T_COMMA &&

									_lastToken != Tokens.T_SEMI &&

									token != Tokens.T_LPAREN && _lastToken != Tokens.T_LPAREN &&

									token != Tokens.T_RPAREN && _lastToken != Tokens.T_RPAREN &&

									token != Tokens.T_DOUBLE_COLON && _lastToken != Tokens.T_DOUBLE_COLON &&

									token != Tokens.T_OBJECT_OPERATOR && _lastToken != Tokens.T_OBJECT_OPERATOR &&

									(

										(_prelastToken != Tokens.T_LPAREN && _prelastToken != Tokens.T_COMMA) ||

										(_lastToken != Tokens.T_PLUS && _lastToken != Tokens.T_MINUS && _lastToken != Tokens.T_EXCLAM)

									) ||

									// Space between a keyword and its parenthesis.

									(token == Tokens.T_LPAREN &&

									(

										_lastToken == Tokens.T_ECHO ||

										_lastToken == Tokens.T_IF ||

										_lastToken == Tokens.T_ELSEIF ||

										_lastToken == Tokens.T_FOREACH ||

										_lastToken == Tokens.T_FOR

									)) ||

									token == Tokens.T_AS)

								{

									AddSpace();

								}

							}

							break;

					}

				}

			}



			// The mapping is recorded before the text is appended, so the target span starts at
			// the current builder length and is text.Length long. The source side prefers the
			// context's Expression, then its Statement, over the token's own span; semicolons and
			// tokens without a valid span get no entry.
			if (startOfToken >= 0 && token != Tokens.T_SEMI)

			{

				var stm = _context.Get<Statement>();

				var expr = _context.Get<Expression>();

				var tokenPosition = expr?.Span ?? stm?.Span ?? position;



				// Store span mapping.

				_spanMapping.AddSpan(tokenPosition, new Span(_builder.Length, text.Length));

			}



			// A comment that does not follow a line end gets indentation written in front of it.
			if (token == Tokens.T_COMMENT &&

				_lastToken != Tokens.T_SEMI &&

				_lastToken != Tokens.T_LBRACE &&

				_lastToken != Tokens.T_RBRACE)

			{

				Indent();

			}



			_builder.Append(text);

			// Multi-line text such as a comment advances the line counter by each newline it
			// contains.
			_line += text.CharsCount('\n');



			switch (token)

			{

				case Tokens.T_SEMI:

				case Tokens.T_LBRACE:

				case Tokens.T_RBRACE:

				// After ;, { or }, and after such a comment, the line is ended and the next one
				// indented. { adds a level and } removes one, so a } at indent 2 is written at 4
				// spaces and leaves the next line at 4.
				case Tokens.T_COMMENT when _lastToken != Tokens.T_SEMI && _lastToken != Tokens.T_LBRACE && _lastToken != Tokens.T_RBRACE:

					_indent += (token == Tokens.T_RBRACE ? -1 : (token == Tokens.T_LBRACE ? 1 : 0));

					AddStatementEnd();

					break;

				default:

					// A comment right after ;, { or } already sits on a fresh indented line, so
					// only a newline follows it, with no indentation written.
					if (token == Tokens.T_COMMENT)

					{

						AddLine();

					}

					break;

			}



			PushToken(token);

			_isEcho = token == Tokens.T_ECHO;

		}



		private void AddLine()

		{

			_line++;

			_builder.Append('\n');

		}



		private void Indent()

		{

			_builder.Append(' ', IndentLiength);

		}



		/// <summary>
		/// Removes one level's worth of characters from the end, on the assumption that they are
		/// indentation just written by Indent.
		/// </summary>
		private void Deindent()

		{

			_builder.Remove(_builder.Length - IndentMultiplier, IndentMultiplier);

		}



		/// <summary>
		/// Breaks the line in front of the trailing indentation run, so the next token still lands
		/// indented, but on a new line.
		/// </summary>
		private void IndentAddLine()

		{

			_line++;

			_builder.Insert(_builder.Length - IndentLiength, '\n');

		}

		/// <summary>
		/// Reverses IndentAddLine: removes the character just before the indentation run and moves
		/// the line counter back.
		/// </summary>
		private void IndentRemoveLine()

		{

			_line--;

			_builder.Remove(_builder.Length - IndentLiength - 1, 1);

		}



		private void RemoveIndent()

		{

			_builder.Remove(_builder.Length - IndentLiength, IndentLiength);

		}



		private void RemoveLast()

		{

			_builder.Remove(_builder.Length - 1, 1);

		}



		private void AddSpace()

		{

			_builder.Append(' ');

		}



		/// <summary>
		/// A newline followed by indentation for the current level, used after statement ends and
		/// before opening braces.
		/// </summary>
		private void AddStatementEnd()

		{

			AddLine();

			Indent();

		}



		/// <summary>
		/// The two most recent tokens, shifted by PushToken after each write; ConsumeToken's
		/// spacing and line rules read them.
		/// </summary>
		private Tokens _prelastToken;

		private Tokens _lastToken;



		private void PushToken(Tokens token)

		{

			_prelastToken = _lastToken;

			_lastToken = token;

		}

	}

}
