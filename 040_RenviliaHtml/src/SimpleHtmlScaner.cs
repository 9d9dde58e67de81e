using System;
using System.Linq;

using Renvilia.PHP.Text;

namespace Renvilia.Html
{
    /// <summary>
    /// A <c>simplified</c> <c>HTML</c> scanner.
    /// It is suppose to be used by the editor outlining.
    /// </summary>
    /// <remarks>It is <b>not</b> suppose to be used by compilers!</remarks>
    public class SimpleHtmlScaner
    {
        #region Char literals

        const char StartTag = '<';
        const char EndTag = '>';
        const char ClosingTagSign = '/';
        const char ExclamationMark = '!';
        const char Dash = '-';
        const char DoubleQuot = '"';
        const char Quot = '\'';
        const char Equal = '=';

        #endregion

        #region HtmlToken

        public struct HtmlToken
        {
            public Span Span;
            public HtmlTokenCategory Category;

            public HtmlToken(HtmlTokenCategory category, int start, int length)
            {
                Category = category;
                Span = new Span(start, length);
            }
        }

        #endregion

        #region HtmlState

        public enum HtmlState
        {
            OutOfTag,
            InTag,
            TagName,
            Comment,
            AttributeValueStart,
            AttributeValue,
            SingleQuotAttributeValue,
            ScriptInTag,
            ScriptAttributeValueStart,
            ScriptAttributeValue,
            ScriptInside,
            TagNameWithSPrefix,
            ClosingTagName,
            CData,
            AttributeBeforeEqual,
            NoQuoteAttributeValue,
            ScriptAttributeBeforeEqual
        }

        #endregion

        #region HtmlTokenCategory

        public enum HtmlTokenCategory
        {
            None,
            Comment,
            ScriptCode,
            StyleCode,
            AttributeName,
            AttributeValue,
            TagName,
            Tags,
            StartTag,
            EndTag,
            ClosingTagSign,
            Text,
            Unknown,
            CData,
            Operator,
            InTagWhitespace,
            /// <summary>The <c>&lt;!DOCTYPE ...&gt;</c> declaration.</summary>
            DoctypePreamble,
            /// <summary>The opening quote of an attribute value.</summary>
            AttributeValueStart,
            /// <summary>The closing quote of an attribute value.</summary>
            AttributeValueEnd,

            // names the language server (052) uses for the categories above
            OpenTag = StartTag,
            TagAttributeName = AttributeName,
            WhiteSpace = InTagWhitespace,
            InTagText = Text,
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Source which should be scanned.
        /// </summary>
        private string source;

        /// <summary>
        /// Start offset.
        /// </summary>
        private int sourceFrom;

        /// <summary>
        /// End offset.
        /// </summary>
        private int sourceTo;

        /// <summary>
        /// Inner state.
        /// </summary>
        private HtmlState innerState;

        /// <summary>
        /// Source file offset. Used when tokenizing a substring, to produce tokens corresponding to the whole text. 
        /// </summary>
        private int offset;

        /// <summary>
        /// Is a special tag - like script or style.
        /// </summary>
        private bool specialTag;

        /// <summary>
        /// Char index in the source.
        /// </summary>
        private int index;

        /// <summary>
        /// Start of the current token.
        /// </summary>
        private int start;

        #endregion

        /// <summary>
        /// Reads the next character <strong>and moves index by one step</strong>.
        /// </summary>
        private int Read()
        {
            // -1 marks the end. Reads stop at sourceTo, not at the string length, so a substring
            // range can be scanned.
            if (index >= sourceTo) return -1;
            return source[index++];
        }

        /// <summary>
        /// <strong>DOES NOT</strong> move the index!
        /// Moves to the next character.
        /// </summary>
        /// <returns>The next character.</returns>
        private int Peek()
        {
            if (index >= sourceTo) return -1;
            return source[index];
        }

        /// <summary>
        /// Skip <paramref name="n"/> characters.
        /// </summary>
        /// <param name="n">Amount of characters to be skiped.</param>
        private void Skip(int n = 1)
        {
            index += n;
        }

        /// <summary>
        /// Moves index by one char if <see cref="Peek"/> matches <paramref name="c"/>.
        /// </summary>
        /// <param name="c">Char which should match.</param>
        /// <returns><c>True</c> if file pointer has been moved, otherwise <c>false</c>.</returns>
        private bool Read(int c)
        {
            if (Peek() == c)
            {
                Skip(1);
                return true;
            }
            return false;
        }

