/*
 * Lets an event or action supply its icon, a settings control for one binding, and that binding's
 * summary text.
 */
using System.Windows.Controls;
using System.Windows.Media;
using Renvilia.PHP.ProjectEvents;

namespace Renvilia.VisualStudio.ProjectEvents.UI
{
    public interface IProjectEventUI
    {
        ImageSource Icon { get; }

        UserControl CreateControl(ProjectActionBinding binding);

        string GetDisplayText(ProjectActionBinding binding);
    }
}
