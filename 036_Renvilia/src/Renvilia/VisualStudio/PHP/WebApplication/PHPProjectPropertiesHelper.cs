using System;
using PHP.VisualStudio.Configuration;

namespace Renvilia.VisualStudio.PHP.WebApplication;

/// <summary>
/// Provides shared access to PHP Dev Server properties.
/// </summary>
/// <remarks>These properties are not stored in common project file, they are stored in aspnet.suo or user project file.</remarks>
internal static class PHPProjectPropertiesHelper
{
    private const string DefaultIisExpressProjectUrl = "http://localhost:{0}/";

    /// <summary>
    /// Gets the configured <see cref="StartActionEnum"/>.
    /// </summary>
    internal static StartActionEnum GetStartActionProperty(this PWAProject project)
    {
        // Parsing ignores case, and a missing or unknown value falls back to CurrentPage.
        return Enum.TryParse<StartActionEnum>(project.GetUserProjectProperty(StartOptionsPropertyPageTag.StartAction.ToString()), true, out var __action) ? __action : StartActionEnum.CurrentPage;
    }

    internal static string GetStartUrlProperty(this PWAProject project)
    {
        return project.GetUserProjectProperty(StartOptionsPropertyPageTag.StartUrlValue.ToString());
    }

    internal static string GetSpecificPageProperty(this PWAProject project)
    {
        return project.GetUserProjectProperty(StartOptionsPropertyPageTag.SpecificPageValue.ToString());
    }

    /// <summary>
    /// Gets custom server URL.
    /// </summary>
    internal static string GetCustomServerUrlProperty(this PWAProject project)
    {
        var result = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.CustomServerUrl.ToString());

        // A trailing slash is added so relative pages can be appended. A value already ending in
        // either slash kind is left alone, and empty or null is returned as is.
        if (!string.IsNullOrEmpty(result) && result[result.Length - 1] != '\\' && result[result.Length - 1] != '/')
        {
            result += "/";
        }