        private bool ReadStrInternal(string str, int start)
        {
            return ReadStrInternal(str.AsSpan(start));
        }

        private bool ReadStrInternal(ReadOnlySpan<char> str)
        {
            // The length check keeps the span inside sourceTo, and the comparison is ordinal, so
            // tag matching is case-sensitive: "SCRIPT" is not treated as special.
            if (index + str.Length <= sourceTo && source.AsSpan(index, str.Length).Equals(str, StringComparison.Ordinal))
            {
                Skip(str.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves index by len(<paramref name="str"/>) chars if <see cref="Peek"/> matches <paramref name="str"/>.
        /// </summary>
        /// <param name="str">String which should match.</param>
        /// <returns><c>True</c> if file pointer has been moved, otherwise <c>false</c>.</returns>
        private bool Read(string str)
        {
            return ReadStrInternal(str, 0);
        }

        /// <summary>
        /// Moves index backwards.
        /// </summary>
        /// <param name="n">Amount of chars to be moved.</param>
        private void Back(int n = 1)
        {
            // Back does not check bounds. Every caller steps back only over characters that have
            // just been read.
            index -= n;
        }

        #region Properties

        /// <summary>
        /// Gets value indicating whether any tokens are available.
        /// </summary>
        public bool TokensAvailable
        {
            get
            {
                int c = Peek();
                // The index is compared with sourceTo, not the string length, so a set Index
                // beyond the range also counts as finished.
                if (c == -1) return false;
                return true;
            }
        }

        /// <summary>
        /// Gets or sets internal state of scanning.
        /// </summary>
        public HtmlState State
        {
            get
            {
                return innerState;
            }

            set
            {
                innerState = value;
            }
        }

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }

        #endregion

        /// <summary>
        /// Initializes a element which should be scanned.
        /// </summary>
        /// <param name="data">Text which should be scanned.</param>
        /// <param name="offset">
        /// Offset which will be added to all tokens in <see cref="GetNextToken"/>.
        /// This is basically for syncing with the visual studio.
        /// </param>
        public SimpleHtmlScaner Initialize(string data, int offset)
        {
            // The whole string is scanned. The state is not reset, so a caller that resumes can
            // set State before scanning.
            return Initialize(data, 0, data.Length, offset);
        }

        /// <summary>
        /// Initializes a element which should be scanned.
        /// </summary>
        /// <param name="source">Text which should be scanned.</param>
        /// <param name="sourceFrom">Start offset.</param>
        /// <param name="sourceTo">End offset.</param>
        /// <param name="offset">
        /// Offset which will be added to all tokens in <see cref="GetNextToken"/>.
        /// This is basically for syncing with the visual studio.
        /// </param>
        public SimpleHtmlScaner Initialize(string source, int sourceFrom, int sourceTo, int offset)
        {
            this.offset = offset;
            ResetSource(source, sourceFrom, sourceTo);
            return this;
        }

        /// <summary>
        /// Reads and returns the next token.
        /// </summary>
        /// <returns>New token.</returns>
        public HtmlToken GetNextToken()
        {
            return ParseHtml();
        }

        /// <summary>
        /// Resets the input source.
        /// </summary>
        /// <param name="source">New inout source.</param>
        /// <param name="from">Start offset.</param>
        /// <param name="to">End offset.</param>
        private void ResetSource(string source, int from, int to)
        {
            // A null source becomes an empty string, but sourceTo is kept as given, so Read still
            // relies on sourceTo being within the string.
            this.source = source ?? string.Empty;
            sourceFrom = from;
            sourceTo = to;

            // Set index and start
            start = from;
            index = from;
        }

        #region Internals

        /// <summary>
        /// Main parse function.
        /// </summary>
        /// <param name="tryAgain">If should try to read next token when failed to read in the first time.</param>
        /// <returns>New token.</returns>
        private HtmlToken ParseHtml(bool tryAgain = true)
        {
            HtmlTokenCategory type = HtmlTokenCategory.Unknown;
            start = index;

            // Script states are folded into their plain counterparts here and restored after
            // parsing, so each Parse method only handles plain states while specialTag carries the
            // script or style context across calls.
            switch (innerState)
            {
                case HtmlState.ScriptInTag:
                    specialTag = true;
                    innerState = HtmlState.InTag;
                    break;
                case HtmlState.ScriptAttributeValue:
                    specialTag = true;
                    innerState = HtmlState.AttributeValue;
                    break;
                case HtmlState.ScriptAttributeValueStart:
                    specialTag = true;
                    innerState = HtmlState.AttributeValueStart;
                    break;
                case HtmlState.ScriptAttributeBeforeEqual:
                    specialTag = true;
                    innerState = HtmlState.AttributeBeforeEqual;
                    break;
                default:
                    specialTag = false;
                    break;
            }

            switch (innerState)
            {
                case HtmlState.InTag:
                    type = ParseInTag();
                    break;
                case HtmlState.OutOfTag:
                    type = ParseOutsideOfTag();
                    break;
                case HtmlState.TagName:
                case HtmlState.ClosingTagName:
                    type = ParseTagName();
                    break;
                case HtmlState.Comment:
                    type = ParseComment();
                    break;
                case HtmlState.AttributeValueStart:
                    type = ParseAttributeValueStart();
                    break;
                case HtmlState.AttributeValue:
                    type = ParseAttributeValue();
                    break;
                case HtmlState.AttributeBeforeEqual:
                    type = ParseAttributeBeforeEqual();
                    break;
                case HtmlState.SingleQuotAttributeValue:
                    type = ParseSingleQuotAttributeValue();
                    break;
                case HtmlState.NoQuoteAttributeValue:
                    type = ParseNoQuoteAttributeValue();
                    break;
                case HtmlState.ScriptInside:
                    type = ParseScriptInside();
                    break;
                case HtmlState.TagNameWithSPrefix:
                    type = ParseTagNameWithSPrefix();
                    break;
                case HtmlState.CData:
                    type = ParseCData();
                    break;
                default:
                    break;
            }

            // Once a script or style tag reaches OutOfTag, the state becomes ScriptInside, so the
            // body is scanned as raw content until a closing script or style tag appears.
            if (specialTag)
            {
                switch (innerState)
                {
                    case HtmlState.InTag:
                        innerState = HtmlState.ScriptInTag;
                        break;
                    case HtmlState.AttributeValue:
                        innerState = HtmlState.ScriptAttributeValue;
                        break;
                    case HtmlState.AttributeValueStart:
                        innerState = HtmlState.ScriptAttributeValueStart;
                        break;
                    case HtmlState.OutOfTag:
                        innerState = HtmlState.ScriptInside;
                        break;
                    case HtmlState.AttributeBeforeEqual:
                        innerState = HtmlState.ScriptAttributeBeforeEqual;
                        break;
                }
            }

            // When the first pass consumes nothing, the state it left behind gets one more pass;
            // tryAgain is false on that pass, so an empty token can still be returned, and
            // recursion never goes deeper than one level.
            if (start == index && tryAgain == true)
                return ParseHtml(false);

            // offset moves token positions into the coordinates of the whole text, while lengths
            // stay unchanged; with offset 100 and start 5, the span begins at 105.
            return new HtmlToken(type, offset + start, index - start);
        }

        /// <summary>
        /// Parses attribute before equal frase and after that sets
        /// inner state to <see cref="HtmlState.AttributeValueStart"/> state.
        /// </summary>
        /// <returns>Type of parsed token.</returns>
        private HtmlTokenCategory ParseAttributeBeforeEqual()
        {
            if (Read('>'))
            {
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.EndTag;
            }

            if (Read("/>"))
            {
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.EndTag;
            }

            var c = Peek();
            if (char.IsWhiteSpace((char)c))
                return ParseSpaces(ref c);

            // Skips whitespace that comes before the next character. '=' is put back and switches
            // to AttributeValueStart; anything else starts a new attribute under ParseInTag.
            do
            {
                c = Read();
                // Goes here in case: <div class
                if (c == -1) return HtmlTokenCategory.Text;
                // If there is an equal sign after...
                if (c == '=')
                {
                    // move back and decide what come next.
                    innerState = HtmlState.AttributeValueStart;
                    Back();
                    return HtmlTokenCategory.Text;
                }
            } while (Char.IsWhiteSpace((char)c)); // No equal sign after and no attribute, its InTag state
        
            // The rest is handed to ParseInTag right away, so this token runs from the whitespace
            // into the next attribute name.
            innerState = HtmlState.InTag;
            Back();
            return ParseInTag();
        }

        /// <summary>
        /// Parses the Tag. This method parse for ex.:
        /// <c>...test class="test87 error_message" hello="witcher"...</c>
        /// </summary>
        /// <returns>Type of parsed token.</returns>
        private HtmlTokenCategory ParseInTag() // inside <ExampleTag
        {
            if (Read('>'))
            {
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.EndTag;
            }

            if (Read("/>"))
            {
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.EndTag;
            }

            if (Read("</"))
            {
                innerState = HtmlState.ClosingTagName;
                return HtmlTokenCategory.ClosingTagSign;
            }

            var c = this.Peek();
            if (Char.IsWhiteSpace((char)c))
                return ParseSpaces(ref c);

            do
            {
                c = this.Read();

                switch (c)
                {
                    // <TAG/>
                    case '/':
                        if (Read('>'))
                        {
                            // For "attr/>" only "attr" is returned, and "/>" stays to be read as
                            // EndTag.
                            Back(2);
                            return HtmlTokenCategory.AttributeName;
                        }
                        // A '/' not followed by '>' is part of the attribute name.
                        continue;

                    // SAMPLE<br<
                    case '<':
                        // A stray '<' inside a tag ends the tag, and the text before it is
                        // returned.
                        innerState = HtmlState.OutOfTag;
                        Back();
                        return HtmlTokenCategory.Text;

                    // </TAG>
                    case '>':
                        Back();
                        return HtmlTokenCategory.AttributeName;

                    // attr1="value1" attr2='value2'
                    case '=':
                        innerState = HtmlState.AttributeValueStart;
                        Back();
                        return HtmlTokenCategory.AttributeName;

                    // goes here in case: <div bla>text</div
                    // we've kinda jumped over the state bcs it breaks the flow.
                    case -1:
                        return HtmlTokenCategory.AttributeName;
                }
            } // Here we have something like <div bla    >
            while (!Char.IsWhiteSpace((char)c));
            // After a name comes whitespace, so AttributeBeforeEqual checks whether an '=' follows
            // it.
            innerState = HtmlState.AttributeBeforeEqual;
            Back();
            return HtmlTokenCategory.AttributeName;
        }

        /// <summary>
        /// Parses spaces until non whitespace is foudn or string is empty.
        /// </summary>
        /// <param name="c">
        /// In/Out parameter. In case of empty string <paramref name="c"/> will be -1,
        /// otherwise first non whitespace char.
        /// </param>
        /// <returns>Always <see cref="HtmlTokenCategory.InTagWhitespace"/></returns>
        private HtmlTokenCategory ParseSpaces(ref int c)
        {
            // The token always holds at least one character, since the caller has already peeked
            // whitespace.
            do
            {
                c = Read();
                if (c == -1) return HtmlTokenCategory.InTagWhitespace;
            }
            while (Char.IsWhiteSpace((char)c));
            Back();
            return HtmlTokenCategory.InTagWhitespace;
        }

        /// <summary>
        /// Parses start of the attribute value. This is after attribute name is parsed.
        /// This is just helper method which parses this given string: <c>="value"</c>
        /// according to where the <c>"</c>/<c>'</c> is.
        ///
        /// In normal case it should stop exactly on second <c>"</c>, but there may be
        /// some spaces between <c>"</c>-s, so it's why parsing can be triggered.
        /// </summary>
        /// <returns>Type of token which was parsed.</returns>
        private HtmlTokenCategory ParseAttributeValueStart()
        {
            var c = 0;

            do
            {
                c = this.Read();

                switch (c)
                {
                    // We got to the end of text.
                    case -1: return HtmlTokenCategory.AttributeValue;

                    // We have attribute="value" without any spaces.
                    case DoubleQuot:
                        innerState = HtmlState.AttributeValue;
                        return ParseAttributeValue();
                    // attribute="valueWithoutSpacesAndNoQuotes"
                    // OR there's just this after the space:  attribute= 
                    case Equal:
                        // The '=' becomes its own Operator token and the state is unchanged, so
                        // the next call reads the value after it.
                        return HtmlTokenCategory.Operator;

                    // We have attribute='value' without any spaces.
                    case Quot:
                        innerState = HtmlState.SingleQuotAttributeValue;
                        return ParseSingleQuotAttributeValue();
                }
            }
            // Here we have something like attribute= "
            while (Char.IsWhiteSpace((char)c));

            // Unless we have our attibute in quotes, we handle it the other way.
            innerState = HtmlState.NoQuoteAttributeValue;
            return ParseNoQuoteAttributeValue();
        }

        private HtmlTokenCategory ParseNoQuoteAttributeValue() // attribute=valueWithoutQuotes
        {
            var c = -1;
            do
            {
                c = Read();
                // We got to the end of the text.
                if (c == -1) return HtmlTokenCategory.AttributeValue;
            } while (!Char.IsWhiteSpace((char)c) && c != EndTag);
            // Found whitespace or the end of the tag, get back.
            innerState = HtmlState.InTag;
            // The character is left unread so ParseInTag can return it as InTagWhitespace or EndTag.
            Back();
            return HtmlTokenCategory.AttributeValue;
        }


        /// <summary>
        /// Parses attribute value in case that it has double quots.
        /// For ex.: <c>class="golf mike"</c>
        /// </summary>
        /// <returns>Type of parsed element.</returns>
        private HtmlTokenCategory ParseAttributeValue() // attribute="value"
        {
            int c = -1;
            do
            {
                c = Read();
                // We got to the end of text.
                if (c == -1) return HtmlTokenCategory.AttributeValue;
            } while (c != DoubleQuot || Read(DoubleQuot));
            innerState = HtmlState.InTag; // Either we are at the end of the attribute OR at the end of the tag.
            return HtmlTokenCategory.AttributeValue;
        }

        /// <summary>
        /// Parses attribute value in case that has single quots.
        /// For ex.: <c>class='golf mike'</c>
        /// </summary>
        /// <returns>Type of parsed element.</returns>
        private HtmlTokenCategory ParseSingleQuotAttributeValue()
        {
            var c = -1;
            do
            {
                c = Read();
                // We got to the end of text.
                if (c == -1) return HtmlTokenCategory.AttributeValue;
            } while (c != Quot || Read(Quot));
            innerState = HtmlState.InTag;
            return HtmlTokenCategory.AttributeValue;
        }

        /// <summary>
        /// Helper method. Parses not only tagname, but this is special case for tags 
        /// which starts with <c>s</c>. To finish it.
        /// </summary>
        /// <returns>Parsed element.</returns>
        private HtmlTokenCategory ParseTagNameWithSPrefix()
        {
            // script - OR -  style - START
            if (Read("cript") || Read("tyle"))
            {
                specialTag = true;
                innerState = HtmlState.InTag;
                return HtmlTokenCategory.TagName;
            }
            // ignoreS stops ParseTagName from sending the tag back to this method, which would
            // otherwise recurse without end.
            return ParseTagName(true);
        }

        /// <summary>
        /// Parses tag name.
        /// </summary>
        /// <param name="ignoreS"><c>True</c> if element name shouldn't start with <c>s</c>, otherwise <c>false</c>.</param>
        /// <returns>Parsed element.</returns>
        private HtmlTokenCategory ParseTagName(bool ignoreS = false)
        {
            var c = Read();
            if (c == '>')
            {
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.EndTag;
            }

            if (c == '<')
            {
                if (Read('/'))
                {
                    return HtmlTokenCategory.ClosingTagSign;
                }
                return HtmlTokenCategory.StartTag;
            }

            // Whitespace right after "<" means there is no tag name. The text up to the next '<'
            // is returned as Text, or up to '>', left unread, as Unknown.
            if (Char.IsWhiteSpace((char)c))
            {
                do
                {
                    c = Read();
                    if (c == -1) return HtmlTokenCategory.Unknown;
                    if (c == '>')
                    {
                        Back();
                        return HtmlTokenCategory.Unknown;
                    }
                } while (c != '<');
                Back();
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.Text;
            }

            // Script - OR - Style ~ start
            if (!ignoreS && c == 's' && innerState != HtmlState.ClosingTagName)
            {
                return ParseTagNameWithSPrefix();
            }

            do
            {
                c = Read();
                if (c == -1)
                {
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }

                if (Char.IsWhiteSpace((char)c) )
                {
                    Back();
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }

                if (c == '/')
                {
                    if (Read('>'))
                    {
                        // Stepping back over "/>" leaves it for ParseInTag, which returns it as
                        // EndTag.
                        Back(2);
                        innerState = HtmlState.InTag;
                        return HtmlTokenCategory.TagName;
                    }
                    continue;
                }

                if (c == '>')
                {
                    Back();
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }

                if (c == '<')
                {
                    break;
                }

            } while (true);

            // <TAG ... < This case
            Back();
            innerState = HtmlState.OutOfTag;
            return HtmlTokenCategory.TagName;
        }
        
        /// <summary>
        /// Parses script inside (or css inside).
        /// </summary>
        /// <returns>
        /// <see cref="HtmlTokenCategory.Text"/>
        /// or start of script tag (<see cref="HtmlTokenCategory.StartTag"/>) if ends in script section.
        /// </returns>
        private HtmlTokenCategory ParseScriptInside()
        {
            // Read('<') keeps its character even when '/' does not follow, so a '<' consumed here
            // is never rescanned by the loop below.
            if (Read('<') && Read('/') && Read('s'))
            {
                if (Read("cript"))
                {
                    // Stepping back over "</script" lets ParseOutsideOfTag emit "<" as StartTag
                    // and then "/" as ClosingTagSign; clearing specialTag keeps the state from
                    // going back to ScriptInside.
                    Back("</script".Length);
                    specialTag = false;
                    return ParseOutsideOfTag();
                }
                if (Read("tyle"))
                {
                    // The closing style tag is handled the same way as the closing script tag
                    // above.
                    Back("</style".Length);
                    specialTag = false;
                    return ParseOutsideOfTag();
                }
            }

            int c;
            // Ignore everything until '<'
            do
            {
                c = Read();
                if (c == -1) return HtmlTokenCategory.Text;
            } while (c != '<');

            // Check "</script" OR "</style"
            if (Read('/') && Read('s'))
            {
                // The code before the closing tag is this token; the closing tag is left for the
                // next call, which takes the branch above.
                if (Read("cript"))
                {
                    Back("</script".Length);
                    return HtmlTokenCategory.Text;
                }
                if (Read("tyle"))
                {
                    Back("</style".Length);
                    return HtmlTokenCategory.Text;
                }
            }

            // The script body is returned in chunks that each end at the next '<' that does not
            // begin a closing script or style tag.
            return HtmlTokenCategory.Text;
        }

        /// <summary>
        /// Parses out of tag context.
        /// </summary>
        /// <returns>Parsed type.</returns>
        private HtmlTokenCategory ParseOutsideOfTag()
        {
            int c;

            // Next context is context after HTML tag
            if (Read('<'))
            {
                switch (c = Read())
                {
                        // COMMENT - START
                    case '!':
                        if (Read(Dash) && Read(Dash))
                        {
                            innerState = HtmlState.Comment;
                            return ParseComment();
                        }
                        else if (Read("[CDATA["))
                        {
                            // Only "<!" is consumed and "[CDATA[" is put back, so this StartTag
                            // token covers two characters and the CData token begins at the
                            // bracket.
                            Back("[CDATA[".Length);
                            innerState = HtmlState.CData;
                            return HtmlTokenCategory.StartTag;
                        }
                        // Comment - END
                        break;

                    case '/':
                        innerState = HtmlState.ClosingTagName;
                        return HtmlTokenCategory.ClosingTagSign;
                    // A lone "<" at the end of input still gives StartTag and moves to TagName.
                    case -1:
                        break;
                    default:
                        // The tag name's first character is put back so ParseTagName reads it; for
                        // "<div" the StartTag token is "<" alone.
                        Back(1);
                        break;
                }
                innerState = HtmlState.TagName;
                return HtmlTokenCategory.StartTag;
            }
            else
            {
                do
                {
                    c = Read();
                    if (c == -1) return HtmlTokenCategory.Text;
                } while (c != '<');
                Back(1);
                return HtmlTokenCategory.Text;
            }
        }

        /// <summary>
        /// Parses comment.
        /// </summary>
        /// <returns>Parsed type.</returns>
        private HtmlTokenCategory ParseComment()
        {
            int c;
            do
            {
                c = Read();
                if (c == -1) return HtmlTokenCategory.Comment;
                // "-->"
            } while (c != Dash || (!this.Read(Dash) || !this.Read('>')));
            innerState = HtmlState.OutOfTag;
            return HtmlTokenCategory.Comment;
        }

        /// <summary>
        /// Parses CDATA.
        /// </summary>
        /// <returns>Parsed type.</returns>
        private HtmlTokenCategory ParseCData()
        {
            int c;
            do
            {
                c = Read();
                if (c == -1) return HtmlTokenCategory.CData;
                // "]]>"
            } while (c != ']' || (!Read(']') || !Read('>')));
            // Stepping back one leaves '>' unread, so ParseInTag returns it next as an EndTag in
            // the InTag state.
            Back();
            innerState = HtmlState.InTag;
            return HtmlTokenCategory.CData;
        }

        #endregion
    }
}
