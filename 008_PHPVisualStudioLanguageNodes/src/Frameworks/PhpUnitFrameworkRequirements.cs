/*
 * Describes PHP-version and PHP-extension constraints that a framework can declare. Each one
 * formats itself for display through ToString and is checked through Validate against a detected
 * PHP version.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Frameworks;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
	/// Represents the version of php.
	/// </summary>
	public class PhpVersionRequirement : IPhpFrameworkRequirement
    {
        /// <summary>
        /// Minimal version.
        /// </summary>
        public Version MinVersion { get; set; }

        /// <summary>
        /// Maximal version.
        /// </summary>
        public Version MaxVersion { get; set; }

        public override string ToString()
        {
            // Each bound that is set adds one clause; e.g. MinVersion 7.1 and MaxVersion 8.0
            // produce "PHP >= 7.1, <= 8.0", and no bounds at all produce "Any PHP".
            var list = new List<string>();
            if (MinVersion != null) list.Add(">= " + MinVersion.ToString());
            if (MaxVersion != null) list.Add("<= " + MaxVersion.ToString());
            if (list.Count == 0) return "Any PHP";

            return "PHP " + string.Join(", ", list);
        }

        public bool Validate(Version phpVersion, string phpExecutable, out string message)
        {
            message = null;

            // When the PHP version is unknown (null) the requirement passes; both bounds are
            // inclusive, and message is left null on every path.
            if (phpVersion != null)
            {
                if (MinVersion != null && phpVersion < MinVersion)
                {
                    return false;
                }

                if (MaxVersion != null && phpVersion > MaxVersion)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Represents extension requirement.
    /// </summary>
    public class PhpExtensionRequirement : IPhpFrameworkRequirement, IPhpExtensionRequirement
    {
        /// <summary>
        /// Optional. List of required PHP extensions to be loaded.
        /// </summary>
        public IReadOnlyCollection<string> Extensions { get; set; }

        public override string ToString()
        {
            // With no extensions the text is empty rather than a bare label; e.g. curl and json
            // give "Extensions: curl, json".
            if (Extensions == null || Extensions.Count == 0)
                return string.Empty;
            return "Extensions: " + string.Join(", ", Extensions);
        }

        public bool Validate(Version phpVersion, string phpExecutable, out string message)
        {
            message = null;
            return true;
        }
    }
}
