using System;
using System.Linq;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.ControlFlow.Collections;

namespace Renvilia.PHP.ControlFlow
{
    public static class NameUtils
    {
        public struct SpecialNames
        {
            /// <summary>
            /// Name used for the method containing source code outside any function, class declaration, namespace and php tags.
            /// </summary>
            public static readonly QualifiedName globalcode = new QualifiedName(new Name(@"{main}"));

            public static readonly QualifiedName stdClass = new QualifiedName(new Name("stdClass"));
            public static readonly QualifiedName Generator = new QualifiedName(new Name("Generator"));
            public static readonly QualifiedName Collection = new QualifiedName(new Name("Collection"));
            public static readonly QualifiedName ArrayAccess = new QualifiedName(new Name("ArrayAccess"));
            public static readonly QualifiedName Attribute = new QualifiedName(new Name("Attribute"));

            public static readonly QualifiedName SplObjectStorage = new QualifiedName(new Name("SplObjectStorage"));

            public static readonly QualifiedName Iterator = new QualifiedName(new Name("Iterator"));
            public static readonly QualifiedName IteratorAggregate = new QualifiedName(new Name("IteratorAggregate"));
            public static readonly QualifiedName Traversable = new QualifiedName(new Name("Traversable"));
            public static readonly QualifiedName Closure = new QualifiedName(new Name("Closure"));

            public static readonly QualifiedName Exception = new QualifiedName(new Name("Exception"));
            public static readonly QualifiedName Throwable = new QualifiedName(new Name("Throwable"));

            public static readonly QualifiedName SimpleXMLElement = new QualifiedName(new Name("SimpleXMLElement"));
            public static readonly QualifiedName ArrayObject = new QualifiedName(new Name("ArrayObject"));

            public static readonly QualifiedName Stringable = new QualifiedName(new Name("Stringable"));
            public static readonly QualifiedName WP_Error = new QualifiedName(new Name("WP_Error"));

            public static readonly QualifiedName class_alias = new QualifiedName(new Name("class_alias"));
            public static readonly QualifiedName is_a = new QualifiedName(new Name("is_a"));

            public static readonly QualifiedName extract = new QualifiedName(new Name("extract"));
            public static readonly QualifiedName define = new QualifiedName(new Name("define"));
            public static readonly QualifiedName defined = new QualifiedName(new Name("defined"));
            public static readonly QualifiedName constant = new QualifiedName(new Name("constant"));
            public static readonly QualifiedName array_map = new QualifiedName(new Name("array_map"));
            public static readonly QualifiedName compact = new QualifiedName(new Name("compact"));
            public static readonly QualifiedName array_multisort = new QualifiedName(new Name("array_multisort"));
            public static readonly QualifiedName function_exists = new QualifiedName(new Name("function_exists"));

            public static readonly QualifiedName json_decode = new QualifiedName(new Name("json_decode"));
            public static readonly QualifiedName json_validate = new QualifiedName(new Name("json_validate"));

            public static readonly QualifiedName property_exists = new QualifiedName(new Name("property_exists"));
            public static readonly QualifiedName method_exists = new QualifiedName(new Name("method_exists"));

            public static readonly QualifiedName class_exists = new QualifiedName(new Name("class_exists"));
            public static readonly QualifiedName interface_exists = new QualifiedName(new Name("interface_exists"));
            public static readonly QualifiedName trait_exists = new QualifiedName(new Name("trait_exists"));

            public static readonly QualifiedName FFI_CData = new QualifiedName(new Name("CData"), new[] { new Name("FFI") }, true);

            public static readonly QualifiedName Illuminate_Support_Collection = new QualifiedName(new Name("Collection"), new[] { new Name("Illuminate"), new Name("Support") }, true);
            public static readonly QualifiedName Illuminate_Support_Traits_Macroable = new QualifiedName(new Name("Macroable"), new[] { new Name("Illuminate"), new Name("Support"), new Name("Traits") }, true);

