// Stand-in: only the members that the project calls.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Microsoft.VSWizards
{
    /// <summary>
    /// Supplies the pages of a wizard dialog.
    /// </summary>
    public interface IPageManager
    {
        WizardPage[] GetPageList();
    }

    /// <summary>
    /// Arguments of leaving a wizard page; setting Cancel keeps the page.
    /// </summary>
    public class LeavePageEventArgs : CancelEventArgs
    {
    }

    /// <summary>
    /// One page of a wizard dialog; the dialog calls the hooks as the user moves between pages.
    /// </summary>
    public class WizardPage : UserControl
    {
        public WizardPage()
        {
        }

        public WizardPage(Form wizard)
        {
            Wizard = wizard;
        }

        /// <summary>
        /// The dialog owning this page.
        /// </summary>
        public Form Wizard { get; }

        public string Title { get; set; }

        public string SubTitle { get; set; }

        /// <summary>
        /// The page that Next goes to, null for the following page of the list.
        /// </summary>
        public WizardPage Next { get; set; }

        protected virtual void OnInitializePage(EventArgs e)
        {
        }

        protected virtual void PrepareToEnterPage()
        {
        }

        protected virtual void OnEnterPage(EventArgs e)
        {
        }

        protected virtual void OnEnteredPage(EventArgs e)
        {
        }

        protected virtual void OnLeavePage(LeavePageEventArgs e)
        {
        }
    }
}
