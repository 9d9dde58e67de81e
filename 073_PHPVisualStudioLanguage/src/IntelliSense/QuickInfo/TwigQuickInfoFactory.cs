using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.IntelliSense.QuickInfo
{
    /// <summary>
    /// Quick info and glyphs of nodes for the template editors (Twig, Blade, Smarty) and their
    /// completion lists.
    /// </summary>
    public static class TwigQuickInfoFactory
    {
        /// <summary>
        /// The tooltip of <paramref name="node"/>: the WPF tooltip, or with <paramref name="asString"/>
        /// its plain text in a text block. Null where the node has no quick info.
        /// </summary>
        public static UIElement GetContent(INode node, NamingContext naming, int overloadsCount, ICallSiteContext binding, IProject project, bool asString)
        {
            var features = asString ? QuickInfoFeatures.AsString : QuickInfoFeatures.DefaultTooltipFeatures;
            var content = QuickInfoContentHelper.GetQuickInfoContent(node, naming, binding, features, overloadsCount, project);
            return content as UIElement ?? (content is string text ? new TextBlock { Text = text } : null);
        }

        /// <summary>The 16x16 image of <paramref name="node"/>'s kind.</summary>
        public static ImageSource GetGlyph(INode node) => GlyphHelpers.GetImage(node.ImageMoniker());
    }
}
