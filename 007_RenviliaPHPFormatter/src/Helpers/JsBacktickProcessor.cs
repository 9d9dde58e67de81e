namespace Renvilia.PHP.Formatter.Helpers
{
    /// <summary>
    /// Parser of single quotes strings and JavaScript ``.
    /// The parser generates a list of three possible types: Text, BacktickString and Unknown.
    /// 
    /// Text it is the parsed text that is not and does not contain backticks (``) or string literals including interpolations.
    /// BacktickString is a string interpolation or a backtick string delimiter (`).
    /// Unknown is a string literal.
    /// </summary>
    public class JsBacktickProcessor
    {
        /// <summary>
        /// Span is already shifted by the offset given to Initialize, so it is a position in the
        /// whole file, not in the local string.
        /// </summary>
        public struct JavascriptToken
        {
            /// <summary>Parsed token span.</summary>
            public Renvilia.PHP.Text.Span Span;
            /// <summary>JavaScript category.</summary>
            public JavascriptTokenCategory Category;

            public JavascriptToken(JavascriptTokenCategory category, int start, int length)
            {
                Category = category;
                Span = new PHP.Text.Span(start, length);
            }
        }

        const char Backtick = '`';
        const char EscapeChar = '\\';
        /// <summary>
        /// -1 cannot collide with any char value, which is why Read and Peek return int.
        /// </summary>
        const int EOF = -1;

        string source;
        int sourceFrom;
        int sourceTo;
        JavascriptState innerState;
        int offset;
        int interpolationDepth;
        int braces;
        readonly System.Collections.Generic.Stack<int> outerBraces = new System.Collections.Generic.Stack<int>();
        int stringQuoteChar;
        int index;
        int start;

        private int Read()
        {
            // sourceTo is an exclusive end index; reading never goes past it even if the string is
            // longer.
            if (index >= sourceTo)
                return EOF;

            return source[index++];
        }

        private int Peek()
        {
            if (index >= sourceTo)
                return EOF;

            return source[index];
        }

        private void Skip(int n) => index += n;

        private void Skip() => Skip(1);

        private void Back() => index--;

        private void Back(int n) => index -= n;

        /// <summary>
        /// True while unread characters remain before sourceTo.
        /// </summary>
        public bool TokensAvailable => Peek() != EOF;

        /// <summary>
        /// State is settable so a caller can resume scanning across separate source chunks, e.g. a
        /// template literal that spans several pieces.
        /// </summary>
        public JavascriptState State
        {
            get => innerState;
            set => innerState = value;
        }

        public int Index
        {
            get => index;
            set => index = value;
        }

        /// <summary>
        /// Set the current source that is been analyzed with the offset.
        /// </summary>
        /// <param name="data">Local text that correspond to the file position.</param>
        /// <param name="offset">Correspond to the starting position of the text.</param>
        /// <returns>The same instance.</returns>
        public JsBacktickProcessor Initialize(string data, int offset = 0)
        {
            return Initialize(data, 0, data.Length, offset);
        }

        /// <summary>
        /// Set the current source that is been analyzed with the offset.
        /// </summary>
        /// <param name="source">Local text that correspond to the file position.</param>
        /// <param name="sourceFrom">Initial index of the analysis string.</param>
        /// <param name="sourceTo">Last index of the analysis string.</param>
        /// <param name="offset">Correspond to the starting position of the text.</param>
        /// <returns>The same instance.</returns>
        public JsBacktickProcessor Initialize(string source, int sourceFrom, int sourceTo, int offset)
        {
            this.offset = offset;

            ResetSource(source, sourceFrom, sourceTo);

            return this;
        }

        /// <summary>
        /// Get the next javascript token to be analyzed.
        /// </summary>
        /// <returns>Parsed token with information about range and the category.</returns>
        public JavascriptToken GetNextToken() => ParseJavascript();

        private void ResetSource(string source, int from, int to)
        {
            // A null source is treated as empty, so Read sees EOF at once when from and to are 0.
            this.source = source ?? string.Empty;
            this.sourceFrom = from;
            this.sourceTo = to;

            this.start = from;
            this.index = from;
        }

        /// <summary>
        /// State changes can leave a zero-length token, e.g. an interpolation that ends right at
        /// its closing brace. One retry in the new state avoids returning an empty token; a second
        /// empty result is returned as is.
        /// </summary>
        private JavascriptToken ParseJavascript(bool tryAgain = true)
        {
            var category = JavascriptTokenCategory.Unknown;
            start = index;

            switch (innerState)
            {
                case JavascriptState.OutOfString:
                    category = ParseOutOfString();
                    break;

                case JavascriptState.InBacktickString:
                    if (interpolationDepth > 0)
                    {
                        // Inside ${...} the text is an expression, not template text, so it is
                        // scanned by different rules.
                        category = ParseInInterpolationExpression();
                    }
                    else
                    {
                        category = ParseInBacktickString();
                    }
                    break;

                case JavascriptState.InString:
                    category = ParseInString();
                    break;

                default:
                    throw new System.InvalidOperationException($"Unknown state: {innerState}");
            }
            if (start == index && tryAgain)
            {
                return ParseJavascript(false);
            }
            else
            {
                return new JavascriptToken(category, offset + start, index - start);
            }
        }

        /// <summary>
        /// Reads up to and including an opening backtick. When no backtick is left, the rest is
        /// returned as Text.
        /// </summary>
        private JavascriptTokenCategory ParseOutOfString()
        {
            int nextChar;
            do
            {
                nextChar = Read();
                if (nextChar == EOF) return JavascriptTokenCategory.Text;
            }
            while (nextChar != Backtick);

            if (index - 1 > start)
            {
                // Plain code precedes the backtick; return it alone and leave the backtick for the next token.
                Back();
                return JavascriptTokenCategory.Text;
            }

            innerState = JavascriptState.InBacktickString;

            return JavascriptTokenCategory.BacktickString;
        }

        private JavascriptTokenCategory ParseInString()
        {
            while (true)
            {
                int nextChar = Read();
                // At EOF the state stays InString, so the next chunk continues inside the string
                // literal.
                if (nextChar == EOF) return JavascriptTokenCategory.BacktickString;

                if (nextChar == EscapeChar)
                {
                    // Escaping char
                    Skip();
                }
                else if (nextChar == stringQuoteChar)
                {
                    break;
                }
            }

            // Quoted strings only occur inside an interpolation here, so scanning goes back to the
            // template state, where interpolationDepth sends it to the expression parser.
            innerState = JavascriptState.InBacktickString;

            return JavascriptTokenCategory.BacktickString;
        }

        private JavascriptTokenCategory ParseInBacktickString()
        {
            while (true)
            {
                int nextChar = Read();
                if (nextChar == EOF)
                {
                    innerState = JavascriptState.InBacktickString;

                    return JavascriptTokenCategory.BacktickString;
                }

                if (nextChar == EscapeChar)
                {
                    // Escaping char
                    Skip();
                }
                else if (nextChar == '$' && Peek() == '{')
                {
                    // Skips the '{' of "${". braces counts plain braces nested within this
                    // interpolation only.
                    Skip();
                    braces = 0;
                    interpolationDepth++;

                    // The token ends right after "${", so the expression starts as a new token.
                    return JavascriptTokenCategory.BacktickString;
                }
                else if (nextChar == Backtick)
                    break;
            }

            innerState = JavascriptState.OutOfString;

            return JavascriptTokenCategory.BacktickString;
        }

        /// <summary>
        /// Scans an interpolation expression while tracking nested braces, nested "${" and quoted
        /// strings. It returns at a quote, at the closing '}' of the outer interpolation, or at a
        /// backtick.
        /// </summary>
        private JavascriptTokenCategory ParseInInterpolationExpression()
        {
            while (true)
            {
                int nextChar = Read();
                if (nextChar == EOF)
                {
                    return JavascriptTokenCategory.BacktickString;
                }

                if (nextChar == EscapeChar)
                {
                    // Escaping char
                    Skip();
                }
                else if (nextChar == '\'' || nextChar == '"')
                {
                    // Embracing char
                    innerState = JavascriptState.InString;
                    stringQuoteChar = nextChar;

                    return JavascriptTokenCategory.BacktickString;
                }
                else if (nextChar == '$' && Peek() == '{')
                {
                    Skip();
                    // Nested interpolation saves the outer brace count and starts at 0; the
                    // outer count is restored when the nested level closes.
                    outerBraces.Push(braces);
                    braces = 0;
                    interpolationDepth++;
                }
                else if (nextChar == '{')
                {
                    braces++;
                }
                else if (nextChar == '}')
                {
                    // A '}' first closes a plain brace and only closes an interpolation level when
                    // none are open.
                    if (braces > 0)
                    {
                        braces--;
                        continue;
                    }

                    interpolationDepth--;
                    if (interpolationDepth != 0)
                    {
                        braces = outerBraces.Count > 0 ? outerBraces.Pop() : 0;
                        continue;
                    }

                    // The state stays InBacktickString; with depth back at 0, the next call scans
                    // template text.
                    return JavascriptTokenCategory.BacktickString;
                }
                else if (nextChar == Backtick)
                {
                    // End of interpolation expression
                    break;
                }
            }

            return JavascriptTokenCategory.BacktickString;
        }

        public enum JavascriptState
        {
            OutOfString,
            InBacktickString,
            InString,
        }

        public enum JavascriptTokenCategory
        {
            /// <summary>Unknown state.</summary>
            None,
            /// <summary>Category of either the bacstick string delimiter (`) or a interpolation inside of the backtick string.</summary>
            BacktickString,
            /// <summary>Category of raw data of a backtick string or a comment.</summary>
            Text,
            /// <summary>Category of normal string literals.</summary>
            Unknown,
        }
    }
}
