using System;

namespace Renvilia.PHP.DocComments
{
    /// <summary>
    /// Known type names starting with a lower case, fully qualified namespace-less, immutable.
    /// </summary>
    class CommonDocTypeNames
    {
        /// <summary>Merged boolean type. <c>true|false</c>.</summary>
        public static string Bool => "bool";

        /// <summary>Void informs nothing is returned.</summary>
        public static string Void => "void";

        /// <summary>Any value.</summary>
        public static string Mixed => "mixed";
        
        /// <summary>Never returns.</summary>
        public static string Never => "never";

        /// <summary>
        /// Singleton array instance of <c>{ @see Void }</c>
        /// </summary>
        public static readonly string[] VoidArray = new[] { Void };

        /// <summary>
        /// Singleton array instance of <c>{ @see Mixed }</c>
        /// </summary>
        public static readonly string[] MixedArray = new[] { Mixed };

        /// <summary>
        /// Singleton array instance of <c>{ @see Never }</c>
        /// </summary>
        public static readonly string[] NeverArray = new[] { Never };
    }
}