            public static readonly QualifiedName PHPUnit_Framework_Attributes_DataProvider = new QualifiedName(new Name("DataProvider"), new[] { new Name("PHPUnit"), new Name("Framework"), new Name("Attributes") }, true);
            public static readonly QualifiedName Pest_TestSuite = new QualifiedName(new Name("TestSuite"), new[] { new Name("Pest") }, true);

            //
            // MAGIC
            //
            public static readonly Name offsetGet = new Name("offsetGet");
            public static readonly Name offsetSet = new Name("offsetSet");
            public static readonly Name current = new Name("current");
            public static readonly Name getIterator = new Name("getIterator");
            public static readonly Name __toString = new Name("__toString");
            public static readonly Name bind = new Name("bind");
            public static readonly Name get = new Name("get");
            /// <summary>
            /// Delegates to the parser's shared name for the invoke magic method, so both refer to
            /// the same value.
            /// </summary>
            public static Name __invoke => Name.SpecialMethodNames.Invoke;
        }

        public const string QualifiedNameSeparatorString = "\\";

        public static QualifiedName MakeQualifiedName(Name name, NamespaceDecl ns)
        {
            // Without a namespace declaration, or in one with no name segments, the result is an
            // unqualified name.
            if (ns != null)
            {
                if (ns.QualifiedName.HasValue)
                {
                    var nsname = ns.QualifiedName.QualifiedName;
                    if (nsname.Namespaces.Length != 0)
                    {
                        // The new name takes only the namespace's segments, not its Name.
                        return new QualifiedName(name, nsname.Namespaces);
                    }
                }
            }

            return new QualifiedName(name);
        }

        /// <summary>
        /// Make the qualified name of type declaration.
        /// </summary>
        /// <param name="type">Type declaration.</param>
        public static QualifiedName MakeQualifiedName(TypeDecl type)
        {
            return type.QualifiedName;
        }

        /// <summary>
        /// Creates qualified name from string.
        /// </summary>
        public static QualifiedName MakeQualifiedName(this string name, bool fullyQualified)
        {
            return QualifiedName.Parse(name, fullyQualified);
        }

        public static QualifiedNameSpec MakeQualifiedNameSpec(this string name, NamingContext naming)
        {
            if (string.IsNullOrEmpty(name)) return QualifiedNameSpec.Empty;
            var hasparams = false;

            QualifiedName qname;
            // A generic or parenthesised spec such as Foo<int> or (Bar|Baz) keeps only the leading
            // name for resolution. The full original text is kept alongside it in the
            // QualifiedNameSpec.
            if (name.AsSpan().IndexOfAny('<', '(') >= 0)
            {
                var span = name.AsSpan();
                // Leading parentheses are skipped so a grouped type such as (A|B) still yields A.
                while (span.Length != 0 && span[0] == '(')
                {
                    span = span.Slice(1);
                }
                int index = 0;
                // Collects backslashes, letters, digits and underscores, stopping at the first
                // other character. For example, Foo\Bar<int> yields Foo\Bar, and an input starting
                // with '<' yields an empty span.
                while (index < span.Length && (span[index] == '\\' || char.IsLetterOrDigit(span[index]) || span[index] == '_'))
                {
                    index++;
                }

                qname = QualifiedName.Parse(span.Slice(0, index), false);
                hasparams = true;
            }
            else
            {
                qname = QualifiedName.Parse(name, false);
            }

            // Reserved names such as self or static must never be alias-translated. An empty
            // context has nothing to translate.
            if (!naming.IsEmpty() && !qname.IsReservedClassName)
            {
                qname = QualifiedName.TranslateAlias(qname, AliasKind.Type, naming.Aliases, naming.CurrentNamespace);
            }

            return new QualifiedNameSpec(qname, hasparams ? name : null);
        }

        /// <summary>
        /// Checks if <see cref="Name.Value"/> is <c>null</c> or an empty <see cref="string"/>.
        /// </summary>
        public static bool IsEmpty(this Name/*!*/ name)
        {
            return string.IsNullOrEmpty(name.Value);
        }

