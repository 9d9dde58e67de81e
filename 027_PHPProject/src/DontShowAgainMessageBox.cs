using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PHP.Project
{
    /// <summary>
    /// Interaction logic for DontShowAgainMessageBox.xaml
    /// </summary>
    internal partial class DontShowAgainMessageBox : Microsoft.VisualStudioTools.DialogWindowVersioningWorkaround
    {
        /// <summary>
        /// Set only for a non-blank link. Otherwise the Learn More element stays collapsed and
        /// cannot be clicked.
        /// </summary>
        private string _fwLink;
        public string MessageText { get; private set; }
        public string DialogCaption { get; private set; }
        public string CheckboxText { get; private set; }
        public string OkButtonText { get; private set; }
        public string CancelButtonText { get; private set; }
        public string LearnMoreText { get; private set; }
        public BitmapSource DialogImage { get; private set; }
        /// <summary>
        /// The only publicly settable property. It is bound two-way to the checkbox, so it holds
        /// the user's choice once the dialog closes.
        /// </summary>
        public bool CheckboxState { get; set; }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="caption">The caption for the message box.</param>
        /// <param name="message">The message to display in the message box.</param>
        /// <param name="checkboxText">The text for the "don't show again" message box.</param>
        /// <param name="initialStateOfCheckbox">The initial state of the checkbox (suggested value is 'false').</param>
        /// <param name="okButtonText">The text of the OK button.</param>
        /// <param name="cancelButtonText">The text of the cancel button.</param>
        /// <param name="dialogImage">The image to display to the left of the message.</param>
        public DontShowAgainMessageBox(string caption, string message, string checkboxText, bool initialStateOfCheckbox, string okButtonText, string cancelButtonText, System.Drawing.Bitmap dialogImage)
            : this(caption, message, checkboxText, initialStateOfCheckbox,
                    okButtonText, cancelButtonText)
        {
            // WPF cannot bind a GDI bitmap, so the image is converted to a BitmapSource for the
            // Image element.
            this.DialogImage = GraphicUtils.ToBitmapSource(dialogImage);
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="caption">The caption for the message box.</param>
        /// <param name="message">The message to display in the message box.</param>
        /// <param name="checkboxText">The text for the "don't show again" message box.</param>
        /// <param name="initialStateOfCheckbox">The initial state of the checkbox (suggested value is 'false').</param>
        /// <param name="okButtonText">The text of the OK button.</param>
        /// <param name="cancelButtonText">The text of the cancel button.</param>
        public DontShowAgainMessageBox(string caption, string message, string checkboxText, bool initialStateOfCheckbox, string okButtonText, string cancelButtonText)
        {
            // Customize must run first. It calls InitializeComponent, which creates the named
            // elements and the bindings used afterwards.
            Customize(caption, message, checkboxText, initialStateOfCheckbox, okButtonText);

            this.CancelButtonText = cancelButtonText;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="caption">The caption for the message box.</param>
        /// <param name="message">The message to display in the message box.</param>
        /// <param name="checkboxText">The text for the "don't show again" message box.</param>
        /// <param name="initialStateOfCheckbox">The initial state of the checkbox (suggested value is 'false').</param>
        /// <param name="okButtonText">The text of the OK button.</param>
        /// <param name="cancelButtonText">The text of the cancel button.</param>
        /// <param name="dialogImage">The image to display to the left of the message.</param>
        /// <param name="fwlink">The url to the learn more link.</param>
        /// <param name="learnMoreText">The text to display when linking to the learn more link.</param>
        public DontShowAgainMessageBox(string caption, string message, string checkboxText, bool initialStateOfCheckbox,
                string okButtonText, string cancelButtonText, System.Drawing.Bitmap dialogImage, string fwlink, string learnMoreText)
            : this(caption, message, checkboxText, initialStateOfCheckbox, okButtonText, cancelButtonText, dialogImage)
        {
            // Runs after the image constructor chain, so the window is already initialised.
            InitLearnMoreLink(fwlink, learnMoreText);
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="caption">The caption for the message box.</param>
        /// <param name="message">The message to display in the message box.</param>
        /// <param name="checkboxText">The text for the "don't show again" message box.</param>
        /// <param name="initialStateOfCheckbox">The initial state of the checkbox (suggested value is 'false').</param>
        /// <param name="okButtonText">The text of the OK button.</param>
        /// <param name="fwlink">The url to the learn more link.</param>
        /// <param name="learnMoreText">The text to display when linking to the learn more link.</param>
        public DontShowAgainMessageBox(string caption, string message, string checkboxText, bool initialStateOfCheckbox,
                                        string okButtonText, string fwlink, string learnMoreText)
        {
            Customize(caption, message, checkboxText, initialStateOfCheckbox, okButtonText);

            // In this variant there is no Cancel button, but Escape still closes the dialog with
            // false.
            this.CancelButton.Visibility = Visibility.Collapsed;

            InitLearnMoreLink(fwlink, learnMoreText);
        }

        private void InitLearnMoreLink(string fwLink, string learnMoreText)
        {
            // With a blank link, learnMoreText is ignored and the link stays hidden.
            if (!String.IsNullOrWhiteSpace(fwLink))
            {
                this.LearnMore.Visibility = Visibility.Visible;
                this._fwLink = fwLink;
                this.LearnMoreText = learnMoreText;
            }
        }

        private void Customize(string caption, string message, string checkboxText, bool initialStateOfCheckbox,
                                                                                        string okButtonText)
        {
            InitializeComponent();

            // XAML bindings resolve against this window's own properties.
            this.DataContext = this;

            // PreviewKeyDown sees Escape before a focused child can handle it.
            this.PreviewKeyDown += CloseOnESCkey;
            this.CheckboxState = initialStateOfCheckbox;
            this.MessageText = message;
            this.CheckboxText = checkboxText;
            this.DialogCaption = caption;
            this.OkButtonText = okButtonText;
        }

        private void CloseOnESCkey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                SetDialogResultSafe(false);
            }
        }

        /// <summary>
        /// Cancel needs no handler, because IsCancel in the XAML closes the dialog with false.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            SetDialogResultSafe(true);
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not shown with
        /// ShowDialog. The exception is swallowed so OK and Escape cannot crash.
        /// </summary>
        private void SetDialogResultSafe(bool result)
        {
            try
            {
                DialogResult = result;
            }
            catch (System.InvalidOperationException)   // Ignoring exception
            {
            }
        }

        /// <summary>
        /// Failures to launch the link are ignored, and the dialog stays open.
        /// </summary>
        private void FwLink_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_fwLink);
            }
            catch
            {
            }
        }
    }
}
