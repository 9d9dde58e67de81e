/*
 * Registers param-closure-this, a param tag whose type is rewritten into a callable that takes
 * that type as $this.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("param-closure-this")]
    public class ParamClosureThisTag : ParamTag
    {
        public override string TypeName
        {
            get => base.TypeName;
            // For example the type Foo becomes "callable(Foo $this)"; an empty type is stored as
            // null.
            protected set => base.TypeName = string.IsNullOrEmpty(value) ? null : $"callable({value} $this)";
        }

        /// <summary>
        /// The rewritten type has no matching source text, so no span is reported.
        /// </summary>
        public override PHP.Text.Span TypeNameSpan => Span.Invalid;
    }
}
