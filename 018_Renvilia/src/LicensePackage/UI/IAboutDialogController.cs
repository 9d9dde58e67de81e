/*
 * Declares license icon kinds, titled about-dialog content, and an about-dialog action pairing a
 * caption with an asynchronous operation.
 */
using System.Threading.Tasks;

namespace Renvilia.LicensePackage.UI
{
    internal enum LicenseIcon
    {
        None,
        Trial,
        Locked,
        Unlocked,
        Alert
    }

    internal interface IAboutDialogContent
    {
        string Title { get; }
    }

    internal interface IAboutDialogAction
    {
        string ActionTitle { get; }
        Task DoActionAsync();
    }
}
