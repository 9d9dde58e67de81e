using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Phalanger
{
    /// <summary>
    /// A property page whose settings belong to the configurations selected in the project
    /// properties (all of them at once, or one).
    /// </summary>
    internal abstract class ConfigDependentPageBase : CommonPropertyPage
    {
        /// <summary>What a property shows when the selected configurations disagree on it: nothing.</summary>
        protected const string TristatePropertyValue = null;

        /// <summary>The configurations the page edits, from the browse objects the shell gave the page.</summary>
        protected IEnumerable<ProjectConfig> SelectedConfigs
        {
            get
            {
                foreach (var obj in SelectedObjects)
                {
                    if (obj is ProjectConfig config)
                    {
                        yield return config;
                    }
                    else if (obj is IVsCfgBrowseObject browse && ErrorHandler.Succeeded(browse.GetCfg(out IVsCfg cfg)) && cfg is ProjectConfig cfgConfig)
                    {
                        yield return cfgConfig;
                    }
                }
            }
        }

        /// <summary>
        /// The property's value in the selected configurations; <paramref name="ambiguous"/> tells
        /// that the configurations disagree, and the value is then the first configuration's.
        /// </summary>
        protected string GetConfigProperty(string propertyName, out bool ambiguous)
        {
            ambiguous = false;
            string value = null;
            var first = true;
            foreach (var config in SelectedConfigs)
            {
                var configValue = config.GetConfigurationProperty(propertyName, true);
                if (first)
                {
                    value = configValue;
                    first = false;
                }
                else if (!string.Equals(value ?? string.Empty, configValue ?? string.Empty, StringComparison.Ordinal))
                {
                    ambiguous = true;
                    break;
                }
            }
            return first && Project != null ? Project.GetProjectProperty(propertyName, true) : value;
        }

        /// <summary>Writes the property to every selected configuration.</summary>
        protected void SetConfigProperty(string propertyName, string value)
        {
            foreach (var config in SelectedConfigs)
            {
                config.SetConfigurationProperty(propertyName, value);
            }
        }
    }
}
