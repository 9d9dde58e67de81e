/*
 * Builds the margin's content: a strip docked along the editor that holds two radio buttons in one
 * group, so checking one unchecks the other. Which one starts checked comes from the advanced
 * options. Clicks go to the Designer_Click and PHPCode_Click handlers.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.PlatformUI;
using Renvilia.VisualStudio.Twig.Editor;
using Renvilia.VisualStudio.Twig.InfoBar;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    internal partial class TwigSplitViewSelectionMargin
    {
        /// <summary>
        /// The margin: two radio buttons that choose what the split view shows, the designer or the
        /// generated PHP code, checked as the options say.
        /// </summary>
        private DockPanel ConstructContent()
        {
            // LastChildFill is off, so the last button keeps its natural width instead of
            // stretching over the rest of the margin.
            var panel = new DockPanel
            {
                Height = MarginHeightShow,
                LastChildFill = false,
            };

            // When the options object is null, the choice falls back to Designer.
            var display = TwigPackage.AdvancedOptions?.ShowSplitView ?? SplitViewDisplay.Designer;

            var designer = new RadioButton
            {
                Content = nameof(SplitViewDisplay.Designer),
                GroupName = RadioGroup,
                ToolTip = TwigResources.TwigDesignerTooltip,
                Margin = new Thickness(GeneralPadding, 0, CloseButtonMargin, 0),
                IsChecked = display == SplitViewDisplay.Designer,
            };
            // A resource reference, not a fixed brush, so the text colour follows the IDE theme
            // when it changes.
            designer.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            designer.Click += Designer_Click;

            var phpCode = new RadioButton
            {
                Content = "PHP Code",
                GroupName = RadioGroup,
                ToolTip = TwigResources.TwigPhpCodeTooltip,
                Margin = new Thickness(GeneralPadding, 0, CloseButtonMargin, 0),
                IsChecked = display == SplitViewDisplay.PHPCode,
            };
            phpCode.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            phpCode.Click += PHPCode_Click;

            // Both dock left, so they line up in the order added: designer first, then PHP code.
            DockPanel.SetDock(designer, Dock.Left);
            DockPanel.SetDock(phpCode, Dock.Left);
            panel.Children.Add(designer);
            panel.Children.Add(phpCode);
            return panel;
        }
    }
}
