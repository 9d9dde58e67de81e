using System.Linq;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// Container of symbols representing template generic type arguments in current context.
    /// </summary>
    struct TypeArgsCollection
    {
        /// <summary>
        /// Generic arguments.
        /// </summary>
        readonly GenericArgumentTypeRef[] _generics;

        /// <summary>
        /// Immutable empty collection of type arguments.
        /// </summary>
        public static TypeArgsCollection Empty => default(TypeArgsCollection);

        /// <summary>
        /// Creates type context from specified context element.
        /// </summary>
        public static TypeArgsCollection Create(LangElement context)
        {
            // One entry per template tag, in the order the doc block lists them; an empty result
            // collapses to Empty.
            var list = new ValueList<GenericArgumentTypeRef>();

            foreach (var templateTag in PHPDoc.TemplateVars(context))
            {
                // Bounds are never read from the tag, so every argument is created unbounded.
                var bound = (ITypeRef)null;

                list.Add(new GenericArgumentTypeRef(templateTag.Identifier.Name, bound));
            }

            // Returning Empty keeps the default state with a null array, which IsEmpty and
            // TryGetArgument both accept.
            return list.Count != 0
                ? new TypeArgsCollection(list.ToArray())
                : Empty;
        }

        /// <summary>
        /// A default instance has a null array, so null counts as empty too.
        /// </summary>
        public bool IsEmpty => _generics == null || _generics.Length == 0;

        TypeArgsCollection(GenericArgumentTypeRef[] generics)
        {
            _generics = generics;
        }

        /// <summary>
        /// Gets value indicating given name is defined by template as generic argument.
        /// </summary>
        public bool TryGetArgument(Name name, out ITypeRef tref)
        {
            if (_generics != null)
            {
                for (int i = 0; i < _generics.Length; i++)
                {
                    // First match wins, so a repeated template name resolves to its earliest
                    // declaration.
                    if (_generics[i].Name == name)
                    {
                        tref = _generics[i];
                        return true;
                    }
                }
            }

            tref = null;
            return false;
        }

        public bool TryGetArgument(QualifiedName name, out ITypeRef tref)
        {
            tref = null;
            // Only an unqualified single-segment name can denote a template argument; anything
            // with a namespace or leading separator always fails.
            return name.IsSimpleName && !name.IsFullyQualifiedName && TryGetArgument(name.Name, out tref);
        }
    }
}
