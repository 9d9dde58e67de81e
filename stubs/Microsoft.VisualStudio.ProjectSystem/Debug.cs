// Stand-in for the project system core (Microsoft.VisualStudio.ProjectSystem), which no registry
// serves: the launch settings (launchSettings.json) contracts, only the members that the parts call.
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Microsoft.VisualStudio.ProjectSystem.Debug
{
    /// <summary>
    /// One launch profile of launchSettings.json.
    /// </summary>
    public interface ILaunchProfile
    {
        string Name { get; }

        /// <summary>
        /// The kind of launch ("Project", "IISExpress", ...), which picks the launch provider.
        /// </summary>
        string CommandName { get; }

        string ExecutablePath { get; }

        string CommandLineArgs { get; }

        string WorkingDirectory { get; }

        bool LaunchBrowser { get; }

        string LaunchUrl { get; }

        ImmutableDictionary<string, string> EnvironmentVariables { get; }

        /// <summary>
        /// Settings of the profile that the contract does not name.
        /// </summary>
        ImmutableDictionary<string, object> OtherSettings { get; }
    }

    /// <summary>
    /// A snapshot of launchSettings.json.
    /// </summary>
    public interface ILaunchSettings
    {
        ILaunchProfile ActiveProfile { get; }

        ImmutableList<ILaunchProfile> Profiles { get; }

        /// <summary>
        /// A top-level section (such as "iisSettings") as its serialization provider read it, or null.
        /// </summary>
        object GetGlobalSetting(string settingsName);

        ImmutableDictionary<string, object> GlobalSettings { get; }
    }

    public interface IWritableLaunchProfile
    {
        string Name { get; set; }

        string CommandName { get; set; }

        string LaunchUrl { get; set; }

        Dictionary<string, string> EnvironmentVariables { get; }

        Dictionary<string, object> OtherSettings { get; }
    }

    /// <summary>
    /// An editable copy of the launch settings, as the launch page edits it.
    /// </summary>
    public interface IWritableLaunchSettings
    {
        IWritableLaunchProfile ActiveProfile { get; set; }

        List<IWritableLaunchProfile> Profiles { get; }

        Dictionary<string, object> GlobalSettings { get; }
    }

    /// <summary>
    /// Reads and writes the project's launch settings.
    /// </summary>
    public interface ILaunchSettingsProvider
    {
        ILaunchSettings CurrentSnapshot { get; }
    }

    /// <summary>
    /// Exported with metadata "JsonSection" (the top-level section name) and "SerializationType"
    /// (the type the section is read into).
    /// </summary>
    public interface ILaunchSettingsSerializationProvider
    {
    }
}