        public static bool IsEmpty(this NamingContext ctx)
        {
            // A null context counts as empty. So does one in the global namespace with no aliases.
            return ctx == null || (ctx.CurrentNamespace == null && (ctx.Aliases == null || ctx.Aliases.Count == 0));
        }

        /// <summary>
        /// Determines whether specified expression is a global variable and the index is a string literal.
        /// </summary>
        /// <param name="itemUse">The expression to check.</param>
        /// <param name="varname">Gets the name of the variable.</param>
        /// <returns>Whether the expression is a global variable.</returns>
        public static bool TryGetGlobalVarName(this ItemUse/*!*/itemUse, out VariableName varname)
        {
            if (IsGlobalVar(itemUse) && itemUse.Index is StringLiteral _literal)
            {
                varname = new VariableName(_literal.Value);
                return true;
            }

            varname = default;
            return false;
        }

        /// <summary>
        /// Used to resolve a local variable name based on <c>@var $name</c> doc tag.
        /// </summary>
        public static bool TryResolveVarName(Renvilia.PHP.DocComments.Tags.TypeVarDescTag tag, out VariableName name)
        {
            if (tag != null)
            {
                name = tag.Variable.Name;
                // A doc tag with no parsable variable may still name a $GLOBALS['name'] entry; its
                // text is parsed here instead.
                if (name.Value == null)
                {
                    // GLOBALS[' $name']   : Ends-With | Contains-With | Equals-With
                    var globalsspan = "$GLOBALS[".AsSpan();
                    var textspan = tag.Text.AsSpan();
                    // Text must be longer than the prefix, so there is at least one character
                    // after "$GLOBALS[".
                    if (textspan.Length > globalsspan.Length && textspan[0] == '$' && textspan.StartsWith(globalsspan, StringComparison.Ordinal))
                    {
                        var varspan = textspan.Slice(globalsspan.Length);

                        // valid var name or literal?
                        int varlen = varspan.IndexOf(']');
                        // A missing ']' gives -1 and an immediate ']' gives 0; both leave name
                        // without a value and return false.
                        if (varlen > 0)
                        {
                            varspan = varspan.Slice(0, varlen).Trim();

                            // Needs matching single or double quotes around at least one
                            // character. For example, 'x' has length 3 and yields x, while
                            // unquoted text is rejected.
                            if (varspan.Length > 2 && varspan[0] == varspan[varspan.Length - 1] && (varspan[0] == '\'' || varspan[0] == '"'))
                            {
                                varspan = varspan.Slice(1, varspan.Length - 2);
                                name = new VariableName(varspan.ToString());
                            }
                        }
                    }
                }

                return !string.IsNullOrEmpty(name.Value);
            }
            name = default;
            return false;
        }


        /// <summary>
        /// Determines whether specified expression is a global variable.
        /// </summary>
        /// <param name="itemUse">The expression to check.</param>
        /// <returns>Whether the expression is a global variable.</returns>
        public static bool IsGlobalVar(this ItemUse/*!*/itemUse)
        {
            // A GLOBALS access that is itself a member of another expression, such as
            // $obj->GLOBALS, is not the superglobal.
            return itemUse != null && itemUse.IsMemberOf == null && IsDirectVarUse(itemUse.Array, "GLOBALS");
        }

        /// <summary>
        /// Determines whether given expression is direct usage of a variable with given name.
        /// </summary>
        public static bool IsDirectVarUse(IExpression/*!*/expr, /*opt*/string name)
        {
            if (expr is DirectVarUse variable && variable.IsMemberOf == null)
            {
                // Property accesses are excluded above. Only a plain variable of the given name
                // matches.
                return variable.VarName.Equals(name);
            }
            return false;
        }

        /// <summary>
        /// Determines whether given expression is direct usage of a variable named <c>_SERVER</c>.
        /// </summary>
        public static bool IsServerVar(this IExpression/*!*/varuse)
        {
            return IsDirectVarUse(varuse, "_SERVER");
        }

