/*
 * Defines the Smarty lexer contract and a hand-written scanner that splits one string into tokens
 * on demand. Start sets the text and position. Each GetNextToken call skips whitespace, picks the
 * token kind from the current character, stores the token's span in _token and moves _position
 * past it. GetTokenPosition and GetTokenText read that last span, and yyless lets subclasses
 * rewind the position for look-ahead.
 */
using System;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Editor.Smarty
{
	/// <summary>
	/// Interface representing a Smarty lexer.
	/// </summary>
	public interface ISmartyLexer
	{
		/// <summary>
		/// Start lexing with default parameters.
		/// </summary>
		void Start(string text, int pos);

		/// <summary>
		/// Gets the next token.
		/// </summary>
		SmartyTokens GetNextToken();

		/// <summary>
		/// Returns the current token position.
		/// </summary>
		Span GetTokenPosition();

		string GetTokenText();
	}

	public class SmartySimpleLexer : ISmartyLexer
	{
		protected string _text = string.Empty;
		protected int _position;

		protected Span _token = Span.Invalid;

		#region Static Utilities

		public static bool IsWhitespace(char chr)
		{
			return chr == ' ' || chr == '\t' || chr == '\r' || chr == '\n';
		}

		public static bool IsDigit(char chr)
		{
			return chr >= '0' && chr <= '9';
		}

		private static bool IsHexDigit(char chr)
		{
			return IsDigit(chr) || (chr >= 'a' && chr <= 'f') || (chr >= 'A' && chr <= 'F');
		}

		public static bool IsAlphaNumeric(char chr)
		{
			return (chr >= 'a' && chr <= 'z') ||
				(chr >= 'A' && chr <= 'Z') ||
				(chr >= '0' && chr <= '9') ||
				chr == '_';
		}

		private static bool IsString(char chr)
		{
			return chr == '"' || chr == '`' || chr == '\'';
		}

		private static bool IsComment(string text)
		{
			// The whole text counts as a comment when it starts and ends with '*'; a single "*"
			// satisfies both checks.
			return text.Length > 0 && text[0] == '*' && text[text.Length - 1] == '*';
		}

		private static bool IsDelimiter(char chr)
		{
			// Any character that is neither whitespace nor an ASCII letter, digit or underscore,
			// including non-ASCII letters, becomes a one-character Delimiter.
			return !IsWhitespace(chr) && !IsAlphaNumeric(chr);
		}

		#endregion

		public static string TokenToString(SmartyTokens token)
		{
			switch (token)
			{
				case SmartyTokens.Delimiter:
					return "Delimiter";
				case SmartyTokens.Type:
					return "Type";
				case SmartyTokens.Operator:
					return "Operator";
				case SmartyTokens.LogicOperator:
					return "LogicOperator";
				case SmartyTokens.Keyword:
					return "Keyword";
				case SmartyTokens.ModifierKeyword:
					return "ModifierKeyword";
				case SmartyTokens.Variable:
					return "Variable";
				case SmartyTokens.String:
					return "String";
				case SmartyTokens.Number:
					return "Number";
				case SmartyTokens.Comment:
					return "Comment";
				case SmartyTokens.Identifier:
					return "Identifier";
				case SmartyTokens.End:
					return "End";
				default:
					// Values outside the listed tokens throw instead of returning a name.
					throw new InvalidOperationException("Unknown token.");
			}
		}

		/// <summary>
		/// Start lexing with default parameters.
		/// </summary>
		public void Start(string text, int pos)
		{
			_text = text;
			_position = pos;
			_token = Span.Invalid;
		}

		private SmartyTokens ProcessString(char terminal)
		{
			// An unterminated string runs to the end of the text. A backslash consumes the next
			// character, so in 'a\'b' the escaped quote does not close the string and the token is
			// six characters long.
			var pos = this._position + 1 /* Skip Terminal */;

			// Read until terminal (skipping escape sequences)
			while (pos < _text.Length && _text[pos] != terminal)
			{
				// Skip escaped characters
				if (_text[pos++] == '\\' && pos < _text.Length)
				{
					pos++;
				}
			}

			// Include ending 
			if (pos < _text.Length)
			{
				pos++;
			}

			_token = new Span(this._position, pos - _position);
			_position = pos;

			return SmartyTokens.String;
		}

		private SmartyTokens ProcessText(int startPos, Func<char, bool> selector, SmartyTokens token)
		{
			var pos = startPos;

			// Read while the selector matches
			while (pos < _text.Length && selector(_text[pos]))
			{
				pos++;
			}

			// The span starts at _position, not startPos, so a skipped prefix such as "$" or "0x"
			// stays in the token; a lone "$" gives a one-character Variable.
			_token = new Span(_position, pos - _position);
			_position = pos;

			return token;
		}

		private SmartyTokens ProcessNumber()
		{
			// Check for hex format
			if (_position + 1 < _text.Length)
			{
				if (_text[_position + 1] == 'x' || _text[_position + 1] == 'X')
				{
					return this.ProcessText(_position + 2, IsHexDigit, SmartyTokens.Number);
				}
			}

			return this.ProcessText(_position, IsDigit, SmartyTokens.Number);
		}

		private SmartyTokens ProcessDelimiter()
		{
			this._token = new Span(_position, 1);
			_position++;
			return SmartyTokens.Delimiter;
		}

		private SmartyTokens ProcessComment()
		{
			// The comment spans the whole text, and moving to its end makes the next call return
			// End.
			this._token = new Span(0, this._text.Length);
			this._position = this._text.Length;
			return SmartyTokens.Comment;
		}

		protected void yyless(int pos)
		{
			_position = pos;
		}

		/// <summary>
		/// Gets the next token.
		/// </summary>
		public virtual SmartyTokens GetNextToken()
		{
			// Skip whitespace
			while (_position < _text.Length && IsWhitespace(_text[_position]))
			{
				_position++;
			}

			this._token = Span.Invalid;

			// End leaves _token invalid, and further calls keep returning End.
			if (_position >= _text.Length)
			{
				return SmartyTokens.End;
			}

			// Template comment
			if (_position == 0 && IsComment(_text))
			{
				return ProcessComment();
			}

			// Read string token
			if (IsString(_text[_position]))
			{
				return ProcessString(_text[_position]);
			}

			// Must be preceded by $
			if (_text[_position] == '$')
			{
				return ProcessText(_position + 1, IsAlphaNumeric, SmartyTokens.Variable);
			}

			if (_text[_position] == '0')
			{
				return ProcessNumber();
			}

			if (IsDigit(_text[_position]))
			{
				return ProcessText(_position, IsDigit, SmartyTokens.Number);
			}

			// Digits are handled above, so identifiers begin with a letter or underscore; "12ab"
			// yields Number "12" then Identifier "ab".
			if (IsAlphaNumeric(_text[_position]))
			{
				return ProcessText(_position, IsAlphaNumeric, SmartyTokens.Identifier);
			}

			return ProcessDelimiter();
		}

		/// <summary>
		/// Returns the current token position.
		/// </summary>
		public virtual Span GetTokenPosition()
		{
			return this._token;
		}

		/// <summary>
		/// Return current token
		/// </summary>
		public string GetTokenText()
		{
			// The text is empty when there is no current token, such as before the first read or
			// after End.
			if (!_token.IsValid)
			{
				return string.Empty;
			}

			return _text.Substring(_token.Start, _token.Length);
		}
	}

}
