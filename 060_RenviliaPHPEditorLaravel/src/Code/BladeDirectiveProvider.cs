/*
 * Lists the Blade directives known for a project. Custom constructs that BladeExtensibilityVisitor
 * gathered from each Blade framework session come first, followed by the built-in keywords wrapped
 * as nodes.
 */
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Editor.Htmlx;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Editor.Laravel.Code
{
    static class BladeDirectiveProvider
    {
        internal static IEnumerable<INode> GetDirectives(this IProject project)
        {
            if (project is ICommonProjectContainer container)
            {
                return container.GetFrameworkSession<BladeFramework>().SelectMany(f => ConstructProvider<BladeExtensibilityVisitor>.GetConstructs(f)).Concat(KnownBladeKeywords.Keywords.Select(meta => new BladeKeywordNode(meta)));
            }

            // Projects that are not common-project containers yield null, not an empty sequence.
            return null;
        }

        /// <summary>
        /// Wraps built-in keyword metadata so that the node's summary is read from that metadata.
        /// </summary>
        sealed class BladeKeywordNode : KeywordNode
        {
            BladeKeywordMeta Meta { get; }

            public BladeKeywordNode(BladeKeywordMeta meta) : base(meta.Name, meta.Url, null) => Meta = meta;
            public override string Summary => Meta.Summary;
        }
    }
}
