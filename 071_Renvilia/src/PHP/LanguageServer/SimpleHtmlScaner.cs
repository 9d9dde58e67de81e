/*
 * Splits HTML text into categorized tokens with a resumable state machine: tags, attribute names
 * and values, comments, CDATA, text, and script or style bodies. Initialize sets the buffer and a
 * base offset. Each GetNextToken call then dispatches on the current HtmlState to one Parse
 * method, which consumes characters, may change the state and returns a category. The token spans
 * from where the call began to where reading stopped. Initialize leaves the state untouched, so a
 * construct left open at the end of one buffer continues in the next. Script and style tags are
 * tracked through the Script states and the specialTag flag, so their bodies come out as text
 * until the matching closing tag.
 */
using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LanguageServer
{
	/// <summary>
    /// Limited HTML Scanner.
    /// </summary>
	class SimpleHtmlScaner
	{
        const char StartTag = '<';
        const char EndTag = '>';
        const char ClosingTagSign = '/';
        const char ExclamationMark = '!';
        const char Dash = '-';
        const char DoubleQuot = '"';
        const char Quot = '\'';
        const char Equal = '=';
        string data;
        /// <summary>
        /// Current parser state. It survives Initialize calls and is exposed through State, so a
        /// caller can resume scanning in a later buffer.
        /// </summary>
        HtmlState innerState;
        /// <summary>
        /// Added to every token start, so spans are positions in a larger text rather than in data.
        /// </summary>
        int offset;
        /// <summary>
        /// True while inside a script or style start tag or its body. ParseHtml derives it from the
        /// Script states before dispatch and uses it afterwards to switch back to a Script state.
        /// </summary>
        bool specialTag;
        /// <summary>
        /// Position of the next character to read; start marks where the current token began and
        /// end is one past the last readable character.
        /// </summary>
        int index;
        int end;
        int start;
        /// <summary>
        /// Returns -1 at the end, which every Parse method uses to stop. Casting -1 to char gives a
        /// non-whitespace character, so whitespace tests also fail at the end.
        /// </summary>
        int Read()
        {
            if (index >= end)
            {
                return -1;
            }
            return data[index++];
        }
        int Peek()
        {
            if (index >= end)
            {
                return -1;
            }
            return data[index];
        }
        void Skip(int n)
        {
            index += n;
        }
        void Skip()
        {
            Skip(1);
        }
        /// <summary>
        /// Consumes c only when it is next, so a failed test leaves the position unchanged.
        /// </summary>
        bool Read(int c)
        {
            if (Peek() == c)
            {
                Skip();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Matches str recursively from position i; if a later character fails, each level backs up
        /// the one it consumed, so either the whole string is read or nothing is. Example:
        /// Read("cript") on "cra" reads c and r, fails on a, then backs up twice to the starting
        /// index.
        /// </summary>
        bool ReadStrInternal(string str, int i)
        {
            if (Read(str[i]))
            {
                if (i == str.Length - 1)
                {
                    return true;
                }
                else if (ReadStrInternal(str, i + 1))
                {
                    return true;
                }
                Back();
            }
            return false;
        }
        bool Read(string str)
        {
            return ReadStrInternal(str, 0);
        }
        /// <summary>
        /// Callers use this to leave a delimiter such as '&gt;' or '&lt;' for the next token to
        /// read.
        /// </summary>
        void Back()
        {
            index--;
        }
        void Back(int n)
        {
            index -= n;
        }
		/// <summary>
		/// Becomes false once the position reaches the end of the current buffer.
		/// </summary>
		public bool TokensAvailable
		{
			get
			{
				if (Peek() == -1)
				{
					return false;
				}
				return true;
			}
		}
        /// <summary>
        /// The span start already includes offset.
        /// </summary>
        public struct HtmlToken
        {
            public Text.Span Span;
            public HtmlTokenCategory Category;
            public HtmlToken(HtmlTokenCategory category, int start, int length)
            {
                Category = category;
                Span = new Text.Span(start, length);
            }
        }
        /// <summary>
        /// ScriptInTag, ScriptAttributeValueStart, ScriptAttributeValue and
        /// ScriptAttributeBeforeEqual mirror the plain states while inside a script or style start
        /// tag; ScriptInside covers the element body.
        /// </summary>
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
        }
		/// <summary>
		/// Lets a caller read the state after one buffer and restore it before the next, since
		/// Initialize keeps it.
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
        /// <summary>
        /// Rewinds to the start of the new buffer but does not reset innerState, so a tag, comment
        /// or value left open carries on.
        /// </summary>
        public void Initialize(string data, int offset)
        {
            this.data = data;
            this.offset = offset;
            InitBufferOps();
            
        }

		public HtmlToken GetNextToken()
        {
            return ParseHtml();
        }
        void InitBufferOps()
        {
            index = 0;
            start = 0;
            end = data.Length;
            
        }
        HtmlToken ParseHtml(bool tryAgain = true)
        {
            HtmlTokenCategory category = HtmlTokenCategory.Unknown;
            start = index;
            // First maps the Script states to their plain counterparts and sets specialTag, so the
            // ordinary parsers also handle script and style tags.
            switch (innerState)
            {
                case HtmlState.ScriptInTag:
                    specialTag = true;
                    innerState = HtmlState.InTag;
                    break;
                case HtmlState.ScriptAttributeValueStart:
                    specialTag = true;
                    innerState = HtmlState.AttributeValueStart;
                    break;
                case HtmlState.ScriptAttributeValue:
                    specialTag = true;
                    innerState = HtmlState.AttributeValue;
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
                    category = ParseInTag();
                    break;
                case HtmlState.OutOfTag:
                    category = ParseOutsideOfTag();
                    break;
                case HtmlState.TagName:
                case HtmlState.ClosingTagName:
                    category = ParseTagName();
                    break;
                case HtmlState.Comment:
                    category = ParseComment();
                    break;
                case HtmlState.AttributeValueStart:
                    category = ParseAttributeValueStart();
                    break;
                case HtmlState.AttributeValue:
                    category = ParseAttributeValue();
                    break;
                case HtmlState.AttributeBeforeEqual:
                    category = ParseAttributeBeforeEqual();
                    break;
                case HtmlState.SingleQuotAttributeValue:
                    category = ParseSingleQuotAttributeValue();
                    break;
                case HtmlState.NoQuoteAttributeValue:
                    category = ParseNoQuoteAttributeValue();
                    break;
                case HtmlState.ScriptInside:
                    category = ParseScriptInside();
                    break;
                case HtmlState.TagNameWithSPrefix:
                    category = ParseTagNameWithSPrefix();
                    break;
                case HtmlState.CData:
                    category = ParseCData();
                    break;
            }
            // Maps the plain state back for a script or style tag. OutOfTag becomes ScriptInside,
            // so after the '>' of a script start tag the body is scanned by ParseScriptInside
            // instead of as HTML.
            if (specialTag)
            {
                switch (innerState)
                {
                    case HtmlState.AttributeValue:
                        innerState = HtmlState.ScriptAttributeValue;
                        break;
                    case HtmlState.InTag:
                        innerState = HtmlState.ScriptInTag;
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
            // workaround for "holes" tokenization. Plus you cannot have empty token
            if (start == index && tryAgain)
            {
                return ParseHtml(false);
            }
            return new HtmlToken(category, offset + start, index - start);

        }
        /// <summary>
        /// Runs after an attribute name ended at whitespace and decides whether a value follows.
        /// </summary>
        HtmlTokenCategory ParseAttributeBeforeEqual()
        {
			if (Read(EndTag))
			{
				innerState = HtmlState.OutOfTag;
				return HtmlTokenCategory.EndTag;
			}
			if (Read("/>"))
			{
				innerState = HtmlState.OutOfTag;
				return HtmlTokenCategory.EndTag;
			}
            int c = Peek();
            if (Char.IsWhiteSpace((char)c))
            {
                return ParseSpaces(ref c);
            }
            else
            {
                // Peek saw a non-whitespace character, so the first read returns it. An '=' is
                // backed up and left for the value parsers. Anything else means the attribute had
                // no value, so it is backed up and ParseInTag reads it as the next attribute name.
                while (true)
                {
                    c = Read();
                    if (c == -1)
                    {
                        return HtmlTokenCategory.Text;
                    }
                    else if (c == Equal)
                    {
                        innerState = HtmlState.AttributeValueStart;
                        Back();
                        return HtmlTokenCategory.Text;
                    }
                    else if(!Char.IsWhiteSpace((char)c))
                    {
                        break;
                    }
                }
                innerState = HtmlState.InTag;
                Back();
                return ParseInTag();
            }
        }
        HtmlTokenCategory ParseInTag()
        {
            if (Read(EndTag))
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
			int c = Peek();
			if (Char.IsWhiteSpace((char)c))
			{
				return ParseSpaces(ref c);
			}
			// Reads an attribute name and backs up the delimiter so the next call sees it. A '/>'
			// backs up two characters and keeps InTag, '=' moves to AttributeValueStart, and
			// whitespace moves to AttributeBeforeEqual. A '<' means the tag was never closed, so
			// the state returns to OutOfTag. Example: for name="x" the token is name and the '='
			// is left.
			while (true)
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.AttributeName;
                }
               
                else if (c == ClosingTagSign && Read(EndTag))
                {
                    Back(2);
                    return HtmlTokenCategory.AttributeName;
                }
                else if (c == EndTag)
                {
                    Back();
                    return HtmlTokenCategory.AttributeName;
                }
                else if (c == Equal)
                {
                    innerState = HtmlState.AttributeValueStart;
                    Back();
                    return HtmlTokenCategory.AttributeName;
                }
                else if (c == StartTag)
                {
                    innerState = HtmlState.OutOfTag;
                    Back();
                    return HtmlTokenCategory.Text;
                }
                else if (Char.IsWhiteSpace((char)c))
                {
                    break;
                }
            }
            innerState = HtmlState.AttributeBeforeEqual;
            Back();
            return HtmlTokenCategory.AttributeName; 
        }
        /// <summary>
        /// Consumes a whitespace run and leaves the following character; c receives the last
        /// character read.
        /// </summary>
        HtmlTokenCategory ParseSpaces(ref int c)
        {
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.InTagWhitespace;
                }
            } while (Char.IsWhiteSpace((char)c));
            Back();
            return HtmlTokenCategory.InTagWhitespace;
        }
        /// <summary>
        /// Leading whitespace is included in the token. A quote opens a quoted value that is read
        /// in this same call, so the value token includes its quotes. An '=' ends the token as an
        /// Operator. Any other character starts an unquoted value and, already read, becomes its
        /// first character.
        /// </summary>
        HtmlTokenCategory ParseAttributeValueStart()
        {  
            while (true)
            {
                int c = Read();
                if(c == -1)
                {
                    return HtmlTokenCategory.AttributeValue;
                }
                else if (c == DoubleQuot)
                {
                    innerState = HtmlState.AttributeValue;
                    return ParseAttributeValue();
                }
                else if (c == Quot)
                {
                    innerState = HtmlState.SingleQuotAttributeValue;
                    return ParseSingleQuotAttributeValue();
                }
                else if (c == Equal)
                {
                    return HtmlTokenCategory.Operator;
                }
                else if (!Char.IsWhiteSpace((char)c))
                {
                    break;
                }
            }
            innerState = HtmlState.NoQuoteAttributeValue;
            return ParseNoQuoteAttributeValue();
        }
        /// <summary>
        /// An unquoted value runs to the next whitespace or the tag end, so "a=b&gt;" takes "b" as
        /// the value and leaves the '&gt;' to end the tag.
        /// </summary>
        HtmlTokenCategory ParseNoQuoteAttributeValue()
        {
            // At the end of data the state stays NoQuoteAttributeValue, so the value continues in
            // the next buffer.
            int c;
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.AttributeValue;

                }
            } while (!Char.IsWhiteSpace((char)c) && c != EndTag);
            innerState = HtmlState.InTag;
            Back();
            return HtmlTokenCategory.AttributeValue;
        }
        /// <summary>
        /// Reads through the closing double quote; a doubled quote is consumed and the value goes
        /// on, so "a""b" is one value. At the end of data the state is kept, so the value continues
        /// in the next buffer.
        /// </summary>
        HtmlTokenCategory ParseAttributeValue()
        {
            int c;
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.AttributeValue;
                }
            } while (c != DoubleQuot || Read(DoubleQuot));

            innerState = HtmlState.InTag;
            return HtmlTokenCategory.AttributeValue;
        }
        /// <summary>
        /// Same scheme as ParseAttributeValue, using single quotes, including the doubled-quote
        /// rule.
        /// </summary>
        HtmlTokenCategory ParseSingleQuotAttributeValue()
        {
            int c;
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.AttributeValue;
                }
            } while (c != Quot || Read(Quot));

            innerState = HtmlState.InTag;
            return HtmlTokenCategory.AttributeValue;
        }
        /// <summary>
        /// Reached after ParseTagName has read 's'. On "cript" or "tyle" it sets specialTag, and
        /// ParseHtml then turns InTag into ScriptInTag. Otherwise ParseTagName resumes with ignoreS
        /// set, so it does not come back here.
        /// </summary>
        HtmlTokenCategory ParseTagNameWithSPrefix()
        {
            //already read <s
            if (Read("cript")) // is script
            {
                specialTag = true;
                innerState = HtmlState.InTag;
                return HtmlTokenCategory.TagName;
            }
            if (Read("tyle")) //is style
            {
                specialTag = true;
                innerState = HtmlState.InTag;
                return HtmlTokenCategory.TagName;
            }
            //is not part of script or style
            return ParseTagName(true);
        }
        /// <summary>
        /// The first character read is checked before the name loop: '&gt;' ends the tag at once,
        /// '&lt;' starts another, and whitespace means no name follows.
        /// </summary>
        HtmlTokenCategory ParseTagName(bool ignoreS = false)
        {
            int c = Read();
            if (c == EndTag)
            {
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.EndTag;
            }
            else if (c == StartTag)
            {
                if (Read(ClosingTagSign))
                {
                    return HtmlTokenCategory.ClosingTagSign;
                }
                return HtmlTokenCategory.StartTag;
            }
            else if (Char.IsWhiteSpace((char)c))
            {
                // Whitespace after '<': text runs to the next '<'. If a '>' comes first it is
                // backed up and Unknown is returned, so the next call, still in the same state,
                // returns the '>' as EndTag.
                while ((c = Read()) != StartTag)
                {
                    if (c == -1)
                    {
                        return HtmlTokenCategory.Unknown;
                    }
                    else if (c == EndTag)
                    {
                        Back();
                        return HtmlTokenCategory.Unknown;
                    }
                }
                Back();
                innerState = HtmlState.OutOfTag;
                return HtmlTokenCategory.Text;
            }
            
            // Closing tags are excluded, so "</script" is read as a plain name and does not
            // re-enter script mode.
            if (!ignoreS && c == 's' && innerState != HtmlState.ClosingTagName)
            {
                return ParseTagNameWithSPrefix();
            }
            // Reads the name up to whitespace, '/>', '>' or the end, backs up the delimiter and
            // moves to InTag; a '<' means the tag was left unclosed, so the state returns to
            // OutOfTag.
            while (true)
            {
                c = Read();
                if (c == -1)
                {
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }
                else if (Char.IsWhiteSpace((char)c))
                {
                    Back();
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }
                else if (c == ClosingTagSign && Read(EndTag))
                {
                    Back(2);
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }
                else if (c == EndTag)
                {
                    Back();
                    innerState = HtmlState.InTag;
                    return HtmlTokenCategory.TagName;
                }
                else if (c == StartTag)
                {
                    break;
                }
            }
            Back();
            innerState = HtmlState.OutOfTag;
            return HtmlTokenCategory.TagName;
        }
        /// <summary>
        /// Reads the body of a script or style element up to "&lt;/script" or "&lt;/style". That
        /// closing text is backed up (8 or 7 characters) and specialTag is cleared, so the state
        /// stays ScriptInside for this token and the next call starts at the closing tag.
        /// </summary>
        HtmlTokenCategory ParseScriptInside()
        {
            //skip start
            if (Read(StartTag) && Read(ClosingTagSign) && Read('s'))
            {
                if (Read("cript"))
                {
                    Back(8);
                    specialTag = false;
                    return ParseOutsideOfTag();
                }
                else if (Read("tyle"))
                {
                    Back(7);
                    specialTag = false;
                    return ParseOutsideOfTag();
                }
            }
            // A '<' that does not begin a closing script or style tag still ends this Text token,
            // and the next call continues the body.
            int c;
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.Text;
                }
            }
            while (c != StartTag);
            if (Read(ClosingTagSign) && Read('s'))
            {
                if (Read("cript"))
                {
                    Back(8);
                    specialTag = false;
                    return HtmlTokenCategory.Text;
                }
                else if (Read("tyle"))
                {
                    Back(7);
                    specialTag = false;
                    return HtmlTokenCategory.Text;
                }
            }
            return HtmlTokenCategory.Text;
        }
        /// <summary>
        /// Outside tags, a '&lt;' starts a StartTag, ClosingTagSign, comment or CDATA token;
        /// anything else is text up to the next '&lt;', which is backed up.
        /// </summary>
        HtmlTokenCategory ParseOutsideOfTag()
        {
            if (Read(StartTag))
            {
                int c = Read();
                if (c == ExclamationMark)
                {
                    if (Read(Dash) && Read(Dash))
                    {
                        // The comment token includes its "<!--" and is read to its end in this
                        // same call.
                        innerState = HtmlState.Comment;
                        return ParseComment();
                    }
                    else if (Read("[CDATA["))
                    {
                        // Backing up "[CDATA[" makes this token just "<!"; the CDATA section,
                        // starting at '[', is the next token.
                        Back(7);
                        innerState = HtmlState.CData;
                        return HtmlTokenCategory.StartTag;
                    }
                }
                else if (c == ClosingTagSign)
                {
                    innerState = HtmlState.ClosingTagName;
                    return HtmlTokenCategory.ClosingTagSign;
                }
                else if (c != -1)
				{
					Back();
				}
				// Also reached for "<!" that starts neither a comment nor CDATA, which yields "<!"
				// as the StartTag and leaves the rest to ParseTagName.
				innerState = HtmlState.TagName;
                return HtmlTokenCategory.StartTag;
            }
            else
            {
                int c;
                do
                {
                    c = Read();
                    if (c == -1)
                    {
                        return HtmlTokenCategory.Text;
                    }
                } while (c != StartTag);
                Back();
                return HtmlTokenCategory.Text;
            }
        }
        /// <summary>
        /// Reads to and including "--&gt;". Until then the state stays Comment, so a comment
        /// spanning buffers keeps yielding Comment tokens.
        /// </summary>
        HtmlTokenCategory ParseComment()
        {
            int c;
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.Comment;
                }
            } while (c != Dash || (!Read(Dash) || !Read(EndTag)));
            innerState = HtmlState.OutOfTag;
            return HtmlTokenCategory.Comment;
        }
        /// <summary>
        /// Reads to "]]&gt;" and then backs up one character, leaving the '&gt;'. The state becomes
        /// InTag, where ParseInTag returns the '&gt;' as EndTag.
        /// </summary>
        HtmlTokenCategory ParseCData()
        {
            int c;
            do
            {
                c = Read();
                if (c == -1)
                {
                    return HtmlTokenCategory.CData;
                }
            } while (c != ']' || (!Read(']') || !Read(EndTag)));
            Back();
            innerState =HtmlState.InTag;
            return HtmlTokenCategory.CData;
        }
    }
}