        return result;
    }

    internal static PublishEventEnum GetPublishEventProperty(this PWAProject project)
    {
        return Enum.TryParse<PublishEventEnum>(project.ServerSettingsGetter()(StartOptionsPropertyPageTag.PublishEvent.ToString()), true, out var __event) ? __event : PublishEventEnum.None;
    }

    internal static string GetPublishBeforeDebugProfileProperty(this PWAProject project)
    {
        var result = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.PublishBeforeDebugProfile.ToString());

        if (string.IsNullOrEmpty(result))
        {
            return null;
        }

        // A value made only of spaces becomes null rather than an empty profile name.
        result = result.Trim();
        if (result.Length == 0)
        {
            return null;
        }

        return result;
    }

    internal static string GetIISProjectUrlProperty(this PWAProject project, out bool dirty)
    {
        var result = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.IISProjectUrl.ToString());    // ex. http://localhost:49740/

        if (string.IsNullOrWhiteSpace(result))
        {
            // The port is drawn from the project's directory, so it is stable per project; dirty
            // tells the caller to persist it.
            var port = global::PHP.Project.TcpUtils.GetAvailablePort(System.IO.Path.GetDirectoryName(project.Url));

            // Note: this is based on the fact that the $(ProjectDir) is unique on a system
            result = string.Format(DefaultIisExpressProjectUrl, port);
            dirty = true;
        }
        else
        {
            dirty = false;
        }
        return result;
    }

    internal static bool TrySetIISProjectUrlProperty(this PWAProject project, string value)
    {
        try
        {
            project.ServerSettingsSetter()(StartOptionsPropertyPageTag.IISProjectUrl.ToString(), value);
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Note that we don't need to store or set the project startup as <see cref="PublishEventEnum.AfterBuild"/> event handles the file copying.
    /// </summary>
    internal static void SetStartupFileProperty(this PWAProject project, string relativeFileName)
    {
        // The start action is switched to SpecificPage first; otherwise the stored page value
        // would be ignored.
        project.SetUserProjectProperty(StartOptionsPropertyPageTag.StartAction.ToString(), StartActionEnum.SpecificPage.ToString());

        project.SetUserProjectProperty(StartOptionsPropertyPageTag.SpecificPageValue.ToString(), relativeFileName);
    }

    /// <summary>
    /// Gets the configured PHP debugging server property value.
    /// </summary>
    /// <returns></returns>
    internal static ServerEnum GetDebugServerProperty(this PWAProject project)
    {
        var setting = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.Server.ToString());
        if (string.IsNullOrEmpty(setting) || !Enum.TryParse<ServerEnum>(setting, true, out var value))
        {
            // otherwise get global default
            var usedefault = Shell.Registry.GetDTERegistryValue("\\WebProjects", "UseIISExpressByDefault");
            // IIS Express becomes the default only when the registry value is a nonzero int and
            // IIS Express is installed; anything else falls back to the development server.
            value = (usedefault is int && (int)usedefault != 0 && PhpConfiguration.FindIISExpress() != null) // "false" is set when user already made his choice
                ? ServerEnum.IISExpress : ServerEnum.ASPNetDevelopmentServer;
        }

        return value;
    }

    /// <summary>
    /// Gets the configured PHP Development Server port property value.
    /// </summary>
    internal static int GetPHPDevPortProperty(this PWAProject project, out bool dirty)
    {
        var setting = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.PHPDevPort.ToString());
        // A missing or non-numeric port yields a generated one with dirty set; the caller decides
        // whether to store it.
        if (string.IsNullOrEmpty(setting) || !int.TryParse(setting, out var value))
        {
            value = global::PHP.Project.TcpUtils.GetAvailablePort(System.IO.Path.GetDirectoryName(project.Url));
            dirty = true;
        }
        else
        {
            dirty = false;
        }

        return value;
    }

    /// <summary>
    /// Stores the PHP Development Server port property.
    /// </summary>
    internal static bool TrySetPHPDevPortProperty(this PWAProject project, int value)
    {
        try { project.ServerSettingsSetter()(StartOptionsPropertyPageTag.PHPDevPort.ToString(), value.ToString()); }
        catch { return false; }
        return true;
    }

    /// <summary>
    /// Gets the configured PHP Development Server routing script property value.
    /// </summary>
    internal static string GetPHPDevRoutingProperty(this PWAProject project)
    {
        var value = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.PHPDevRouting.ToString());
        // A value of only spaces counts as unset. No routing script means php.exe serves files
        // directly.
        if (value != null) value = value.Trim();   // handle spaces as null
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Gets the configured PHP Development Server hostname property value.
    /// </summary>
    internal static string GetPHPDevHostNameProperty(this PWAProject project)
    {
        var value = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.PHPDevHostName.ToString());
        if (value != null) value = value.Trim();   // handle spaces as null
        // A blank hostname becomes "localhost", so callers never receive null.
        return string.IsNullOrEmpty(value) ? "localhost" : value;
    }

    /// <summary>
    /// Gets the configured AutomaticPort property value.
    /// </summary>
    internal static bool GetPHPDevAutoPortProperty(this PWAProject project)
    {
        var automatic = project.ServerSettingsGetter()(StartOptionsPropertyPageTag.PHPDevAutoPort.ToString());
        // A missing or unparsable value means automatic, so a project with no stored setting picks
        // a free port.
        if (!bool.TryParse(automatic, out var result))
            result = true;  // default

        return result;
    }

    private static Func<string, string> ServerSettingsGetter(this PWAProject project)
    {
        // The storage choice is re-read on every call, so the getter and setter follow a flag that
        // changes between calls.
        if (project.SaveServerSettingsInUserFileProperty())
        {
            return project.GetUserProjectProperty;
        }
        else
        {
            return name => project.GetProjectProperty(name, resetCache: false);
        }
    }

    internal static Action<string, string> ServerSettingsSetter(this PWAProject project)
    {
        if (project.SaveServerSettingsInUserFileProperty())
        {
            return project.SetUserProjectProperty;
        }
        else
        {
            return project.SetProjectProperty;
        }
    }

    internal static bool SaveServerSettingsInUserFileProperty(this PWAProject project)
    {
        // The flag itself always lives in the project file and defaults to false when absent or
        // invalid.
        return bool.TryParse(project.GetProjectProperty(StartOptionsPropertyPageTag.SaveServerSettingsInUserFile.ToString(), resetCache: false), out var result) ? result : false;
    }

    /// <summary>
    /// Gets the configured PHPDebugging property value.
    /// </summary>
    /// <returns><c>true</c> is the value is not set or invalid.</returns>
    internal static bool GetPHPDebuggingProperty(this PWAProject project)
    {
        var value = project.GetUserProjectProperty(StartOptionsPropertyPageTag.PHPDebugging.ToString());
        if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out var result))
            return true; // default

        return result;
    }

    internal static bool GetJsDebuggingProperty(this PWAProject project)
    {
        var value = project.GetUserProjectProperty(StartOptionsPropertyPageTag.JsDebugging.ToString());
        if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out var result))
            return false; // default

        return result;
    }

    internal static bool GetSilverlightDebuggingProperty(this PWAProject project)
    {
        var value = project.GetUserProjectProperty(StartOptionsPropertyPageTag.SilverlightDebugging.ToString());
        if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out var result))
            return false; // default

        return result;
    }
}
