/*
 * Picks Solution Explorer icons for PHP projects: on-disk files get an icon looked up by their
 * extension, and the project root gets the project icon. Other nodes and unmapped extensions are
 * left unchanged.
 */
using System.Collections.Generic;
using System.Composition;
using System.IO;
using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Provides custom icons for tree nodes in the Solution Explorer.
    /// </summary>
    [Export(typeof(IProjectTreePropertiesProvider))]
    [Order(1)]
    [AppliesTo("PHP")]
    internal class ProjectTreePropertiesProvider : IProjectTreePropertiesProvider
    {
        /// <summary>
        /// Lookup ignores case, so ".PHP" maps the same way as ".php".
        /// </summary>
        private static readonly Dictionary<string, ProjectImageMoniker> s_iconsByExtension = new Dictionary<string, ProjectImageMoniker>(System.StringComparer.OrdinalIgnoreCase)
        {
            { ".php", ProjectImageMonikers.PhpFileNode },
            { ".tpl", ProjectImageMonikers.SmartyNode },
        };

        public void CalculatePropertyValues(IProjectTreeCustomizablePropertyContext propertyContext, IProjectTreeCustomizablePropertyValues propertyValues)
        {
            // This check comes first, so a node flagged as both file-on-disk and project root is
            // treated as a file.
            if (propertyValues.Flags.Contains(ProjectTreeFlags.Common.FileOnDisk))
            {
                // Gives an empty string for a name without a dot, which matches no entry.
                var extension = Path.GetExtension(propertyContext.ItemName);
                if (extension != null && s_iconsByExtension.TryGetValue(extension, out var icon))
                {
                    propertyValues.Icon = icon;
                }
            }
            else if (propertyValues.Flags.Contains(ProjectTreeFlags.Common.ProjectRoot))
            {
                propertyValues.Icon = ProjectImageMonikers.PhpProjectNode;
            }
        }
    }
}
