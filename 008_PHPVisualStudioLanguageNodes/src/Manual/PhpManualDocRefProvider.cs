using System.Text;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Manual
{
    /// <summary>
    /// Location of the nodes of the built-in PHP manual: help links go to the pages of the PHP manual web site, declarations
    /// are shown as generated code.
    /// </summary>
    public sealed class PhpManualDocRefProvider : DefaultLibraryNodeLocation, IDocRefProvider
    {
        static readonly PhpStubsNodesLocation s_manualLocation = new PhpStubsNodesLocation();

        /// <summary>
        /// Gets the manual page of <paramref name="name"/> in <paramref name="category"/> (<c>function</c>, <c>class</c>, a class name for its methods,
        /// <c>language</c>), e.g. <c>function.str-replace</c>.
        /// </summary>
        internal static string GetHelpUrlInternal(string category, string name) => PhpStubsNodesLocation.GetHelpUrlInternal(category, name);

        /// <summary>
        /// Gets the manual page of an auto-global variable (<c>_GET</c> gives <c>reserved.variables.get</c>).
        /// </summary>
        public static string GetAutoGlobalVarHelpUrl(string name)
        {
            var sb = new StringBuilder();
            foreach (var ch in name.TrimStart('$', '_'))
            {
                if (ch != '_') sb.Append(char.ToLowerInvariant(ch));
            }

            return PhpStubsNodesLocation.GetHelpUrlInternal("reserved.variables." + sb.ToString());
        }

        /// <summary>
        /// Gets the manual page of <c>$this</c>: the basics of classes and objects.
        /// </summary>
        public static string GetThisVarHelpUrl() => PhpStubsNodesLocation.GetHelpUrlInternal("language.oop5.basic");

        public string GetHelpUrl(string category, string name) => GetHelpUrlInternal(category, name);

        public override bool TryGetHelpUri(INode node, out string uri) => s_manualLocation.TryGetHelpUri(node, out uri);

        public override INodeSpan GetNodeSpan(INode node) => s_manualLocation.GetNodeSpan(node);
    }

    /// <summary>
    /// Helpers for the names used in the PHP manual.
    /// </summary>
    internal static class ManualUtils
    {
        /// <summary>
        /// Gets the form a name has in the manual page names: lower case, '_' and '\' as '-', no leading '\' or '_'
        /// (<c>str_replace</c> gives <c>str-replace</c>, <c>__construct</c> gives <c>construct</c>).
        /// </summary>
        public static string F1HelpNormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(name.Length);
            foreach (var ch in name.TrimStart('\\', '_'))
            {
                sb.Append(ch == '_' || ch == '\\' ? '-' : char.ToLowerInvariant(ch));
            }

            return sb.ToString();
        }
    }
}
