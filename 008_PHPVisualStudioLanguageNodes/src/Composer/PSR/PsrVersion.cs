namespace PHP.VisualStudio.Language.Nodes.Composer.PSR
{
    /// <summary>
    /// Helps define which PSR version to apply for autoloading feature.
    /// </summary>
    public enum PsrVersion
    {
        /// <summary>
        /// Used when neither PSR-0 nor PSR-4 applies to an autoload entry.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// PSR-0 autoload standard (deprecated).
        /// </summary>
        Psr0 = 1,

        /// <summary>
        /// PSR-4 autoload standard (to be used).
        /// </summary>
        Psr4 = 2,
    }
}
