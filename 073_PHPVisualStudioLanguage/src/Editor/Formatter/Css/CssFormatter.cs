namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using Microsoft.WebTools.Languages.Css.Format;
    using Microsoft.WebTools.Languages.Css.Parser;
    using Microsoft.WebTools.Languages.Css.TreeItems;
    using Microsoft.WebTools.Languages.Css.TreeItems.AtDirectives;
    using Microsoft.WebTools.Languages.Css.Tokens;
    using Microsoft.WebTools.Languages.Css.Utilities;
    using Microsoft.WebTools.Languages.Shared.Text;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// CSS formatter.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The formatter is completely extensible/customizable via the possibility of
    /// adding new item formatters, by overriding the existing ones and by plugging 
    /// in hierarchy filters (currently only available for selector tokens at the
    /// root block level).
    /// </para>
    /// </remarks>
    /// <threadsafety static="true" instance="false"/>
    internal sealed class CssFormatter
    {
        //String builder for the formatted CSS text. There is a ToString call in some property
        //implementations, so they should be cached if used multiple times when the buffer 
        //is modified.
        private readonly StringBuilder _formattedText;
        //The usual indent strings by level: -1->"", 0->"\t" or what's in the options...
        private readonly IList<string> _indentStrings;
        //Stack containing indent levels for the current block and the less indented enclosing
        //blocks - if applicable. The current level is on top.
        private readonly Stack<int> _indentLevels;
        //Kept only for supporting the public instance methods GetTokenWritePosition and
        //GetTokenWritePositions, "remembering" the offsets introduced by first-child 
        //indentation and other special cases.
        private readonly IList<TextOffset> _textOffsets;
        //The number of spaces that should be added to the formatted text, but only if
        //actual text comes afterwards (will flush the buffer).
        private int _pendingSpaces;
        //The line break string: environment default or test setting.
        private string _lineBreakString;

        private IEnumerable<ICssSelectorFormatterHierarchyFilter> _selectorHierarchyFilters;

        /// <summary>
        /// Gets or sets the CSS formatting options.
        /// </summary>
        public ICssFormattingOptions Options { get; set; }

        /// <summary>
        /// Gets or sets the CSS item formatter registry.
        /// </summary>
        /// <value>
        /// Assigned by the constructor and normally not modified; caller can
        /// add/remove handlers to adjust formatting.
        /// </value>
        internal TypeHandlerRegistry<ICssItemFormatter> ItemFormatters { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to track accurately token text write
        /// positions throughout the formatting process.
        /// </summary>
        /// <value>
        /// Should be disabled when we don't need to accurately keep new token positions,
        /// as it would be in "normal" formatting scenarios.
        /// </value>
        public bool TrackTokenWritePositions { get; set; }
                
        /// <summary>
        /// Gets the number of blank lines immediately preceeding the current position.
        /// </summary>
        /// <value>Test-only, not thread-safe.</value>
        internal int BlankLinesCount { get; private set; }

        /// <summary>
        /// Gets the number of spaces since last text or line break output.
        /// </summary>
        /// <value>Test-only, not thread-safe.</value>
        internal int SpacesCount { get; private set; }

        /// <summary>
        /// Gets the current indent level.
        /// </summary>
        /// <value>Not thread-safe.</value>
        internal int IndentLevel 
        {
            // Throws InvalidOperationException if the stack is empty; Init always pushes a base
            // level of 0, and PopIndent can remove it, so callers must keep their pushes and pops
            // balanced.
            get { return _indentLevels.Peek(); }
        }

        /// <summary>
        /// Gets the current column; that is the position in the line that the text may
        /// be written to; the count starts with zero.
        /// </summary>
        /// <value>Test-only, not thread-safe.</value>
        internal int CurrentColumn { get; private set; }

        /// <summary>
        /// Gets the length of the formatted text.
        /// </summary>
        internal int TextLength 
        { 
            get { return _formattedText.Length; }
        }

        /// <summary>
        /// Gets the formatted text.
        /// </summary>
        internal string FormattedText
        {
            get { return _formattedText.ToString(); }
        }

        /// <summary>
        /// Gets or sets the filters for selector tokens at the root block level.
        /// </summary>
        /// <value>
        /// In case you've found filters (like this default one) working well for your
        /// formatting scenario - the file format preservation, you can supply them at
        /// run-time (into the factory and then to the CssFormatter). We do the user a 
        /// favor by bundling it as default.
        /// </value>
        public IEnumerable<ICssSelectorFormatterHierarchyFilter> SelectorHierarchyFilters
        {
            get
            {
                if (_selectorHierarchyFilters == null)
                {
                    //Set the default filters.
                    ICssSelectorFormatterHierarchyFilter defaultFilter = new DefaultSelectorHierarchyFilter();
                    _selectorHierarchyFilters = new ICssSelectorFormatterHierarchyFilter[] { defaultFilter };
                }
                return _selectorHierarchyFilters;
            }
            set
            {
                this._selectorHierarchyFilters = value;
            }
        }

        /// <summary>
        /// Creates a new instance of the CSS formatter class with default options.
        /// </summary>
        internal CssFormatter()
        {
            this.Options = new CssFormattingOptions();
            this.ItemFormatters = new TypeHandlerRegistry<ICssItemFormatter>();

            //Register default parse item formatters...
            RegisterItemFormatter(new AtDirectiveFormatter());
            RegisterItemFormatter(new BlockFormatter());
            RegisterItemFormatter(new CommentFormatter());
            RegisterItemFormatter(new DeclarationFormatter());
            RegisterItemFormatter(new DefaultItemFormatter());
            RegisterItemFormatter(new GridTemplateDeclarationFormatter());
            RegisterItemFormatter(new HexColorFormatter());
            RegisterItemFormatter(new ItemNameFormatter());
            RegisterItemFormatter(new RuleSetFormatter());
            RegisterItemFormatter(new SelectorFormatter());
            RegisterItemFormatter(new SimpleSelectorFormatter());
            RegisterItemFormatter(new UnknownBlockFormatter());

            //Set the remaining default formatting fields...
            this._formattedText = new StringBuilder();
            this._indentStrings = new List<string>();
            this._textOffsets = new List<TextOffset>();
            this._lineBreakString = Environment.NewLine;
            this._indentLevels = new Stack<int>();

            Init();
        }
        
        internal void RegisterItemFormatter(ICssItemFormatter itemFormatter)
        {
            Contract.Requires(itemFormatter != null);

            foreach (Type type in itemFormatter.ItemTypes)
            {
                ItemFormatters.RegisterHandler(type, itemFormatter);
            }
        }
        
        /// <summary>
        /// Initializes the formatting state.
        /// </summary>
        /// <remarks>Initializes the state variables that change in the course of
        /// formatting.</remarks>
        private void Init()
        {
            this.BlankLinesCount = 0;
            this.SpacesCount = 0;
            this.CurrentColumn = 0;

            this._formattedText.Clear();
            this._indentStrings.Clear();
            this._pendingSpaces = 0;
            this._textOffsets.Clear();
            this._lineBreakString = Environment.NewLine;

            this._indentLevels.Clear();
            this._indentLevels.Push(0);
        }

        /// <summary>
        /// Returns formatted text write position for the given CSS token.
        /// </summary>
        /// <returns>The token write position.</returns>
        /// <remarks>
        /// If an end-of-file token is provided, the method returns the end of the formatted
        /// text.
        /// </remarks>
        public int GetTokenWritePosition(CssToken token)
        {
            Contract.Requires(this.TrackTokenWritePositions);

            if (token.GetInternalPropertyValue<CssTokenType>("TokenType") == CssTokenType.EndOfFile)
            {
                return _formattedText.Length;
            }

            // Offsets are recorded in increasing original position, so scanning from the end finds
            // the last offset that starts at or before the token. A token before every recorded
            // offset keeps its original start.
            for (int i = _textOffsets.Count - 1; i >= 0; i--)
            {
                if (token.Start >= _textOffsets[i].OriginalPosition)
                {
                    // Example: an offset {OriginalPosition = 10, Offset = 3} maps a token starting
                    // at 14 to 17.
                    return token.Start + _textOffsets[i].Offset;
                }
            }

            return token.Start;
        }

        /// <summary>
        /// Gets all token write positions.
        /// </summary>
        /// <param name="tokens">The tokens.</param>
        public IList<int> GetTokenWritePositions(IList<CssToken> tokens)
        {
            Contract.Requires(this.TrackTokenWritePositions);
            Contract.Requires(tokens != null);

            // Both lists are walked backwards in a single merge pass. This relies on the tokens
            // being sorted by Start, the same order the offsets were recorded in; unsorted tokens
            // would be mapped with the wrong offset.
            int[] writeParams = new int[tokens.Count];
            int positionIndex = tokens.Count - 1;
            int textOffsetIndex = _textOffsets.Count - 1;
            while (textOffsetIndex >= 0 && positionIndex >= 0)
            {
                if (tokens[positionIndex].Start >= _textOffsets[textOffsetIndex].OriginalPosition)
                {
                    writeParams[positionIndex] =
                        tokens[positionIndex].Start + _textOffsets[textOffsetIndex].Offset;
                    positionIndex--;
                }
                else
                {
                    textOffsetIndex--;
                }
            }

            // Tokens that come before the first recorded offset were never shifted, so they keep
            // their original start.
            while (positionIndex >= 0)
            {
                writeParams[positionIndex] = tokens[positionIndex].Start;
                positionIndex--;
            }

            return writeParams;
        }

        /// <summary>
        /// Formats the passed CSS text.
        /// </summary>
        /// <param name="cssText">The CSS text.</param>
        /// <returns>The formatted CSS text.</returns>
        public string Format(string cssText)
        {
            return FormatRange(cssText, 0, cssText.Length);
        }

        public string Format(string cssText, ICssParser parser)
        {
            return FormatRange(cssText, 0, cssText.Length, parser);
        }

        public string Format(StyleSheet styleSheet)
        {
            Contract.Requires(styleSheet != null);

            return FormatRange(styleSheet, 0, styleSheet.Length);
        }

        /// <summary>
        /// Formats the passed CSS text range.
        /// </summary>
        /// <param name="cssText">The CSS text.</param>
        /// <param name="start">The start offset of the range to format.</param>
        /// <param name="length">The length of the range to format.</param>
        /// <returns>The formatted CSS text.</returns>
        public string FormatRange(string cssText, int start, int length)
        {
            return FormatRange(cssText, start, length, null);
        }

        private string FormatRange(string cssText, int start, int length, ICssParser parser = null)
        {
            Contract.Requires(cssText != null);
            // This overload needs a non-empty text, since start must be strictly below the length.
            // The StyleSheet overload also accepts start equal to the length.
            Contract.Requires(0 <= start && start < cssText.Length);
            Contract.Requires(0 <= length && start + length <= cssText.Length);

            if (parser == null)
            {
                parser = new DefaultParserFactory().CreateParser();
            }

            StyleSheet styleSheet = parser.Parse(cssText, true);

            return FormatRange(styleSheet, start, length);
        }

        /// <summary>
        /// Formats the passed stylesheet subrange.
        /// </summary>
        /// <param name="styleSheet">The stylesheet (parse tree).</param>
        /// <param name="start">The start offset of the range to format.</param>
        /// <param name="length">The length of the range to format.</param>
        /// <returns>The formatted CSS text.</returns>
        public string FormatRange(StyleSheet styleSheet, int start, int length)
        {
            Contract.Requires(styleSheet != null);
            Contract.Requires(0 <= start && start <= styleSheet.Length);
            Contract.Requires(0 <= length && start + length <= styleSheet.Length);

            // Init resets every piece of state from the previous call, so one instance can format
            // repeatedly but never concurrently.
            Init();

            // The document's own line break is used, overriding the Environment.NewLine that Init
            // set, so the output doesn't mix line endings.
            this._lineBreakString = styleSheet.TextProvider.GetLineBreakText();

            FormattingRange range = ComputeFormattingRange(styleSheet, start, length);

            if (this.Options.ForStyleBlock)
            {
                IncreaseIndent();
            }

            // The whole sheet is formatted only when the range resolves to the sheet root and
            // covers every child. Anything else goes through the partial path, which splices the
            // result back into the untouched text.
            if (object.ReferenceEquals(range.RootItem, styleSheet) 
                    && range.FirstChild == 0 && range.ChildCount == styleSheet.Children.Count)
            {
                FormatItem(styleSheet);
                //To len = 1 just to enable tab-completion behaviour (we assume the range is intended),
                //while never to len = 0 because we may format a different range than the whole 
                //thing.
                EnsureBlankLines(1);
            }
            else if (range.ChildCount > 0)
            {
                // The enclosing indent levels must be pushed before the block is formatted, or the
                // partial output would start at level 0.
                InitializeIndentLevel(range);
                new FormatBlockHelper(this).FormatBlock(
                    range.RootItem, range.FirstChild, range.ChildCount);

                CreateFullStyleSheetText(range);
            }
            else
            {
                //The text will be imported as is, but we can maybe add a line break (to 
                //work for tab completion), like in the case above... for now, to be safe,
                //we won't: e.g. css\Compression\Colors\HexColorsAfterBlock.css
                WriteTextCore(
                    styleSheet.TextProvider.GetText(0, styleSheet.TextProvider.Length));
            }

            return _formattedText.ToString();
        }

        /// <summary>
        /// Initializes indentation for the outer-level, not formatted items
        /// (before start of the current formatting range).
        /// </summary>
        /// <remarks>
        /// The indent levels of the enclosing formatting roots are pushed
        /// onto the indent level stack, the outermost first.
        /// </remarks>
        private void InitializeIndentLevel(FormattingRange range)
        {
            IList<int> indentLevels = new List<int>();
            // The walk stops before the root (Parent == null), so the style sheet itself never
            // adds a level. Levels are gathered innermost first.
            for (ComplexItem item = range.RootItem; 
                    item != null && item.Parent != null; item = item.Parent)
            {
                if (IsValidFormattingRootItem(item))
                {
                    int lastChildIndent = FormatItemHelper.GetItemIndentLevel(item, Options);
                    indentLevels.Add(lastChildIndent + 1);
                }
            }

            // Pushed in reverse so the outermost level ends up at the bottom of the stack and the
            // innermost on top.
            for (int i = indentLevels.Count - 1; i >= 0; i--)
            {
                PushIndent(indentLevels[i]);
            }
        }

        /// <summary>
        /// Inserts the formatted text back into the original CSS text.
        /// </summary>
        /// <param name="range">The formatting range.</param>
        /// <remarks>
        /// The additional computation to construct the full formatted CSS text is done to 
        /// preserve some pre-first-item whitespace that would otherwise go missing, at the
        /// same time not duplicating whitespace before the first child item that would 
        /// eventually reside in <em>_formattedText</em>.
        /// </remarks>
        private void CreateFullStyleSheetText(FormattingRange range)
        {
            StyleSheet styleSheet = range.RootItem.StyleSheet;
            ParseItem firstChild = range.RootItem.Children[range.FirstChild];
            ParseItem lastChild = range.RootItem.Children[range.FirstChild + range.ChildCount - 1];

            ITextProvider textProvider = styleSheet.TextProvider;

            #region Trim the end of the formatted text

            // Trailing whitespace is trimmed so that the original text after the last formatted
            // child supplies the separator, instead of it being doubled.
            while (_formattedText.Length > 0 && char.IsWhiteSpace(_formattedText[_formattedText.Length - 1]))
            {
                _formattedText.Remove(_formattedText.Length - 1, 1);
            }
            
            #endregion


            string formattedTextPart = _formattedText.ToString();
            _formattedText.Clear();
            _pendingSpaces = 0;
            // An empty formatted part falls back to the original text unchanged.
            if (formattedTextPart.Length == 0)
            {
                WriteTextCore(textProvider.GetText(0, textProvider.Length));
                return;
            }

            // The whitespace directly before the first child is excluded here;
            // WriteLineBreaksBeforePartialFormattedText recreates it instead.
            int textLengthBefore = firstChild.Start - FormatItemHelper.WhiteSpaceStringBeforeItem(firstChild).Length;
            WriteTextCore(textProvider.GetText(0, textLengthBefore));

            #region Write line breaks before formatted text...

            WriteLineBreaksBeforePartialFormattedText(firstChild, formattedTextPart);

            #endregion

            int firstOffset = WriteTextCore(formattedTextPart);

            #region Shift already recorded formatted text offsets for the new preceeding formatted text offset

            // Offsets recorded while formatting were relative to an empty buffer. They are shifted
            // by the length of the prefix that was just written in front of them.
            if (this.TrackTokenWritePositions)
            {
                for (int i = 0; i < _textOffsets.Count; i++)
                {
                    TextOffset textOffset = _textOffsets[i];
                    textOffset.Offset += firstOffset;
                    _textOffsets[i] = textOffset;
                }
            }

            #endregion

            // The original text after the last formatted child is copied verbatim. Its tokens move
            // by the difference between their new and old start, which the offset recorded below
            // captures.
            int secondOffset = WriteTextCore(
                textProvider.GetText(lastChild.AfterEnd, textProvider.Length - lastChild.AfterEnd));

            #region Add offset for ignored end of formatting range

            if (this.TrackTokenWritePositions)
            {
                TextOffset textOffset = new TextOffset
                {
                    OriginalPosition = lastChild.AfterEnd,
                    Offset = secondOffset - lastChild.AfterEnd
                };
                _textOffsets.Add(textOffset);
            }

            #endregion
        }

        private void WriteLineBreaksBeforePartialFormattedText(
            ParseItem firstChild, string partialFormattedText)
        {
            // With no prefix written (the first child at position 0), no separating line breaks
            // are needed.
            if (_formattedText.Length <= 0)
            {
                return;
            }

            WhiteSpaceType whiteSpaceType =  FormatItemHelper.WhiteSpaceTypeBeforeItem(firstChild, out int spaceLength);
            // At least one break is kept, so the formatted part never runs straight onto the
            // preceding original text.
            spaceLength = Math.Max(1, spaceLength);

            //Remove leading line breaks as not to duplicate existing whitespace before the item.
            for (int i = 0; i < partialFormattedText.Length; i++)
            {
                // Each '\n' already leading the formatted text counts against the required breaks.
                // Example: two original breaks and one leading '\n' leave one break to ensure
                // here.
                if (spaceLength <= 0 || !char.IsWhiteSpace(partialFormattedText[i]))
                {
                    break;
                }
                //Don't remove non-line breaks because then spaces after {,;,: are removed, 
                //as e.g. in: css\SkipElements\SkipFirstCharDeclsReplace.css...
                else if (partialFormattedText[i] == '\n')
                {
                    spaceLength--;
                }
            }

            EnsureBlankLines(spaceLength);
        }

        private static FormattingRange ComputeFormattingRange(
            StyleSheet styleSheet, int formatStart, int formatLength)
        {
            FormattingRange range = new FormattingRange();
            // When no complex item spans the range, the whole sheet is used as the root.
            ComplexItem rootItem = styleSheet.ComplexItemFromRange(formatStart, formatLength);
            if (rootItem == null)
            {
                rootItem = styleSheet;
            }
            range.RootItem = rootItem;

            //Get the parent formattable complex item...
            FormattingRange result = range;
            while (result.RootItem.Parent != null)
            {
                if (!IsValidFormattingRootItem(result.RootItem))
                {
                    //This can happen e.g. for IfDirective, so we're not done yet...
                    result.RootItem = result.RootItem.Parent;
                }
                else
                {
                    //If the formatting range surrounds the block and its not the style-sheet,
                    //move one level up...
                    if (!(result.RootItem is BlockItem) 
                        || formatStart > result.RootItem.Start && formatStart + formatLength < result.RootItem.AfterEnd)
                    {
                        break;
                    }
                    result.RootItem = result.RootItem.Parent;
                }
            }

            //Compute the range of child items to format...
            bool foundStartItem = false;
            for (int i = 0; i < result.RootItem.Children.Count; i++)
            {
                ParseItem child = result.RootItem.Children[i];
                // The first child is the first one ending after the start. Counting stops at the
                // first child that starts at or after the range end, so children only partly
                // inside the range are included.
                if (child.AfterEnd > formatStart && !foundStartItem)
                {
                    result.FirstChild = i;
                    foundStartItem = true;
                }

                if (child.Start >= formatStart + formatLength)
                {
                    break;
                }

                if (foundStartItem)
                {
                    result.ChildCount++;
                }
            }

            return result;
        }

        private static bool IsValidFormattingRootItem(ComplexItem rootItem)
        {
            return rootItem is StyleSheet || rootItem.IsOfInternalCssType("KeyFramesBlock");
        }

        /// <summary>
        /// Gets the indentation string of the given level.
        /// </summary>
        /// <param name="indentLevel">The indent level with 0 meaning no indentation.</param>
        /// <returns>Returns a string of the given indent level.</returns>
        internal string GetIndentString(int indentLevel)
        {
            // Indent strings are built lazily and cached per level. Entry 0 is the initial indent,
            // and each next level appends IndentSize tabs or spaces to the previous one.
            if (indentLevel >= _indentStrings.Count)
            {
                //Fill the indent strings container to the required length...
                StringBuilder indent = new StringBuilder();
                if (_indentStrings.Count > 0)
                {
                    //Copy the last indentation...
                    indent.Append(_indentStrings[_indentStrings.Count - 1]);
                }
                else
                {
                    //Append the base indentation level...
                    indent.Append(Options.InitialIndentString ?? string.Empty);
                    // Adding the base entry here makes the loop below start at level 1.
                    _indentStrings.Add(indent.ToString());
                }

                //Fill the rest with progressive indents...
                for (int i = _indentStrings.Count; i <= indentLevel; i++)
                {
                    indent.Append(
                        Options.IndentType == default(Renvilia.VisualStudio.Html.Formatting.IndentType) ? '\t' : ' ',
                        Options.IndentSize);
                    _indentStrings.Add(indent.ToString());
                }
            }

            return _indentStrings[indentLevel];
        }
        
        /// <summary>
        /// Ensures the specified count of spaces are present in the formatted output.
        /// </summary>
        /// <param name="count">The minimum count of spaces that should appear about to be
        /// outputted next.</param>
        /// <remarks>No-operation in case of parameter value being less
        /// than the current space count.</remarks>
        internal void EnsureSpaces(int count)
        {
            // No spaces are queued at the start of the output or right after a line break, so
            // lines never begin with queued spaces. The count is a minimum and never shrinks what
            // is already pending.
            if (count <= SpacesCount || BlankLinesCount != 0 || TextLength == 0)
            {
                return;
            }

            count -= SpacesCount;
            // The spaces are only queued; WriteTextCore writes them out before real text and drops
            // them before a line break, so no trailing spaces are produced.
            _pendingSpaces += count;
            CurrentColumn += count;
            SpacesCount += count;
        }

        /// <summary>
        /// Ensures the specified count of line breaks are present in the formatted output.
        /// </summary>
        /// <param name="count">The minimum count of line breaks that should appear about to be
        /// outputted next.</param>
        internal void EnsureBlankLines(int count)
        {
            // BlankLinesCount counts line breaks since the last text, so only the missing ones are
            // written.
            if (count > BlankLinesCount)
            {
                count -= BlankLinesCount;

                while (count > 0)
                {
                    WriteTextCore(_lineBreakString);
                    count--;
                }
            }
        }

        private void EnsureIndentWritten()
        {
            // Column 0 means a fresh line, so the indent is written once before the first text on
            // that line.
            if (CurrentColumn == 0)
            {
                WriteTextCore(GetIndentString(this.IndentLevel));
            }
        }

        /// <summary>
        /// Increases the indent level.
        /// </summary>
        internal void PushIndent(int newIndentLevel)
        {
            _indentLevels.Push(newIndentLevel);
        }

        internal void IncreaseIndent()
        {
            PushIndent(IndentLevel + 1);
        }

        /// <summary>
        /// Decreases the indent level.
        /// </summary>
        internal void PopIndent()
        {
            if (_indentLevels.Count > 0)
            {
                _indentLevels.Pop();
            }
        }

        /// <summary>
        /// Does the actual formatting of the parse tree.
        /// </summary>
        /// <param name="parseItem">The item that should be formatted.</param>
        internal void FormatItem(ParseItem parseItem)
        {
            Type parseItemType = parseItem.GetType();
            IReadOnlyList<ICssItemFormatter> handlers = ItemFormatters.GetHandlers(parseItemType);

            //The default formatter is the very first type we try, so the cycle should at the latest
            //end on it...
            for (int i = handlers.Count - 1; i >= 0; i--)
            {
                if (handlers[i].Format(parseItem, this))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// An utility method appending the given text to the current position.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <remarks>
        /// <i>Adequately</i> adjusts the current column, indentation and blank lines
        /// count when an indentation string, (eg: tab) or CRLF is printed.
        /// </remarks>
        internal void Append(string text)
        {
            if (text.Length > 0)
            {
                EnsureIndentWritten();
                WriteTextCore(text);
            }
        }

        internal void AppendItem(ParseItem item, Casing casing = default)
        {
            string text;
            switch (casing)
            {
                case Casing.Lower:
                    text = item.Text.ToLowerInvariant();
                    break;
                case Casing.Upper:
                    text = item.Text.ToUpperInvariant();
                    break;
                default:
                    text = item.Text;
                    break;
            }

            if (text.Length > 0)
            {
                EnsureIndentWritten();
                // The offset is the new start minus the original start of the item, and it applies
                // to every token from here on until the next recorded offset.
                int writeOffset = WriteTextCore(text) - item.Start;

                if (this.TrackTokenWritePositions)
                {
                    //Ignore duplicate write offsets resulting from e.g. a declaration on its own
                    //line would generate duplicate offsets (braces and declaration body per line)
                    if (_textOffsets.Count == 0 || _textOffsets[_textOffsets.Count - 1].Offset != writeOffset)
                    {
                        TextOffset textOffset = new TextOffset
                        {
                            OriginalPosition = item.Start,
                            Offset = writeOffset
                        };
                        _textOffsets.Add(textOffset);
                    }
                }
            }
        }

        internal void RemovePendingSpaces()
        {
            // The counters were advanced when the spaces were queued, so they are rolled back
            // here. FlushPendingSpaces then advances them again as it actually writes.
            this.SpacesCount -= _pendingSpaces;
            this.CurrentColumn -= _pendingSpaces;
            _pendingSpaces = 0;
        }
        
        private void FlushPendingSpaces()
        {
            // the spaces should be written before writing any other non whitespace character
            int originalPendingSpaces = _pendingSpaces;
            RemovePendingSpaces();
            for (int i = 0; i < originalPendingSpaces; i++)
            {
                WriteTextCore(" ");
            }
        }

        /// <summary>
        /// Does the actual text writing.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>The offset in the formatted text at which the written text starts.</returns>
        private int WriteTextCore(string text)
        {
            // Pending spaces are written before any text except a line break, which drops them to
            // avoid trailing whitespace. An empty string also flushes them.
            if (_pendingSpaces > 0 && (text.Length == 0 || !(text[0] == '\r' || text[0] == '\n')))
            {
                FlushPendingSpaces();
            }
            else
            {
                RemovePendingSpaces();
            }

            int lastOffset = _formattedText.Length;
            _formattedText.Append(text);
            // update column and blank lines information (for we don't explicitly write such stuff)

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '\r':
                        this.BlankLinesCount++;
                        this.CurrentColumn = 0;
                        this.SpacesCount = 0;
                        break;
                    // A '\n' directly following '\r' in the same string is the second half of CRLF
                    // and isn't counted twice. A CRLF split across two writes would count as two
                    // breaks.
                    case '\n':
                        if (i == 0 || text[i - 1] != '\r')
                        {
                            this.BlankLinesCount++;
                            this.CurrentColumn = 0;
                            this.SpacesCount = 0;
                        }
                        break;
                    case '\t':
                        // A tab advances to the next tab stop. Example: with SpacesPerTab 4 at
                        // column 2, it adds 2.
                        int spacesOnLastTab = Options.SpacesPerTab - this.CurrentColumn % Options.SpacesPerTab;
                        this.CurrentColumn += spacesOnLastTab;
                        this.SpacesCount += spacesOnLastTab;
                        break;
                    case ' ':
                        this.CurrentColumn++;
                        this.SpacesCount++;
                        break;
                    default:
                        this.CurrentColumn++;
                        this.SpacesCount = 0;
                        this.BlankLinesCount = 0;
                        break;
                }
            }

            return lastOffset;
        }

        private bool IsCompactBlock(IReadOnlyList<Declaration> decls)
        {
            return 
                ((Options.BlockBracePosition == default(BracePosition)) ||
                    (Options.CompactBlocks 
                        && ((decls == null) || (decls.Count <= Options.CompactBlockThreshold))));
        }

        /// <summary>
        /// Determines whether the block surrounding the specified item should be formatted
        /// in the compact manner; that is, all declarations on one line etc.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        internal bool UseCompactBlockFormatting(ParseItem item)
        {
            if (item != null 
                && (Options.BlockBracePosition == default(BracePosition) || Options.CompactBlocks))
            {
                //Look first in the case that item is a RuleBlock...
                for (ComplexItem parent = item as ComplexItem ?? item.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent is RuleBlock ruleBlock)
                    {
                        // Rule blocks that contain directives are never formatted compactly.
                        return ruleBlock.GetInternalPropertyValue<IReadOnlyList<AtDirective>>("Directives").Count == 0
                            && IsCompactBlock(ruleBlock.Declarations);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A mutable struct: it must be copied out, changed and stored back, since changing an
        /// element of the list in place doesn't compile.
        /// </summary>
        private struct TextOffset
        {
            public int OriginalPosition { get; set; }
            public int Offset { get; set; }
        }

        private struct FormattingRange
        {
            public ComplexItem RootItem { get; set; }
            public int FirstChild { get; set; }
            public int ChildCount { get; set; }
        }
    }
}
