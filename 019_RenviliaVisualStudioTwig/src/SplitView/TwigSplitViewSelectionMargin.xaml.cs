/*
 * Shows controls in the bottom-right corner of a Twig editor that switch the split view between
 * designer and PHP-code display. Each click handler writes the chosen mode to the package's
 * advanced options, looks up the split-view margin in the document buffer's property bag under the
 * key TwigSplitViewMargin registers itself with, enables it, and asks the Twig AST provider for an
 * update. The displayed content is built once in the constructor.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Twig.Code;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Windows;
using Renvilia.VisualStudio.Twig.Editor;
using System.Windows.Controls;
using Renvilia.Twig.Parser;
using PHP.VisualStudio.Language.Nodes.Project;
using System;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Adds a Twig Block SplitView
    /// </summary>
    internal partial class TwigSplitViewSelectionMargin : ContentControl, IWpfTextViewMargin
    {
        private IProject _project;
        private ICommonProjectContainer _completeProject;
        /// <summary>
        /// The document buffer of the view; its property bag is where the split-view margin is
        /// looked up and its AST provider is asked for updates.
        /// </summary>
        private ITextBuffer _buffer;

        #region private class data members

        private const int _updateTimeout = 50;

        /// <summary>
        /// Height for the button margin
        /// </summary>
        const int MarginHeightShow = 16, MarginHeightHide = 0;

        public const string MarginName = "Twig SplitViewSelection";

        const string RadioGroup = "TwigRadioGroup";
        const string TwigDesignerTooltip = "TwigDesignerTooltip";
        const string TwigPhpCodeTooltip = "TwigPhpCodeTooltip";

        const int GeneralPadding = 0;

        const int CloseButtonMargin = 0;

        const int ControlTimeout = 1000;

        #endregion

        #region constructor/destructors

        /// <summary>
        /// Hides the base Content with a DockPanel-typed view; the getter returns null when the
        /// content is not a DockPanel.
        /// </summary>
        private DockPanel Content
        {
            get
            {
                return base.Content as DockPanel;
            }
            set
            {
                base.Content = value;
            }
        }

        public TwigSplitViewSelectionMargin(IProject project, ITextView view)
        {
            _project = project;
            _buffer = view.TextDataModel.DocumentBuffer;
            // Null when the project does not implement ICommonProjectContainer.
            _completeProject = project as ICommonProjectContainer;
            this.Content = ConstructContent();
        }

        #endregion

        #region IWpfTextViewMargin Members

        /// <summary>
        /// Gets whether or not this margin is enabled.
        /// </summary>
        public bool Enabled => true;

        /// <summary>
        /// Gets the size of this margin.
        /// </summary>
        public double MarginSize => 0;

        /// <summary>
        /// Gets <see cref="FrameworkElement"/> that implements the visual representation of this margin.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The margin is disposed.</exception>
        public FrameworkElement VisualElement => this;

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IWpfTextViewMargin Members

        public ITextViewMargin GetTextViewMargin(string marginName) => string.Equals(marginName, MarginName, StringComparison.OrdinalIgnoreCase) ? this : null;

        #endregion

        private void Designer_Click(object sender, RoutedEventArgs e)
        {
            // The mode is written before Enable is set, because setting Enable re-renders the
            // split view using ShowSplitView.
            TwigPackage.AdvancedOptions.ShowSplitView = SplitViewDisplay.Designer;
            // When no split-view margin is registered on this buffer only the option and the AST
            // update take effect.
            if (_buffer.Properties.TryGetProperty<ITwigSplitViewMargin>(typeof(TwigSplitViewMargin), out var twigMargin))
            {
                twigMargin.Enable = true;
            }
            // The update request goes to the same buffer's AST provider, with _updateTimeout
            // passed as its argument.
            TwigAstProvider.GetProvider(_buffer).Update(_updateTimeout);
        }

        private void PHPCode_Click(object sender, RoutedEventArgs e)
        {
            TwigPackage.AdvancedOptions.ShowSplitView = SplitViewDisplay.PHPCode;
            if (_buffer.Properties.TryGetProperty<ITwigSplitViewMargin>(typeof(TwigSplitViewMargin), out var twigMargin))
            {
                twigMargin.Enable = true;
            }

            TwigAstProvider.GetProvider(_buffer).Update(_updateTimeout);
        }
    }
}
