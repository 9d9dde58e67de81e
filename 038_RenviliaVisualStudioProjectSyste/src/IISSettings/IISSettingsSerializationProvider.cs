/*
 * Registers IISSettings as the type for the iisSettings JSON section of launch settings in
 * projects with the LaunchProfiles and PHP capabilities; the export metadata does the work.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    [Export(typeof(ILaunchSettingsSerializationProvider))]
    [ExportMetadata("JsonSection", "iisSettings")]
    [ExportMetadata("SerializationType", typeof(Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings))]
    [AppliesTo("LaunchProfiles & PHP")]
    internal class IISSettingsSerializationProvider : ILaunchSettingsSerializationProvider
    {
    }
}
