/*
 * A WPF margin for a Twig editor view that lets the user choose whether the split view shows
 * generated PHP code or the designer. Its content is a DockPanel built in the constructor. Each
 * click handler stores the choice in the package-wide advanced options and then, if a split-view
 * margin has been registered in this buffer's property bag, turns it on. To the editor it reports
 * itself as always enabled with zero size.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Threading;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Twig.Code
{
    partial class TwigSplitViewSelectionMargin : ContentControl, IWpfTextViewMargin
    {

        IProject _project;
        /// <summary>
        /// The same project seen through the wider container interface; null when the project does
        /// not implement it.
        /// </summary>
        global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer _completeProject;
        ITextBuffer _buffer;

        /// <summary>
        /// Hides the base Content with a DockPanel-typed view; the getter yields null if the base
        /// content is anything else.
        /// </summary>
        DockPanel Content { get { return base.Content as DockPanel; } set { base.Content = value; } }

        const int MarginHeightShow = 16;
        const int MarginHeightHide = 0;
        public const string MarginName = "Twig SplitViewSelection";
        private const string RadioGroup = "TwigRadioGroup";
        private const string TwigDesignerTooltip = "TwigDesignerTooltip";
        private const string TwigPhpCodeTooltip = "TwigPhpCodeTooltip";
        const int GeneralPadding = 0;
        const int CloseButtonMargin = 0;
        const int ControlTimeout = 1000;

        public TwigSplitViewSelectionMargin(IProject project, ITextBuffer buffer)
        {
            _project = project;
            _buffer = buffer;
            _completeProject = project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer;
            Content = ConstructContent();
        }


        public bool Enabled { get { return true; } }

        /// <summary>
        /// Reports zero to the editor.
        /// </summary>
        public double MarginSize { get { return 0d; } }

        public FrameworkElement VisualElement { get { return this; } }

        public void Dispose()
        {
        }

        /// <summary>
        /// Answers its own margin name with itself, any other name with null.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // The comparison ignores case, so "twig splitviewselection" also returns this margin.
            return string.Equals(marginName, MarginName, System.StringComparison.OrdinalIgnoreCase) ? this : null;
        }



        private void Designer_Click(object sender, RoutedEventArgs e)
        {
            // The choice is saved before the lookup, so it is kept even when no split-view margin
            // exists for this buffer.
            TwigPackage.AdvancedOptions.ShowSplitView = SplitViewDisplay.Designer;
            Code.ITwigSplitViewMargin m;
            // The key is the TwigSplitViewMargin type, the same key TwigSplitViewTagger uses; when
            // nothing is stored, no margin is enabled.
            if (_buffer.Properties.TryGetProperty<ITwigSplitViewMargin>(typeof(TwigSplitViewMargin), out m))
            {
                m.Enable = true;
            }
        }

        private void PHPCode_Click(object sender, RoutedEventArgs e)
        {
            // Same order as Designer_Click: save the choice, then enable any registered split-view
            // margin.
            TwigPackage.AdvancedOptions.ShowSplitView = SplitViewDisplay.PHPCode;
            Code.ITwigSplitViewMargin m;
            if (_buffer.Properties.TryGetProperty<ITwigSplitViewMargin>(typeof(TwigSplitViewMargin), out m))
            {
                m.Enable = true;
            }
        }

    }
}
