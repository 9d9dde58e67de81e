/*
 * Builds the WPF content of the info bar: a DockPanel with the close button docked right and a
 * text block, holding the message and the two links, filling the rest. Colours come from resource
 * references to the Visual Studio environment brushes, so they follow theme changes. The Click and
 * visibility handlers of the class are hooked up here.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using Microsoft.VisualStudio.PlatformUI;
    using Microsoft.VisualStudio.Shell;

    public partial class ComposerInfoBar
    {
        /// <summary>
        /// The bar: the message, an "install" link, a delimiter, a "don't show again" link and a
        /// close button on the right, with texts from the resource manager.
        /// </summary>
        private DockPanel ConstructContent()
        {
            var panel = new DockPanel
            {
                Height = MarginHeightShow,
                LastChildFill = true,
            };
            // A resource reference instead of a brush value lets the background update when the
            // theme changes.
            panel.SetResourceReference(Panel.BackgroundProperty, EnvironmentColors.SystemInfoBackgroundBrushKey);

            var close = new Button
            {
                Content = "\u2715",
                Margin = new Thickness(CloseButtonMargin),
                Padding = new Thickness(GeneralPadding, 0, GeneralPadding, 0),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
            };
            close.Click += Close_Click;
            // With LastChildFill, docked children must be added before the filling one; the text
            // block is added last and takes the width left.
            DockPanel.SetDock(close, Dock.Right);
            panel.Children.Add(close);

            var text = new TextBlock
            {
                Padding = new Thickness(GeneralPadding),
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.SystemInfoTextBrushKey);
            text.IsVisibleChanged += _textBlock_IsVisibleChanged;

            text.Inlines.Add(new Run(_resourceManager.GetString(SmartyMarginMessage) + " "));

            // This link is kept in a field, while the don't-show-again link stays local.
            _install = new Hyperlink(new Run(_resourceManager.GetString(SmartyMarginInstall)));
            _install.Click += Install_Click;
            text.Inlines.Add(_install);

            // Spaces are added around the delimiter, since the runs are joined without them.
            text.Inlines.Add(new Run(" " + _resourceManager.GetString(SmartyMarginDelimiter) + " "));

            var dontShowAgain = new Hyperlink(new Run(_resourceManager.GetString(SmartyMarginDontShowAgain)));
            dontShowAgain.Click += DontShowAgain_Click;
            text.Inlines.Add(dontShowAgain);

            panel.Children.Add(text);
            return panel;
        }
    }
}
