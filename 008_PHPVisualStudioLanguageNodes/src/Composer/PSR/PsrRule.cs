/*
 * Holds one PSR autoload mapping: a namespace prefix, the path it maps to, and the PSR version it
 * follows.
 */
namespace PHP.VisualStudio.Language.Nodes.Composer.PSR
{
    public struct PsrRule
    {
        public static PsrRule[] EmptyArray => ArrayUtils<PsrRule>.Empty;

        public PsrRule(PsrVersion version, string prefix, string path)
        {
            this.Version = version;
            this.Prefix = prefix;
            this.Path = path;
        }

        /// <summary>
        /// Renders as 'prefix' =&gt; 'path' and leaves out Version.
        /// </summary>
        public override string ToString() => "'" + this.Prefix + "' => '" + this.Path + "'";

        public string Prefix;
        public string Path;
        public PsrVersion Version;
    }
}
