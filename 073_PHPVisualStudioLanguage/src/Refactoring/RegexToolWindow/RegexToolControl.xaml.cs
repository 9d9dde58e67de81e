/*
 * Shows a PHP regex string literal from an editor buffer in a rich text box, colouring it fragment
 * by fragment and underlining the fragment at the parse error offset. It also lists the regex's
 * matches, groups and captures against the test text in a tree. Bind wraps the span in a
 * PcreLiteralMapping; the Mapping setter renders its text through SetText, which parses the regex
 * via ValidateText, and OnBindingChanged then refreshes the label and the tree. Edits typed in the
 * box are written back through Mapping.Text, and buffer edits come in through SourceChanged. The
 * shared _changing flag keeps these two directions from feeding each other in a loop.
 */
using System;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media;
using Peachpie.Library.RegularExpressions;

using PHP.VisualStudio.Language.Classify;
using static PHP.VisualStudio.Language.EditorParts;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Refactoring.RegexToolWindow
{
	/// <summary>
	/// Interaction logic for RegexToolControl.xaml
	/// </summary>
    public partial class RegexToolControl : UserControl
    {
        #region PcreLiteralMapping

        /// <summary>
        /// Current binding; the Mapping setter disposes the previous instance before replacing it.
        /// </summary>
        PcreLiteralMapping _mapping;
        /// <summary>
        /// Set while the control itself changes the box or the buffer, so RegexText_TextChanged and
        /// Mapping_SourceChanged return at once instead of echoing the change back.
        /// </summary>
        bool _changing;

        /// <summary>
        /// Relies on CurrentRegex having been set by a SetText call made just before.
        /// </summary>
        void OnBindingChanged()
        {
            this.RegexLabel.Content = CurrentPath;
            UpdateOutput(CurrentRegex, this.TestText.Text);
        }

        /// <summary>
        /// IMPORTANT: Any changes will be lost i.r. on <see cref="Bind(ITrackingSpan)"/> method of this control.
        /// </summary>
        PcreLiteralMapping Mapping
        {
            get { return _mapping; }
            set
            {
                // Assigning the same instance again does nothing, so it is neither disposed nor
                // re-rendered.
                if (!object.ReferenceEquals(_mapping, value))
                {
                    if (_mapping != null)
                    {
                        // Unhooks the old mapping from its buffer and drops its SourceChanged
                        // subscribers, so it raises no more updates.
                        _mapping.Dispose();
                    }

                    // The text is rendered before _mapping is replaced, so without the flag the
                    // TextChanged handler would write it into the old, already disposed mapping.
                    _changing = true;
                    SetText((value != null) ? value.Text : string.Empty);
                    _changing = false;

                    _mapping = value;

                    if (_mapping != null)
                    {
                        // From now on, buffer edits to the literal re-render the box through
                        // Mapping_SourceChanged.
                        _mapping.SourceChanged += Mapping_SourceChanged;
                    }

                    OnBindingChanged();
                }
            }
        }

        /// <summary>
        /// Set by ValidateText only when parsing succeeds, so after a parse error the tree keeps
        /// showing matches of the last valid regex; SetText clears it for empty text.
        /// </summary>
        Peachpie.Library.RegularExpressions.Regex CurrentRegex { get; set; }

        /// <summary>
        /// Parse error of the last ValidateText call; its Offset picks the run that SetText
        /// underlines.
        /// </summary>
        RegexParseException CurrentError { get; set; }

        private void Mapping_SourceChanged(object sender, EventArgs e)
        {
            // Returns when the buffer change came from this control's own Mapping.Text write.
            if (_changing) return;

            _changing = true;
            try
            {
                // Mapping.Text re-parses the literal and is null once its span has collapsed,
                // which SetText treats as empty.
                this.SetText(Mapping.Text);

                OnBindingChanged();
            }
            catch
            {
            }
            finally
            {
                _changing = false;
            }
        }

        #endregion

        /// <summary>
        /// Decoration for underlining erroneous text portions.
        /// </summary>
        private readonly TextDecoration ErrorDecoration = new TextDecoration(TextDecorationLocation.Underline,
            new System.Windows.Media.Pen(System.Windows.Media.Brushes.Red, 2) { DashStyle = DashStyles.Dot },
            0, TextDecorationUnit.FontRecommended, TextDecorationUnit.Pixel);

        /// <summary>
        /// Builds the child controls declared in the XAML, such as RegexText, TestText and
        /// OutputTree.
        /// </summary>
        public RegexToolControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A null span unbinds; otherwise a new mapping is created on every call, so the setter
        /// always disposes the previous one.
        /// </summary>
        public void Bind(Microsoft.VisualStudio.Text.ITrackingSpan regexspan)
        {
            Mapping = (regexspan != null)
                ? PcreLiteralMapping.Create(regexspan)
                : null;
        }

        #region Label

        /// <summary>
        /// Gets path to currently loaded literal.
        /// </summary>
        public string CurrentPath
        {
            // With a file path, formats the file name and the zero-based line from mapping.Line
            // into the RegexPath resource; with no mapping or no path it returns the unbound text.
            get
            {
                var mapping = this.Mapping;
                if (mapping != null)
                {
                    string path = mapping.FilePath;
                    if (path != null)
                    {
                        return string.Format(PHP.VisualStudio.Language.Resources.Resources.RegexPath, System.IO.Path.GetFileName(path), mapping.Line.ToString());
                    }
                }

                return PHP.VisualStudio.Language.Resources.Resources.RegexUnboundPath;
            }
        }

        #endregion

        #region Regex pane

        /// <summary>
        /// Break given text into a list of classified fragments.
        /// </summary>
        /// <param name="text">Text to be broken.</param>
        /// <returns>List containing classified fragments.</returns>
        protected virtual IEnumerable<ClassificationToken> TokenizeText(string text)
        {
            // Empty or null text yields no fragments.
            if (string.IsNullOrEmpty(text))
                yield break;

            var defaultClassification = RegexClasification.Text;

            // End offset of the last token; gaps between tokens come out as default Text
            // fragments. For a 6-character text whose single token covers offsets 2 to 4, the
            // fragments are [0,2) default, [2,4) classified and [4,6) default.
            int previous = 0;
            foreach (var t in PcreToken.Tokenize(text, true))
            {
                // unclassified text
                if (t.Start > previous)
                    yield return new ClassificationToken() { Text = text.Substring(previous, t.Start - previous), ClassificationType = defaultClassification };

                // The classification is chosen from the token's Kind.
                yield return new ClassificationToken() { Text = text.Substring(t.Start, t.Length), ClassificationType = RegexClasification.GetClassification(t.Kind) };

                previous = t.Start + t.Length;
            }

            if (previous < text.Length)
                yield return new ClassificationToken() { Text = text.Substring(previous), ClassificationType = defaultClassification };
        }

        /// <summary>
        /// Parses the text with the Peachpie regex engine, recording a parse error instead of
        /// throwing.
        /// </summary>
        protected virtual void ValidateText(string text)
        {
            // Cleared first so a previous error does not stay underlined after the text becomes
            // valid.
            this.CurrentError = null;

            // parse the regex
            try
            {
                this.CurrentRegex = new Peachpie.Library.RegularExpressions.Regex(text);
            }
            catch (Peachpie.Library.RegularExpressions.RegexParseException e)
            {
                // Other exceptions are swallowed below, leaving CurrentError null so nothing is
                // underlined.
                this.CurrentError = e;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the first paragraph's runs in place, reusing existing Run objects and removing
        /// extras, so the caret can be restored at the same character offset afterwards.
        /// </summary>
        public void SetText(string text)
        {
            // handle null
            if (string.IsNullOrEmpty(text))
            {
                // Empty text replaces the whole document; no tokens or errors are rendered.
                RegexText.Document = new FlowDocument();

                CurrentRegex = null;
                return;
            }

            ValidateText(text);

            // get current offset in fragments to stay at
            int target_length = new TextRange(this.RegexText.Document.ContentStart, this.RegexText.CaretPosition).Text.Length;
            // The caret falls back to the document start unless a run below claims it.
            TextPointer caretpos = this.RegexText.Document.ContentStart;

            // A caret at offset 0 yields 0; -1 turns off repositioning so the caret stays at the
            // start.
            if (target_length == 0) target_length = -1; // do not move caret back

            var doc_blocks = this.RegexText.Document.Blocks;

            // The regex text is coloured with the format map of the "text" appearance category.
            var formatmap = ClassificationFormatMapService.GetClassificationFormatMap("text");

            // reset the control colors to the classification
            var props = formatmap.GetTextProperties(ClassificationTypeRegistryService.GetClassificationType("Text") ?? ClassificationTypeRegistryService.GetClassificationType("Plain Text"));
            // Box colours follow the "Text" classification, or "Plain Text" when no "Text" type is
            // registered.
            if (props != null)
            {
                this.RegexText.Background = props.BackgroundBrush;
                this.RegexText.Foreground = props.ForegroundBrush;
            }

            // prepare target paragraph
            Paragraph para = (doc_blocks.Count > 0) ? doc_blocks.FirstBlock as Paragraph : new Paragraph();
            // Groups all run edits into one change block, closed in finally even when rendering
            // throws.
            this.RegexText.BeginChange();
            try
            {
                // Taken as IList so an inline can be replaced by index.
                System.Collections.IList inlines = para.Inlines;

                // Index of the next inline to fill; after the loop, it also counts the runs that
                // are kept.
                int currentRun = 0;

                // the fragment having error in it
                int error_i = CurrentError?.Offset ?? -1;

                // Each fragment is written into the next existing run or a new one, in document
                // order.
                foreach (var t in TokenizeText(text))
                {
                    // Empty fragments are skipped so no empty runs are created.
                    if (!string.IsNullOrEmpty(t.Text))
                    {
                        // get available run in the paragraph,
                        // .. create a new one if missing
                        Run r = (currentRun < inlines.Count) ? inlines[currentRun] as Run : null;
                        // A non-Run inline at this index is replaced, and a missing index is
                        // appended.
                        if (r == null)
                        {
                            r = new Run();
                            if (currentRun < inlines.Count)
                                inlines[currentRun] = r;
                            else
                                inlines.Add(r);
                        }

                        // Reuse means a run may still carry the text and colours of an older
                        // render until this call overwrites them.
                        t.Set(r, formatmap);

                        currentRun++;

                        // if text range was marked as invalid, make error look
                        r.TextDecorations.Clear();
                        // Reused runs may still carry an old underline or tooltip, so both are
                        // reset before marking.
                        r.ToolTip = null;
                        // The error offset counts down by each fragment length; the fragment where
                        // it first goes negative holds the error. With offset 5 and fragments of
                        // length 3 and 4: 5-3=2, then 2-4=-2, so the second run is underlined. The
                        // value stays negative, so only that one run is marked.
                        if (error_i >= 0)
                        {
                            error_i -= t.Text.Length;
                            if (error_i < 0)
                            {
                                r.TextDecorations.Add(ErrorDecoration);
                                r.ToolTip = CurrentError?.Message;
                            }
                        }

                        // reposition caret
                        if (target_length >= 0)
                        {
                            // Same countdown for the caret. With 5 characters before it and runs
                            // of 3 and 4: 2, then -2, so the caret goes 2 positions back from the
                            // second run's end, inside that run. Later runs skip this step because
                            // the value is already negative.
                            target_length -= t.Text.Length;

                            if (target_length < 0)
                            {
                                // position inside of a run
                                caretpos = r.ContentEnd.GetPositionAtOffset(target_length);
                            }
                        }
                    }
                }

                // remove any leftover unused runs in paragraph
                while (currentRun < inlines.Count)
                    inlines.RemoveAt(inlines.Count - 1);

                // only modify document structure if needed
                if (doc_blocks.Count > 0 && doc_blocks.FirstBlock == para)
                {
                    // remove any additional paragraphs
                    while (doc_blocks.Count > 1)
                        doc_blocks.Remove(doc_blocks.LastBlock);
                }
                else
                {
                    // Reached when the document had no blocks, so the new paragraph becomes its
                    // only block.
                    doc_blocks.Clear();
                    doc_blocks.Add(para);
                }

                // Restores the caret, which the run rewrites could otherwise move.
                this.RegexText.CaretPosition = caretpos;
            }
            finally
            {
                // Closes the change block opened by BeginChange.
                this.RegexText.EndChange();
            }
        }

        #endregion

        #region Result Pane

        // Clear
        // Populate with Match>Group>Capture

        static string GroupHeader(Group g)
        {
            // Builds "Group #id", adding " <name>" for a named group; Id 2 named year gives "Group
            // #2 <year>".
            if (g == null) throw new ArgumentNullException(nameof(g));

            string header = string.Format("Group #{0}", g.Id);
            if (g.IsNamedGroup)
            {
                header += " <" + g.Name + ">";
            }

            return header;
        }

        static string CaptureHeader(Capture c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));

            // A capture item is labelled only with the matched text.
            return c.Value;
        }

        public void UpdateOutput(Regex regex, string test)
        {
            // No parsed regex leaves an empty tree.
            if (regex == null)
            {
                OutputTree.Items.Clear();
                return;
            }

            if (string.IsNullOrEmpty(test))
            {
                // Without test text, the tree lists only the group names, as childless items with
                // a null Tag, so selecting one selects nothing.
                var groups = regex.GetGroupNames();
                if (groups == null || groups.Length == 0)
                {
                    OutputTree.Items.Clear();
                    return;
                }

                // reuse and populate tree
                var items = OutputTree.Items;
                int i = 0;
                foreach (var groupname in groups)
                {
                    // reuse or create TreeViewItem
                    var match = (i < items.Count) ? (TreeViewItem)items[i] : new TreeViewItem();

                    match.Header = "Group '" + groupname + "'";
                    match.Tag = null;

                    var match_items = match.Items;
                    match_items.Clear();

                    if (i >= items.Count)
                        items.Add(match);

                    i++;
                }

                // remove leftover
                while (items.Count > i)
                    items.RemoveAt(items.Count - 1);

                return;
            }

            // All matches of the regex in the test text, each shown as a top-level item with its
            // groups and captures nested under it.
            MatchCollection matches = regex.Matches(test);
            {
                // reuse and populate tree
                var items = OutputTree.Items;
                int i = 0;
                foreach (Match m in matches)
                {
                    // reuse or create TreeViewItem
                    var match = (i < items.Count) ? (TreeViewItem)items[i] : new TreeViewItem();

                    // Match index and value, for example "Match #0 (abc)".
                    match.Header = $"Match #{i} ({m.Value})";
                    // The Tag holds the Match, Group or Capture so OutputTree_SelectedItemChanged
                    // can select its range in the test text.
                    match.Tag = m;

                    var match_items = match.Items;
                    
                    int g_i = 0;
                    // Each group becomes a child item holding its captures, with the same reuse
                    // and trimming as the top level.
                    foreach (var g in m.PcreGroups)
                    {
                        // reuse or create TreeViewItem
                        var group = (g_i < match_items.Count) ? (TreeViewItem)match_items[g_i] : new TreeViewItem();

                        group.Header = GroupHeader(g);
                        group.Tag = g;

                        var group_items = group.Items;

                        int c_i = 0;
                        foreach (Capture c in g.Captures)
                        {
                            // reuse or create TreeViewItem
                            var capture = (c_i < group_items.Count) ? (TreeViewItem)group_items[c_i] : new TreeViewItem();

                            capture.Header = CaptureHeader(c);
                            capture.Tag = c;

                            // Added only when past the existing items; reused items are already in
                            // place.
                            if (c_i >= group_items.Count) group_items.Add(capture);
                            c_i++;
                        }

                        // remove leftover from Group
                        while (group_items.Count > c_i)
                            group_items.RemoveAt(group_items.Count - 1);
                        
                        if (g_i >= match_items.Count) match_items.Add(group);
                        g_i++;
                    }

                    // remove leftover from Match
                    while (match_items.Count > g_i)
                        match_items.RemoveAt(match_items.Count - 1);

                    if (i >= items.Count) items.Add(match);
                    i++;
                }

                // remove leftover matches
                while (items.Count > i)
                    items.RemoveAt(items.Count - 1);
            }
        }

        #endregion

        /// <summary>
        /// Reads the whole document as plain text, without run formatting.
        /// </summary>
        string GetRegexText()
        {
            var control = this.RegexText;
            var text = new TextRange(control.Document.ContentStart, control.Document.ContentEnd);

            // trim \n added by WPF RichTextBox
            return text.Text.Trim('\n', '\r');
        }

        private void RegexText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns when the change was made by SetText itself.
            if (_changing) return;

            _changing = true;
            try
            {
                // get the text
                string text = GetRegexText();

                // Writes the edited value back into the literal in the source buffer; the
                // resulting buffer event is ignored because _changing is set.
                if (Mapping != null)
                {
                    Mapping.Text = text;
                }

                // Re-renders with a newline appended, so ValidateText parses this longer string
                // and CurrentRegex comes from it.
                this.SetText(text + '\n');
            }
            finally
            {
                _changing = false;
            }

            // Runs after the flag is cleared, using the regex that SetText has just parsed.
            this.UpdateOutput(CurrentRegex, TestText.Text);
        }

        private void RegexText_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void TestText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-matches the current regex against the new test text on every edit.
            this.UpdateOutput(CurrentRegex, ((TextBox)sender).Text);
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Side by side only when width exceeds half the height and 240 pixels: 300x400 gives
            // side by side, 200x300 gives stacked.
            if (e.NewSize.Width > e.NewSize.Height / 2.0)
            {
                if (e.NewSize.Width > 240)
                {
                    // horizontal layout
                    Grid.SetRow(this.RegexPanel, 0);
                    Grid.SetColumn(this.RegexPanel, 0);
                    Grid.SetRowSpan(this.RegexPanel, 2);
                    Grid.SetColumnSpan(this.RegexPanel, 1);

                    Grid.SetRow(this.OutputPanel, 0);
                    Grid.SetColumn(this.OutputPanel, 1);
                    Grid.SetRowSpan(this.OutputPanel, 2);
                    Grid.SetColumnSpan(this.OutputPanel, 1);

                    return;
                }
            }

            // vertical layout
            Grid.SetRow(this.RegexPanel, 0);
            Grid.SetColumn(this.RegexPanel, 0);
            Grid.SetRowSpan(this.RegexPanel, 1);
            Grid.SetColumnSpan(this.RegexPanel, 2);

            Grid.SetRow(this.OutputPanel, 1);
            Grid.SetColumn(this.OutputPanel, 0);
            Grid.SetRowSpan(this.OutputPanel, 1);
            Grid.SetColumnSpan(this.OutputPanel, 2);
        }

        private void OutputTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = e.NewValue as TreeViewItem;
            if (item != null)
            {
                // The tagged object's Index and Length select its range in the test text; items
                // with a null Tag select nothing.
                var c = item.Tag as Capture;
                if (c != null)
                {
                    this.TestText.Select(c.Index, c.Length);
                    return;
                }

                var g = item.Tag as Group;
                if (g != null)
                {
                    this.TestText.Select(g.Index, g.Length);
                    return;
                }

                var m = item.Tag as Match;
                if (m != null)
                {
                    this.TestText.Select(m.Index, m.Length);
                    return;
                }
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // A background change re-renders the text so the runs and box take colours from the
            // format map again.
            if (object.ReferenceEquals(e.Property, System.Windows.Controls.Control.BackgroundProperty)
                && this.IsInitialized)
            {
                _changing = true;
                try
                {
                    // The flag keeps the re-render from being written back to the mapping.
                    SetText(GetRegexText() + '\n');
                }
                finally
                {
                    _changing = false;
                }
            }

            base.OnPropertyChanged(e);
        }
    }
}
