using System;
using System.Windows.Controls;
using Renvilia.VisualStudio.Resources;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// Interaction logic for Activated.xaml: confirms an activation and shows the new license state.
    /// </summary>
    internal partial class Activated : UserControl, IAboutDialogContent
    {
        public string Title => Licensing.ActivateTitle;

        public string Message => Renvilia.LicensePackage.Resources.activationSucceeded;

        internal Activated(IActivationService service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));

            this.DataContext = this;
            this.InitializeComponent();

            StatePresenter.Content = new LicenseState(service);
        }
    }
}
