/*
 * Holds prebuilt PHP version numbers and function names as static readonly fields, so callers
 * compare against one shared instance instead of building a new Version or Name for each check.
 */
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    internal struct WellKnown
    {
        /// <summary>
        /// Built from major and minor only, so Build and Revision are -1.
        /// </summary>
        public static readonly Version _version_72 = new Version(7, 2);
        public static readonly Version _version_73 = new Version(7, 3);
        public static readonly Version _version_80 = new Version(8, 0);
        public static readonly Version _version_81 = new Version(8, 1);
        public static readonly Version _version_82 = new Version(8, 2);

        public static readonly Name _name_define = new Name("define");
        public static readonly Name _name_explode = new Name("explode");
        public static readonly Name _name_file_get_contents = new Name("file_get_contents");
        public static readonly Name _name_fopen = new Name("fopen");
        public static readonly Name _name_assert = new Name("assert");
        public static readonly Name _is_callable = new Name("is_callable");
    }
}
