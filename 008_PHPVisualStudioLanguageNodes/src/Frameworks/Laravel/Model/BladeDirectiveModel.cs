namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// Blade directive entry. Prefix and suffix stay null when the usual "@" and "()" form applies.
    /// </summary>
    internal sealed class BladeDirectiveModel
    {
        /// <summary>
        /// Directive name inside blade.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Directive prefix if this was discovered instead of "@", for example "#" or other custom symbol.
        /// </summary>
        public string prefix { get; set; }
        /// <summary>
        /// Directive suffix if this was discovered instead of "()", for example "{" or other custom symbol.
        /// </summary>
        public string suffix { get; set; }
    }
}
