/*
 * Shows a row of clickable CodeLens items above a PHP element in the editor, fed by a tag that
 * supplies the item list and announces when it is replaced. The control subscribes to the tag's
 * DataChanged event and to every shown item's PropertyChanged event. SetData builds one
 * ItemContext wrapper per item and binds the array to DataControl. Item changes are merged through
 * a dirty flag into a single dispatcher callback that refreshes every wrapper. Unadvise clears the
 * items and detaches from the tag, and fonts and brushes are copied from the tagger's style once,
 * at construction.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PHP.VisualStudio.Language.Editor.CodeLens
{
    /// <summary>
    /// Pairs an AST node with its node info; Project and File are read through NodeInfo, so reading
    /// them while IsValid is false dereferences null.
    /// </summary>
    public struct CodeLensDataContext
    {
        /// <summary>
        /// A null value marks the context as invalid.
        /// </summary>
        public INodeInfo NodeInfo;

        /// <summary>
        /// Node the CodeLens is build for.
        /// </summary>
        public IAstNode Element;

        /// <summary>
        /// Element's project.
        /// </summary>
        public IProject Project => NodeInfo.File.Project;

        /// <summary>
        /// Element defining source file info.
        /// </summary>
        public IFileInfo File => NodeInfo.File;

        /// <summary>
        /// Whether CodeLens context is valid.
        /// </summary>
        public bool IsValid => NodeInfo != null;
    }

    public partial class PhpCodeLensAdornmentControl : UserControl
    {
        /// <summary>
        /// Supplies the Style that InitializeStyles copies fonts and brushes from.
        /// </summary>
        PhpCodeLensTagger Tagger { get; }

        /// <summary>
        /// The list currently shown; SetData replaces it, and it is empty after Unadvise.
        /// </summary>
        public IReadOnlyList<PhpCodeLensData> Data { get; private set; }

        /// <summary>
        /// Binding wrapper for one entry of Data, found by index; it copies the entry's values into
        /// dependency properties for the template to bind to and raises PropertyChanged for each
        /// change.
        /// </summary>
        class ItemContext : DependencyObject, System.ComponentModel.INotifyPropertyChanged
        {
            public static readonly DependencyProperty DisplayTextProperty = DependencyProperty.Register(nameof(DisplayText), typeof(string), typeof(ItemContext));
            public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(nameof(ToolTipText), typeof(string), typeof(ItemContext));
            public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(ItemContext));
            public static readonly DependencyProperty ShowSeparatorProperty = DependencyProperty.Register(nameof(ShowSeparator), typeof(bool), typeof(ItemContext));

            public virtual string DisplayText
            {
                get { return GetValue(DisplayTextProperty) as string; }
                private set { SetValue(DisplayTextProperty, value); }
            }

            public virtual string ToolTipText
            {
                get { return GetValue(ToolTipTextProperty) as string; }
                private set { SetValue(ToolTipTextProperty, value); }
            }

            public virtual bool IsEnabled
            {
                get { return (bool)GetValue(IsEnabledProperty); }
                private set { SetValue(IsEnabledProperty, value); }
            }

            public virtual bool ShowSeparator
            {
                get { return (bool)GetValue(ShowSeparatorProperty); }
                private set { SetValue(ShowSeparatorProperty, value); }
            }

            public PhpCodeLensData Item
            {
                // Reads through the shared list on every call, so it follows the list passed at
                // construction.
                get { return Data[DataIndex]; }
            }

            IReadOnlyList<PhpCodeLensData> Data { get; }

            private int DataIndex { get; }

            public ItemContext(IReadOnlyList<PhpCodeLensData> data, int index)
            {
                Data = data ?? throw new ArgumentNullException(nameof(data));
                DataIndex = index;

                // Data and DataIndex are assigned first, but this check must stay ahead of
                // UpdateProperties, which indexes Data[DataIndex].
                if (index < 0 || index >= data.Count) throw new ArgumentOutOfRangeException(nameof(index));

                UpdateProperties();
            }

            /// <summary>
            /// Copies the item's values, then sets ShowSeparator only when this item is enabled and
            /// at least one later item is enabled, so separators appear only between visible items.
            /// Example: enabled flags [true, false, true] give separators true, false, false.
            /// </summary>
            public void UpdateProperties()
            {
                DisplayText = Item.DisplayText;
                ToolTipText = Item.ToolTip;
                IsEnabled = Item.IsEnabled;

                var lastvisible = false;
                if (IsEnabled)  // check whether there is any following visible
                {
                    for (int i = DataIndex + 1; i < Data.Count; i++)
                    {
                        lastvisible |= Data[i].IsEnabled;
                    }
                }

                ShowSeparator = lastvisible;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Forwards each dependency property change as an INotifyPropertyChanged event named
            /// after the property, for example "DisplayText".
            /// </summary>
            protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(e.Property.Name));
                base.OnPropertyChanged(e);
            }
        }

        internal PhpCodeLensAdornmentControl(PhpCodeLensTagger tagger, PhpCodeLensAdornmentTag tag)
        {
            Tagger = tagger;

            // Runs first so the named DataControl and the looked-up resources exist before styling
            // and binding.
            InitializeComponent();

            InitializeStyles();

            Advise(tag);
        }

        private void Advise(PhpCodeLensAdornmentTag tag)
        {
            // Shows the tag's current data at once, then listens for later replacements.
            SetData(tag.Data);

            tag.DataChanged += Tag_DataChanged;
        }

        internal void Unadvise(PhpCodeLensAdornmentTag tag)
        {
            // Setting an empty list also unhooks PropertyChanged from every old item and clears
            // ItemsSource.
            SetData(Array.Empty<PhpCodeLensData>());

            tag.DataChanged -= Tag_DataChanged;
        }

        private void Tag_DataChanged(object sender, EventArgs e)
        {
            // Assumes the event is raised by the tag itself.
            SetData(((PhpCodeLensAdornmentTag)sender).Data);
        }

        // set color, font etc.
        private void InitializeStyles()
        {
            // Text and separators get the same font size, family and style; only the foreground
            // brush differs.
            var style = Tagger.Style;

            // set text style properties
            var textstyle = (Style)FindResource("TextStyle");
            textstyle.Setters.Add(new Setter(TextElement.ForegroundProperty, style.IndicatorTextRunProperties.ForegroundBrush));
            textstyle.Setters.Add(new Setter(TextElement.FontSizeProperty, style.IndicatorTextRunProperties.FontRenderingEmSize));
            textstyle.Setters.Add(new Setter(TextElement.FontFamilyProperty, style.IndicatorTextRunProperties.Typeface.FontFamily));
            textstyle.Setters.Add(new Setter(TextElement.FontStyleProperty, style.IndicatorTextRunProperties.Typeface.Style));

            // separator style
            var sepstyle = (Style)FindResource("SeparatorStyle");
            sepstyle.Setters.Add(new Setter(TextElement.ForegroundProperty, style.IndicatorSeparatorBrush));
            sepstyle.Setters.Add(new Setter(TextElement.FontSizeProperty, style.IndicatorTextRunProperties.FontRenderingEmSize));
            sepstyle.Setters.Add(new Setter(TextElement.FontFamilyProperty, style.IndicatorTextRunProperties.Typeface.FontFamily));
            sepstyle.Setters.Add(new Setter(TextElement.FontStyleProperty, style.IndicatorTextRunProperties.Typeface.Style));
        }

        /// <summary>
        /// Old items are unhooked first, so changes in a previous list no longer queue refreshes of
        /// the new wrappers. A null or empty list clears ItemsSource.
        /// </summary>
        private void SetData(IReadOnlyList<PhpCodeLensData> data)
        {
            var olddata = Data;

            // unadvise updates
            if (olddata != null)
            {
                for (int i = 0; i < olddata.Count; i++)
                {
                    olddata[i].PropertyChanged -= Data_PropertyChanged;
                }
            }

            Data = data;

            if (data == null || data.Count == 0)
            {
                DataControl.ItemsSource = null;
            }
            else
            {
                // One wrapper per item, all sharing the same list so each can look at the items
                // after it.
                var items = new ItemContext[data.Count];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = new ItemContext(data, i);
                    data[i].PropertyChanged += Data_PropertyChanged;
                }

                // first time initialization
                DataControl.ItemsSource = items;
            }
        }

        /// <summary>
        /// 0 means no refresh is queued; 1 means a dispatcher refresh is pending.
        /// </summary>
        int _data_dirty;

        private void Data_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Captures the wrapper array bound at the moment of the change.
            if (DataControl.ItemsSource is ItemContext[] items)
            {
                // Only the change that flips the flag from 0 to 1 queues a callback; later changes
                // see 1 and queue nothing. Example: three items changing in a row cause one
                // BeginInvoke and one refresh pass.
                if (System.Threading.Interlocked.Exchange(ref _data_dirty, 1) == 0)
                {
                    // BeginInvoke to let dispatcher process multiple updates at once
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // The flag is reset before refreshing, so a change made during the pass
                        // queues a new one.
                        if (System.Threading.Interlocked.Exchange(ref _data_dirty, 0) != 0)
                        {
                            for (int i = 0; i < items.Length; i++)
                            {
                                // Every wrapper is refreshed, not only the changed one, because
                                // ShowSeparator depends on later items' IsEnabled.
                                items[i].UpdateProperties();
                            }
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// The event is marked handled before awaiting, and any exception from the item's OnClick
        /// is caught and passed to TrackException instead of leaving the async void handler.
        /// </summary>
        private async void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Renvilia.VisualStudio.Shell.TrackHelpers.TrackFeature(Renvilia.VisualStudio.Features.KnownPhpFeatures.CodeLens);
            e.Handled = true;
            
            // The hyperlink's DataContext is the ItemContext wrapper bound in SetData.
            var item = ((ItemContext)((FrameworkContentElement)sender).DataContext).Item;
            try
            {
                await item.OnClick(e);
            }
            catch (Exception ex)
            {
                Renvilia.VisualStudio.Shell.TrackHelpers.TrackException(ex);
            }
        }
    }
}
