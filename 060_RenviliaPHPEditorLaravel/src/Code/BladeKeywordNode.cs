/*
 * Keyword node for a custom Blade directive that also carries the source span where the directive
 * was registered.
 */
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Editor.Htmlx;

namespace Renvilia.PHP.Editor.Laravel.Code
{
    class BladeKeywordNode : KeywordNode, INodeWithSpan
    {
        INodeSpan _span;

        public BladeKeywordNode(string name, string helpUrl, string description, INodeSpan span) : base(name, helpUrl, description) => _span = span;

        public INodeSpan NodeSpan => this._span;
    }
}
