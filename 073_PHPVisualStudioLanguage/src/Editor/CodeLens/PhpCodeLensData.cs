using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Renvilia.PHP.CodeSense.Parser;

namespace PHP.VisualStudio.Language.Editor.CodeLens
{
    /// <summary>
    /// Why <see cref="PhpCodeLensData.OnRefreshData"/> is called.
    /// </summary>
    public enum RefreshDataReason
    {
        /// <summary>The element the data is shown for was parsed again (the text of its file changed).</summary>
        ContextChanged,
        /// <summary>The code model of the project changed (another file was updated).</summary>
        ProjectChanged,
    }

    /// <summary>
    /// One indicator shown above a declaration (e.g. the count of its references).
    /// Changes of <see cref="DisplayText"/> and <see cref="ToolTip"/> are reported through <see cref="PropertyChanged"/>.
    /// </summary>
    public abstract class PhpCodeLensData : INotifyPropertyChanged
    {
        string _displayText = string.Empty;
        string _toolTip = string.Empty;

        protected PhpCodeLensData(CodeLensDataContext context)
        {
            Context = context;
        }

        /// <summary>The declaration the data is shown for.</summary>
        public CodeLensDataContext Context { get; internal set; }

        /// <summary>Information about the declared symbol.</summary>
        public INodeInfo NodeInfo => Context.NodeInfo;

        /// <summary>The text of the indicator; an empty text hides it.</summary>
        public string DisplayText
        {
            get => _displayText;
            set => SetProperty(ref _displayText, value ?? string.Empty, nameof(DisplayText));
        }

        /// <summary>The tooltip of the indicator.</summary>
        public string ToolTip
        {
            get => _toolTip;
            set => SetProperty(ref _toolTip, value ?? string.Empty, nameof(ToolTip));
        }

        /// <summary>Whether the indicator is shown.</summary>
        public bool IsEnabled => _displayText.Length != 0;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Called when the user clicks the indicator.</summary>
        public virtual Task OnClick(RoutedEventArgs e) => Task.CompletedTask;

        /// <summary>Computes the data again; may run on a background thread.</summary>
        public abstract void OnRefreshData(RefreshDataReason reason);

        void SetProperty(ref string field, string value, string name)
        {
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// A MEF-exported source of one kind of CodeLens indicator; the exports are ordered by their <c>[Order]</c>.
    /// </summary>
    public interface IPhpCodeLensDataSource
    {
        /// <summary>Creates the data for the declaration in <paramref name="context"/>, or <c>null</c> when the source has nothing to show for it.</summary>
        PhpCodeLensData CreateData(CodeLensDataContext context);
    }
}
