using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Helpers;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Comparison
{
    /// <summary>
    /// Compares syntax trees by their meaning: two elements are the same when they are of the same kind,
    /// carry the same names, values, operations and flags, and their children are the same in order.
    /// Positions, the text of literals as written and the choice of equivalent syntax
    /// (<c>array()</c> or <c>[]</c>, braces or <c>endif</c>) do not count.
    /// </summary>
    public sealed class SemanticComparer : IEqualityComparer<ILangElement>
    {
        /// <summary>The comparer.</summary>
        public static readonly SemanticComparer Instance = new SemanticComparer();

        /// <summary>Properties that only tell how the code was written.</summary>
        static readonly HashSet<string> s_ignoredProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            nameof(Literal.SourceText),
            nameof(ArrayEx.IsShortSyntax),
            nameof(IfStmt.IsSimpleSyntax),
            nameof(ItemUse.IsBraces),
            nameof(BlockStmt.OpeningToken),
            nameof(BlockStmt.ClosingToken),
            nameof(EncapsedExpression.StringEncapsedExpression.OpenLabel),
            nameof(EncapsedExpression.StringEncapsedExpression.CloseLabel),
            nameof(LangElement.ContainingElement),
            nameof(LangElement.ContainingSourceUnit),
            nameof(AstNode.Properties),
        };

        /// <summary>The properties compared, per type of element.</summary>
        static readonly ConcurrentDictionary<Type, PropertyInfo[]> s_properties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        SemanticComparer()
        {
        }

        public bool Equals(ILangElement x, ILangElement y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // a name written through an alias is the same as the resolved name written out
            if (x is TranslatedTypeRef tx) x = new ClassTypeRef(tx.Span, tx.ClassName);
            if (y is TranslatedTypeRef ty) y = new ClassTypeRef(ty.Span, ty.ClassName);

            if (x == null || y == null || x.GetType() != y.GetType())
            {
                return false;
            }

            foreach (var p in GetProperties(x.GetType()))
            {
                if (!ValueEquals(GetValue(p, x), GetValue(p, y)))
                {
                    return false;
                }
            }

            // the children, in order
            var xs = Children(x);
            var ys = Children(y);
            if (xs.Length != ys.Length)
            {
                return false;
            }

            for (int i = 0; i < xs.Length; i++)
            {
                if (!Equals(xs[i], ys[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(ILangElement obj)
        {
            if (obj == null)
            {
                return 0;
            }

            if (obj is TranslatedTypeRef translated)
            {
                obj = new ClassTypeRef(translated.Span, translated.ClassName);
            }

            int hash = obj.GetType().GetHashCode();
            foreach (var p in GetProperties(obj.GetType()))
            {
                hash = unchecked(hash * 31 + ValueHashCode(GetValue(p, obj)));
            }

            return hash;
        }

        static ILangElement[] Children(ILangElement element)
        {
            var queue = new Queue<ILangElement>();
            var visitor = TraverseChildrenVisitor.s_Pool.Allocate();
            visitor.CollectChildren(element, queue);
            TraverseChildrenVisitor.s_Pool.Free(visitor);
            return queue.ToArray();
        }

        /// <summary>Public properties holding a value of the element itself rather than a child element.</summary>
        static PropertyInfo[] GetProperties(Type type) => s_properties.GetOrAdd(type, t => t
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && !s_ignoredProperties.Contains(p.Name) && IsValueType(p.PropertyType))
            // an anonymous class is named after its position
            .Where(p => !(typeof(AnonymousTypeDecl).IsAssignableFrom(t) || typeof(AnonymousTypeRef).IsAssignableFrom(t)) || (p.Name != nameof(TypeDecl.Name) && p.Name != nameof(TypeDecl.QualifiedName)))
            .ToArray());

        /// <summary>Whether values of the type are compared (names, literals, flags, enums) rather than skipped (positions, children).</summary>
        static bool IsValueType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(byte[])
                || type == typeof(Name) || type == typeof(VariableName) || type == typeof(QualifiedName)
                || type == typeof(NameRef) || type == typeof(VariableNameRef) || type == typeof(QualifiedNameRef)
                || type == typeof(TranslatedQualifiedName) || type == typeof(CallSignature) || type == typeof(Signature)
                || type == typeof(Tuple<TypeRef, NameRef>) || type == typeof(UseBase[]);
        }

        /// <summary>The value of a property, without its positions.</summary>
        static object GetValue(PropertyInfo p, object obj)
        {
            switch (p.GetValue(obj))
            {
                case NameRef n: return n.Name;
                case VariableNameRef v: return v.Name;
                case QualifiedNameRef q: return q.QualifiedName;
                case TranslatedQualifiedName t: return t.OriginalName;
                case CallSignature c: return c.IsCallableConvert;
                case Signature s: return s.AliasReturn;
                case Tuple<TypeRef, NameRef> member: return member.Item2.Name;  // the trait is a child
                case UseBase[] uses: return string.Join(",", uses.Select(UseKey));
                case var value: return value;
            }
        }

        /// <summary>The kind, the imported name and the alias of a use, lower case as names ignore case.</summary>
        static string UseKey(UseBase use)
        {
            switch (use)
            {
                case SimpleUse simple: return (simple.Kind + " " + simple.QualifiedName.QualifiedName.ToString() + " as " + simple.Alias.Name.Value).ToLowerInvariant();
                case GroupUse group: return string.Join(",", group.Uses.Select(UseKey));
                default: return string.Empty;
            }
        }

        static bool ValueEquals(object a, object b)
        {
            if (a is byte[] x && b is byte[] y)
            {
                return x.SequenceEqual(y);
            }

            // the names are compared as PHP does: class and function names ignore case, variables do not
            return Equals(a, b);
        }

        static int ValueHashCode(object value) => value is byte[] bytes ? bytes.Length : value?.GetHashCode() ?? 0;
    }
}
