using System;

namespace PHP.VisualStudio.Language.OptionPages
{
    /// <summary>
    /// Applies only to properties, at most once each; the resource IDs name keys in
    /// CodePreviewResource, and a missing key yields no sample.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    internal class CodePreviewAttribute : Attribute
    {
        /// <summary>
        /// ResX identifier to a code sample
        /// </summary>
        public string CodeEnabledResourceId { get; set; }

        /// <summary>
        /// ResX identifier to a code sample
        /// </summary>
        public string CodeDisabledResourceId { get; set; }
    }
}
