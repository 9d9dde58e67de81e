/*
 * Defines the WPF text blocks a compose lens draws in the editor: a base block styled like editor
 * text, a placeholder variant with padding and the run's own background, and a dimmed "[TAB]" hint
 * with a tooltip. Each constructor calls the virtual SetupStyle, so subclasses start from the base
 * styling and override only what differs.
 */
using System.Threading;
using System.Windows;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    class ComposeLensAdornment : System.Windows.Controls.TextBlock
    {
        string _text;

        /// <summary>
        /// Hides the inherited Text. The exchange stores the new value and returns the old one, and
        /// only a changed value is pushed to the control: once right away, and again through the
        /// dispatcher followed by a layout pass.
        /// </summary>
        public new string Text { get => _text; set
            {
                if (Interlocked.Exchange(ref _text, value) != value)
                {
                    base.Text = _text;

                    this.Dispatcher.BeginInvoke(new System.Action(()=>
                    {
                        base.Text = _text;
                        this.UpdateLayout();
                    }));
                }
            }
        }

        public ComposeLensAdornment(IWpfTextView view, TextFormattingRunProperties properties)
        {
            SetupStyle(view, properties);
        }

        protected virtual void SetupStyle(IWpfTextView view, TextFormattingRunProperties properties)
        {
            // Like TextTag
            FontSize = properties.FontRenderingEmSize;
            FontFamily = properties.Typeface.FontFamily;
            Foreground = properties.ForegroundBrush;
            Background = view.Background;
            FontStyle = properties.Typeface.Style;
            Height = view.LineHeight;
            
            Margin = new Thickness(0, 1, 4, 0);
        }
    }

    class ComposeLensPlaceholderAdornment : ComposeLensAdornment
    {
        public ComposeLensPlaceholderAdornment(IWpfTextView view, TextFormattingRunProperties properties): base(view, properties)
        {
        }

        protected override void SetupStyle(IWpfTextView view, TextFormattingRunProperties properties)
        {
            base.SetupStyle(view, properties);

            // Falls back to the view background when the run properties carry no background brush.
            Background = properties.BackgroundBrush ?? view.Background;

            Margin = new Thickness(0);
            Padding = new Thickness(6, 1, 8, 0);
        }
    }

    class ComposeLensTipAdornment : ComposeLensAdornment
    {
        public ComposeLensTipAdornment(IWpfTextView view, TextFormattingRunProperties properties) : base(view, properties)
        {
            Text = "[TAB]";
            ToolTip = "Press TAB key to insert the snippet.";
        }

        protected override void SetupStyle(IWpfTextView view, TextFormattingRunProperties properties)
        {
            base.SetupStyle(view, properties);

            Background = properties.BackgroundBrush ?? view.Background;

            Padding = new Thickness(2, 1, 2, 0);
            Margin = new Thickness(12, 0, 0, 0);
            this.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            FontWeight = System.Windows.FontWeights.Light;
            Opacity = 0.666;

            // Scales the size set by the base style, so the hint is 90% of the editor font; for
            // example, 10 becomes 9.
            FontSize = FontSize * 0.9;
        }
    }
}
