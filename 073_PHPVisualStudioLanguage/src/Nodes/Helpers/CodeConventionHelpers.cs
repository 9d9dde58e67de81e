using System;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Set of helper functions to manipulate with diagnostic conventions.
    /// </summary>
    internal static class CodeConventionHelpers
    {
        /// <summary>
        /// Every member forwards to ConventionUtils so there is a single implementation of the
        /// convention rules.
        /// </summary>
        public static string DefaultConventionName => ConventionUtils.DefaultConventionName;

        /// <summary>
        /// Parses error severity from string enum or value.
        /// Returns existing value if given string is not valid enum or value.
        /// </summary>
        public static ErrorSeverity ParseSeverity(ReadOnlySpan<char> value, ErrorSeverity oldseverity) => ConventionUtils.ParseSeverity(value, oldseverity);

        /// <summary>
        /// Parses error severity from string enum or value.
        /// Returns existing value if given string is not valid enum or value.
        /// </summary>
        public static ErrorSeverity ParseSeverity(string value, ErrorSeverity oldseverity) => ConventionUtils.ParseSeverity(value, oldseverity);
    }
}
