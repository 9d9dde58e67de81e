/*
 * Models a library method declared by an @method doc-block tag, keeping the base library method
 * behaviour and changing only its doc-block flag and text form.
 */
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    internal class PhpDocLibraryMethodNode : LibraryMethodNode
    {
        public override bool IsFromDocBlock => true;

        protected internal PhpDocLibraryMethodNode(Renvilia.PHP.Manual.Model.Function node, BaseNode scope)
            : base(node, scope)
        {
        }

        public override string ToString()
        {
            // The "Library (@method)" prefix sets these apart from other library methods when the
            // node is shown as text.
            return $"Library (@method): {FunctionHelpers.HeaderString(this, returnTypeHint: TypeHintKind.AnyTypeHint)}";
        }
    }
}
