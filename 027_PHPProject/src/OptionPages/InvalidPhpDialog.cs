using System;
using System.Windows;
using Microsoft.VisualStudio.Shell;

namespace PHP.Project.OptionPages
{
    /// <summary>
    /// Tells that the PHP of a project cannot run, and why.
    /// </summary>
    internal static class InvalidPhpDialog
    {
        /// <param name="beforeActionCallback">Runs before the dialog is shown (e.g. stops the project's server).</param>
        public static void ShowInvalidPhpDialog(AsyncPackage package, string message, Action beforeActionCallback)
        {
            beforeActionCallback?.Invoke();
            MessageBox.Show(message, PHPSR.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
