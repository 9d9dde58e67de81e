using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Runtime.CompilerServices;
using Name = Renvilia.PHP.Syntax.Name;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    public static class TemplateTypeHelpers
    {
        /// <summary>
        /// Template type variables defined by PHPDoc fined in current context (based on the element's scope).
        /// </summary>
        public static TemplateTypesEnumerable TemplateTypeVars(this ILangElement context) => new TemplateTypesEnumerable(context);

        /// <summary>
        /// Gets value indicating the identifier represents a template type parameter in given context based on the element's scope.
        /// </summary>
        /// <param name="context">Context to enumerate declared type templates.</param>
        /// <param name="name">Identifier to resolve as a template type.</param>
        /// <param name="tag">Type alias describing the template type.</param>
        public static bool TryGetTemplateVar(ILangElement context, Name name, out TemplateType tag)
        {
            // A name containing a backslash is qualified, so it is never treated as a template
            // parameter, and a null value is never matched.
            if (name.Value != null && name.Value.IndexOf('\\') < 0)
            {
                foreach (var template in TemplateTypeVars(context))
                {
                    // The first match wins, so a type-level template hides a method or function
                    // template of the same name, and both hide a file-level one.
                    if (template.Name.Equals(name))
                    {
                        tag = template;
                        return true;
                    }
                }
            }

            tag = default;
            return false;
        }

        public struct TemplateType
        {
            public TypeAliasTag Tag;
            public ILangElement Scope;

            public Name Name => Tag.Identifier.Name;
        }

        /// <summary>
        /// Order of docblock entries enumerated:
        /// 1. entries are enumerated by scope in the following order:
        ///    - doc-block of the containing type
        ///    - doc-block of the containing method or function
        ///    - file-level (source unit) type definitions
        /// 2. Order of entries of the same level is given by the order of type aliases in the doc-block.
        /// </summary>
        public struct TemplateTypesEnumerable
        {
            public ILangElement Context { get; }

            internal TemplateTypesEnumerable(ILangElement context) => Context = context;

            public TemplateTypesEnumerator GetEnumerator() => new TemplateTypesEnumerator(Context);
        }

        /// <summary>
        /// This is a ref struct because it holds a span over the file-level definitions. It cannot
        /// be boxed, stored in a field of a class or kept across an await.
        /// </summary>
        public ref struct TemplateTypesEnumerator
        {
            ILangElement _fn_todo;
            ReadOnlySpan<TypeAliasTag> _global_aliases;
            DocBlockEntriesEnumerator<TypeAliasTag> _entries;
            ILangElement _elementsScope;
            TemplateType _current;

            internal TemplateTypesEnumerator(ILangElement context)
            {
                _fn_todo = default;
                _entries = default;
                _elementsScope = null;
                _global_aliases = ReadOnlySpan<TypeAliasTag>.Empty;
                _current = default;

                // This walks from the element outward, and later assignments overwrite earlier
                // ones. With nested types or functions, the outermost type and the outermost
                // method or function are the ones kept.
                for (var node = context; node != null; node = node.ContainingElement)
                {
                    if (node is MethodDecl || node is FunctionDecl)
                    {
                        _fn_todo = node;
                    }
                    else if (node is TypeDecl)
                    {
                        _entries = GetEntries(node);
                        _elementsScope = node;
                    }
                    else if (node is GlobalCode gcode)
                    {
                        if (gcode.ContainingSourceUnit is ISourceUnitWithTypeDefs src)
                        {
                            _global_aliases = src.TypeDefs.AsSpan();
                        }
                    }
                }
            }

            private static DocBlockEntriesEnumerator<TypeAliasTag> GetEntries(ILangElement node)
                => node.GetPHPDoc() is IDocBlock phpdoc
                    ? phpdoc.OfType<TypeAliasTag>().GetEnumerator()
                    : default;

            public TemplateType Current => _current;

            public bool MoveNext()
            {
                while (true)
                {
                    if (_entries.MoveNext())
                    {
                        _current = new TemplateType
                        {
                            Tag = _entries.Current,
                            Scope = _elementsScope,
                        };
                        return true;
                    }

                    // Once the type's entries run out, this switches to the method or function
                    // doc-block. Clearing _fn_todo makes the switch happen only once.
                    if (_fn_todo != null)
                    {
                        _entries = GetEntries(_fn_todo);
                        _elementsScope = _fn_todo;
                        _fn_todo = null;
                        continue;
                    }

                    // Both doc-block levels are done, so iteration falls through to the file-level
                    // definitions.
                    break;
                }

                if (_global_aliases.Length != 0)
                {
                    _current = new TemplateType
                    {
                        Tag = _global_aliases[0],
                        Scope = null,
                    };
                    // Dropping the head of the span moves to the next definition, so the span
                    // shrinks to empty after the last one.
                    _global_aliases = _global_aliases.Slice(1);

                    return true;
                }

                // Current is reset to default after the end, so a stale entry is not left in
                // Current.
                _current = default;
                return false;
            }
        }
    }
}