        /// <summary>
        /// Determines whether given expression is direct usage of a variable named <c>GLOBALS</c>.
        /// </summary>
        public static bool IsGlobalsVar(this IExpression/*!*/varuse)
        {
            return IsDirectVarUse(varuse, "GLOBALS");
        }

        public static NamingContext GetNamingContext(this ILangElement element)
        {
            // Walks outward through containing elements; the nearest namespace declaration wins
            // over the source unit's context.
            for (var el = element; el != null; el = el.ContainingElement)
            {
                if (el is NamespaceDecl ns)
                {
                    return ns.Naming;
                }

                if (el is GlobalCode gc)
                {
                    return gc.ContainingSourceUnit.Naming;
                }
            }

            // Each call returns a new NamingContext instance.
            return EmptyNamingContext;
        }

        public static NamingContext GetNamingContext(NamespaceDecl ns, GlobalCode ast)
            => GetNamingContext(ns, ast.ContainingSourceUnit);

        /// <summary>
        /// Gets <see cref="NamingContext"/> of given declaration.
        /// </summary>
        public static NamingContext GetNamingContext(NamespaceDecl ns, SourceUnit/*!*/unit)
        {
            // Declarations outside any namespace use the source unit's context. A null unit gives
            // an empty context.
            if (ns == null) return (unit != null) ? unit.Naming : EmptyNamingContext;
            return ns.Naming;
        }

        /// <summary>
        /// Gets <see cref="NamingContext"/> of given type declaration.
        /// </summary>
        public static NamingContext GetNamingContext(this TypeDecl/*!*/type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));

