using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Smarty.Classification;
using Renvilia.VisualStudio.Smarty.Framework;
using Renvilia.VisualStudio.Smarty.PhpAnalysis;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Utils
{
    /// <summary>
    /// Helper class to obtain information f files and project.
    /// </summary>
    internal static class SmartyUtils
    {
        /// <summary>
        /// Ensures that the value of the provided value isn't null.
        /// </summary>
        /// <param name="value">Value to check.</param>
        /// <param name="name">Name of value (to trhow exception if null).</param>
        internal static void ThrowIfNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Returns the buffer's single instance of T, creating and storing it on first use, so all
        /// callers share it.
        /// </summary>
        internal static T GetProvider<T>(ITextBuffer buffer)
            where T : new()
        {
            if (buffer.Properties.TryGetProperty(typeof(T), out T provider))
            {
                return provider;
            }
            else
            {
                T p = new T();
                buffer.Properties.AddProperty(typeof(T), p);
                return p;
            }
        }

        /// <summary>
        /// The setting holds left and right delimiters separated by one space; with fewer than two
        /// parts, indexing throws. A null project leaves both refs unchanged.
        /// </summary>
        internal static void GetSmartyDelimiters(this IProject project, ref string left, ref string right)
        {
            if (project != null)
            {
                string[] delimiters = project.Settings
                    .GetProperty<string>(ProjectProperties.SmartyDelimiter)
                        .Split(new char[] { ' ' });
                left = delimiters[0];
                right = delimiters[1];
            }
        }

        /// <summary>
        /// We need all variable declared into php code.
        /// While the project is loading, we parse files to
        /// obtain all symbols defined in php code. That parsing
        /// can generate Smarty Variables but these variables need an
        /// IPhpFrameworkProjectSession provided by other node into a table.
        /// These smarty variables until this method will contain framework = null;
        /// </summary>
        /// <param name="project">Project with which we want to retrieve all Smarty Variables.</param>
        /// <returns>All Smarty Variables of the project.</returns>
        internal static IEnumerable<IVariableNode> GetSmartyVariables(this IProject project)
        {
            // Returns null, not an empty sequence, for projects that are not containers; callers
            // must check.
            if (!(project is ICommonProjectContainer container))
            {
                return null;
            }

            return container.GetFrameworkSession<SmartyFramework>()
                .SelectMany(f => ConstructProvider<SmartyAssignVisitor>.GetConstructs(f).
                        OfType<SmartyVariableNode>());
        }
    }
}