            return GetNamingContext(type.ContainingNamespace, type.ContainingSourceUnit);
        }

        /// <summary>
        /// Empty naming context.
        /// </summary>
        public static NamingContext EmptyNamingContext { get => new NamingContext(null); }

        public static NamingContext CreateNamingContext(this ITypeNode tnode)
        {
            if (tnode is INodeWithElement nc && nc.Element is TypeDecl t)
            {
                return GetNamingContext(t);
            }

            if (tnode != null)
            {
                // A simple name has no namespace to infer, so null is returned. A qualified one
                // yields a context whose current namespace is the name's namespace part.
                if (!tnode.QualifiedName.IsSimpleName)
                {
                    return new NamingContext(new QualifiedName(Name.EmptyBaseName, tnode.QualifiedName.Namespaces, true));
                }
            }

            return null;
        }

        /// <summary>
        /// Converts the type reference to string as if it was used in php syntax.
        /// </summary>
        /// <param name="tref">Type reference to be converted to string.</param>
        /// <param name="naming">Current naming context to make shortname of the type.</param>
        /// <returns>A <see cref="string"/> representing the type in its shortcut form.</returns>
        public static string ToShortString(this Renvilia.PHP.Syntax.Ast.TypeRef/*!*/tref, NamingContext naming)
        {
            if (tref == null)
                throw new ArgumentNullException(nameof(tref));

            if (tref is ClassTypeRef classref)
            {
                return classref.ClassName.ToShortString(AliasKind.Type, naming);
            }

            if (tref is MultipleTypeRef multipleref)
            {
                return UnionToShortString(multipleref, naming);
            }

            return tref.ToString();
        }

        static string UnionToShortString(this MultipleTypeRef/*!*/mref, NamingContext naming)
        {
            using (var scope = ObjectPools.StringBuilder.Scoped(out var result))
            {
                var types = mref.MultipleTypes;
                // Intersection types join with '&', unions with '|'.
                var op = mref is IntersectionTypeRef ? "&" : "|";

                for (int i = 0; i < types.Count; i++)
                {
                    if (i != 0)
                    {
                        result.Append(op);
                    }

                    var t = types[i];
                    // Nested union or intersection types are parenthesised, as in A&(B|C) in DNF
                    // types, so operator grouping is kept in the output.
                    if (t is MultipleTypeRef sub)
                    {
                        result.Append('(');
                        result.Append(ToShortString(sub, naming));
                        result.Append(')');
                    }
                    else
                    {
                        result.Append(ToShortString(t, naming));
                    }
                }

                return result.ToString();
            }
        }

        /// <summary>
        /// Prints the <see cref="QualifiedName"/> as if it was used in PHP file.
        /// </summary>
        /// <param name="qname"><see cref="QualifiedName"/> to be converted to string.</param>
        /// <param name="kind"><see cref="AliasKind"/> of the type expected.</param>
        /// <param name="naming">Current naming context to make shortname of the type.</param>
        /// <returns>A <see cref="string"/> representing the type in its shortcut form.</returns>
        public static string ToShortString(this QualifiedName qname, AliasKind kind, NamingContext naming)
        {
            // Without a namespace or aliases, any output would be ambiguous, so the name is
            // printed as stored, with no leading backslash.
            if (IsEmpty(naming))
            {
                // no fixed context, we cannot elaborate shortname
                return qname.ToString();
            }

            // On success, fqn set to true means an alias clashes with the name, so the full name
            // with a backslash prefix is required even though a match was found.
            if (TryGetShortName(qname, naming, kind, out var shortname, out var fqn))
            {
                if (fqn)
                {
                    return "\\" + qname.ToString();
                }
                return shortname.ToString();
            }

            return "\\" + qname.ToString();
        }

        /// <summary>
        /// Based on the NamingContext tries to return shortname for given "FQN".
        /// </summary>
        /// <param name="qname"><see cref="QualifiedName"/> to be converted to string.</param>
        /// <param name="naming">Naming context to make shortname of the type.</param>
        /// <param name="kind"><see cref="AliasKind"/> of the type expected.</param>
        /// <param name="shortname">If method returns <c>false</c>, this value is the same as first argument <paramref name="qname"/>, otherwise the new <see cref="QualifiedName"/> meant to be used with <c>false</c> for <paramref name="fqn"/>.</param>
        /// <param name="fqn"><c>False</c> if shortname can be used, otherwise <paramref name="qname"/> must be used with backlash prefix.</param>
        /// <returns><c>False</c> if <paramref name="qname"/> does not exist in the given <paramref name="naming"/>, otherwsie method returns <c>true</c> with input values of <paramref name="shortname"/> and <paramref name="fqn"/> overwritten.</returns>
        public static bool TryGetShortName(this QualifiedName qname, NamingContext naming, AliasKind kind, out QualifiedName shortname, out bool fqn)
        {
            if (IsEmpty(naming))
            {
                // no fixed context, we cannot elaborate shortname
                shortname = qname;
                fqn = false;
                return false;
            }

            if (qname.IsSimpleName)
            {
                // Reserved class names and known PHPDoc types resolve the same in every namespace,
                // so they are returned unchanged and never prefixed.
                if (qname.IsReservedClassName || TypeRef.Helpers.PHPDoc.IsKnownType(qname.Name.Value))
                {
                    shortname = qname;
                    fqn = false;
                    return true;
                }
            }

            // current namespace
            var aliases = naming.Aliases;
            if (aliases != null && aliases.Count > 0)
            {
                foreach (var alias in aliases)
                {
                    // Only aliases of the requested kind can shorten the name; a type alias does
                    // not apply to a function or constant name.
                    if (alias.Key.Kind != kind) continue;

                    if (TryGetShortName(qname, alias, out shortname))
                    {
                        fqn = false;
                        return true;
                    }
                    else
                    {
                        // An alias whose short name equals qname's first segment would shadow that
                        // name in this file, so the short form is unusable and the name must be
                        // printed with a leading backslash.
                        if (qname.StartsWith(alias.Key.Name))
                        {
                            fqn = true;
                            shortname = qname;
                            return true;
                        }
                    }
                }
            }

            // Global namespace with no matching alias: the name is printed as written, with no
            // leading backslash.
            if (naming.CurrentNamespace == null)
            {
                shortname = qname;
                fqn = false;
                return true;
            }

            var ns = naming.CurrentNamespace.Value;
            // A name inside the current namespace is printed relative to it. For example, in
            // namespace A with qname A\B\C, the result is B\C.
            if (qname.StartsWith(ns))
            {
                // remove anything before
                shortname = new QualifiedName(qname.Name, qname.Namespaces.AsSpan(ns.Namespaces.Length).ToArray());
                fqn = false;
                return true;
            }

            // using ns;
            // no shortname available
            shortname = qname;
            fqn = false;
            return false;
        }

        private static bool TryGetShortName(this QualifiedName qname, KeyValuePair<Alias, QualifiedName> /*!*/alias, out QualifiedName/*!*/shortname)
        {
            if (qname == alias.Value)
            {
                shortname = new QualifiedName(alias.Key.Name);
                return true;
            }
            else if (qname.StartsWith(alias.Value))
            {
                // ANYALIAS\\SHORTNAME
                var nss = new ValueList<Name>(qname.Namespaces.Length - alias.Value.Namespaces.Length)
                {
                    alias.Key.Name,
                };
                // Skips the aliased namespaces plus one more, because alias.Value's own Name also
                // sits in qname's namespace list when qname extends it.
                nss.AddRange(qname.Namespaces.Skip(alias.Value.Namespaces.Length + 1));
                shortname = new QualifiedName(qname.Name, nss.ToArray());
                return true;
            }

            shortname = default;
            return false;
        }

        /// <summary>
        /// Determines whether specified qualified name starts with given name.
        /// </summary>
        public static bool StartsWith(this QualifiedName/*!*/qname, Name/*!*/prefix)
        {
            // With no namespaces, the first segment is the Name itself.
            if (qname.Namespaces.Length == 0)
                return qname.Name.Equals(prefix);
            else
                return qname.Namespaces[0].Equals(prefix);
        }

        public static bool StartsWith(this QualifiedName/*!*/qname, QualifiedName/*!*/prefix)
        {
            Name GetPart(QualifiedName qn, int index)
            {
                // Index equal to the namespace count yields the final Name, and any index past it
                // yields EmptyBaseName, so the loop in StartsWith never reads outside either
                // array.
                if (index >= (qn.Namespaces?.Length ?? 0))
                    return (index == (qn.Namespaces?.Length ?? 0)) ? qn.Name : Name.EmptyBaseName;
                else
                    return qn.Namespaces[index];
            }

            if (qname.Namespaces == null)
                return false;

            // qname cannot be shorter than the prefix
            if (qname.Namespaces.Length < prefix.Namespaces.Length)
                return false;

            // Walks one slot past the prefix namespaces so the prefix's Name is compared too. An
            // empty prefix part matches anything, so a prefix built with Name.EmptyBaseName, such
            // as the namespace-only name from CreateNamingContext, tests only its namespace
            // segments. For example, A\B\C starts with A\B plus an empty base name, but A\X\C does
            // not.
            for (int i = 0; i < prefix.Namespaces.Length + 1; i++)
            {
                var part = GetPart(qname, i);
                var pref = GetPart(prefix, i);

                if (!IsEmpty(pref))
                {
                    if (part != pref)
                        return false;
                }
            }

            return true;
        }

        public static bool Equals(this Name/*!*/name, ReadOnlySpan<char> value)
        {
            // A null or empty name matches only an empty span; other comparisons ignore case.
            if (string.IsNullOrEmpty(name.Value)) return value.IsEmpty;

            return value.Equals(name.Value.AsSpan(), StringComparison.InvariantCultureIgnoreCase);
        }


        public static System.Text.StringBuilder AppendQualifiedName(this System.Text.StringBuilder builder, QualifiedName qn)
        {
            var ns = qn.Namespaces;
            // Null namespaces print just the Name.
            if (ns != null)
            {
                for (int i = 0; i < ns.Length; i++)
                {
                    builder.Append(ns[i].Value);
                    // Each namespace segment is followed by a backslash, so A\B\C prints as
                    // "A\B\C" with no leading separator.
                    builder.Append('\\');
                }
            }
            builder.Append(qn.Name.Value);

            return builder;
        }
    }
}
