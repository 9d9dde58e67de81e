/*
 * Computes the replacement text that a rename writes over one found reference, given the reference
 * node, its name kind and the new name. GenerateRename validates the input, masks the kind and
 * sends it to a per-kind generator. Each generator checks the concrete element (string literal,
 * direct call, use clause, constant use, type reference or declaration) so the output keeps the
 * reference's form: its dollar prefix, quote character, namespace qualifiers or alias. The shared
 * helpers ReplaceFQNName, ReplaceTypeName and ToString rebuild a qualified name with only its last
 * segment replaced.
 */
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Diagnostics;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Provides extension methods for <see cref="NodeReference"/>.
    /// </summary>
    public static class NodeReferenceExtensions
    {
        /// <summary>
        /// Node kind flags relevant for renaming.
        /// </summary>
        const NodeKind Mask_Name =
            NodeKind.Variable | NodeKind.VariableName | NodeKind.This | NodeKind.Function | NodeKind.Type |
            NodeKind.Const | NodeKind.Label | NodeKind.Keyword | NodeKind.Member | NodeKind.Magic;

        /// <summary>
        /// Rejects an invalid node, a node without an element, and a new name that is blank or
        /// contains a space, backslash or hyphen. A new name therefore can never carry a namespace,
        /// so only the last segment of a name is ever changed.
        /// </summary>
        public static string GenerateRename(this NodeReference node, NodeKind kind, string newname)
        {
            if (node.IsValid == false)
            {
                throw new ArgumentException("Not a valid node.", nameof(node));
            }
            if (node.Element == null)
            {
                throw new ArgumentNullException(nameof(node.Element));
            }
            if (string.IsNullOrWhiteSpace(newname) || newname.AsSpan().IndexOfAny(' ', '\\', '-') >= 0)
            {
                throw new ArgumentException(nameof(newname));
            }

            // The switch compares the masked value exactly, so a flag combination that no case
            // lists falls to the default branch and throws NotImplementedException.
            switch (kind & Mask_Name)
            {
                case NodeKind.Label:
                    return node.GenerateLabel(newname);

                case NodeKind.Variable:
                case NodeKind.VariableName:
                    return node.GenerateVariable(newname);

                case NodeKind.This:
                    // A $this reference is never renamed; its fixed text is returned whatever
                    // newname holds.
                    return "$this"; // quick return

                case NodeKind.Magic | NodeKind.Const:
                    throw new ArgumentException("Magic constants cannot be renamed.", nameof(kind));

                case NodeKind.Keyword: // null, false, true
                    throw new ArgumentException("Keywords constants cannot be renamed.", nameof(kind));

                case NodeKind.Const | NodeKind.Member: // ClassConstants
                    return node.GenerateClassConstant(newname);

                case NodeKind.Field | NodeKind.Member:
                    return node.GenerateField(newname);

                case NodeKind.Function:
                    return node.GenerateFunction(newname);

                // Member functions share the global-function generator, so a method named inside a
                // string literal goes through ReplaceFQNName and keeps any 'Class::' prefix.
                case NodeKind.Function | NodeKind.Member:
                    return node.GenerateFunction(newname);

                case NodeKind.Type:
                    return node.GenerateTypeName(newname);

                case NodeKind.Const: // GlobalConstants
                    return node.GenerateGlobalConstant(newname);

                default:
                    throw new NotImplementedException(string.Format("Cannot rename element of type {0} as {1}.", node.Element.GetType().Name, kind));
            }
        }

        /// <summary>
        /// Labels have no prefix, quoting or qualifier, so the new name is used as given.
        /// </summary>
        static string GenerateLabel(this NodeReference node, string newname)
        {
            return newname;
        }

        /// <summary>
        /// Strips surrounding quotes and one leading '$' from the new name, then adds back the
        /// decoration the reference already had. For example, "$count" renames $total to $count,
        /// and renames a double-quoted literal "total" to "count".
        /// </summary>
        static string GenerateVariable(this NodeReference node, string newname)
        {
            // trim symbols

            newname = newname.Trim('\'');
            newname = newname.Trim('"');
            if (newname.Length > 0 && newname[0] == '$')
            {
                newname = newname.Substring(1);
            }

            // empty string not allowed
            if (newname.Length == 0)
            {
                // This can be reached by inputs such as "$" or "''", which the blank check in
                // GenerateRename lets through but trimming empties.
                throw new ArgumentException("New name cannot be empty.");
            }

            Debug.Assert(newname[0] != '$');

            // if variable name inside string literal, replace with same literal/quote type

            if (node.Element is StringLiteral literal)
            {
                // When the literal reports no quote character, a single quote is used.
                var quote = literal.StringQuoteCharacter() ?? '\'';
                return string.Format("{0}{1}{2}", quote, newname, quote); // 'xx'
            }

            return node.HasDollarPrefix
                ? "$" + newname // $xx
                : newname;      // xx     // no-dollar variable (just in a sake of completeness)
        }

        /// <summary>
        /// Requires a valid identifier. A direct call or a use clause copies its namespaces and
        /// fully-qualified flag from the original name, so \NS\foo renamed to bar gives \NS\bar.
        /// </summary>
        static string GenerateFunction(this NodeReference node, string newname)
        {
            // ensure newname is simple valid name
            if (NameUtils.IsValidIdentifier(newname) == false)
            {
                throw new ArgumentException("The specified name '" + newname + "' is not a valid identifier.");
            }

            // aliased functions not supported
            if (node.WithAliasedName)
            {
                // Aliased references produce null instead of a name.
                return null;
            }

            var qname = new QualifiedName(new Name(newname));

            if (node.Element is StringLiteral literal)
            {
                return ReplaceFQNName(literal, newname);
            }

            if (node.Element is DirectFcnCall fcall)
            {
                var oldname = fcall.FullName.OriginalName;
                // The constructor takes the flag from the fresh simple name, which is not fully
                // qualified. The WithFullyQualified call on the next line then restores the
                // original call's form.
                qname = new QualifiedName(qname.Name, oldname.Namespaces, qname.IsFullyQualifiedName);
                qname = qname.WithFullyQualified(oldname.IsFullyQualifiedName);
            }
            else if (node.UseElement is SimpleUse simple_use)
            {
                // For `use function A\foo as f` where the reference is the alias, only the bare
                // new name is returned, without the namespace.
                if (simple_use.AliasSpan == node.Span)
                {
                    return newname;
                }

                var origqname = simple_use.QualifiedName;
                qname = new QualifiedName(qname.Name, origqname.Namespaces, qname.IsFullyQualifiedName);
                qname = qname.WithFullyQualified(origqname.IsFullyQualifiedName);
            }

            return ToString(qname);
        }

        /// <summary>
        /// Indexing newname[0] is safe because GenerateRename already rejected empty and blank
        /// names. Unlike variables, quotes are not trimmed here.
        /// </summary>
        static string GenerateField(this NodeReference node, string newname)
        {
            // trim symbols
            if (newname[0] == '$') newname = newname.Substring(1);

            // if variable name inside string literal, replace with same literal/quote type
            if (node.Element is StringLiteral literal)
            {
                var quote = literal.StringQuoteCharacter() ?? '\'';
                return string.Format("{0}{1}{2}", quote, newname, quote); // 'xx'
            }

            return node.HasDollarPrefix
                ? "$" + newname // $xx
                : newname;      // xx     // no-dollar variable (just in a sake of completeness)
        }

        /// <summary>
        /// Rejects '$' and ':' so the result cannot turn into variable or scope syntax. A literal
        /// such as 'self::OLD' keeps the part before '::' through ReplaceFQNName.
        /// </summary>
        static string GenerateClassConstant(this NodeReference node, string newname)
        {
            // ensure newname is simple valid name

            if (newname.IndexOf('$') >= 0)
            {
                throw new ArgumentException("Not allowed character: '$'.", nameof(newname));
            }
            if (newname.IndexOf(':') >= 0)
            {
                throw new ArgumentException("Not allowed character: ':'.", nameof(newname));
            }

            // "self::CONSTANT"
            // "static::CONSTANT"
            if (node.Element is StringLiteral literal)
            {
                return ReplaceFQNName(literal, newname);
            }

            // otherwise, apply the reference as is
            return newname;
        }

        static string GenerateGlobalConstant(this NodeReference node, string newname)
        {
            // ensure newname is simple valid name

            if (newname.IndexOf('$') >= 0)
            {
                throw new ArgumentException("Not allowed character: '$'.", nameof(newname));
            }
            if (newname.IndexOf(':') >= 0)
            {
                throw new ArgumentException("Not allowed character: ':'.", nameof(newname));
            }

            // "CONSTANT"
            // "NS\\CONSTANT"
            if (node.Element is StringLiteral literal)
            {
                return ReplaceFQNName(literal, newname);
            }

            // preserve FQN if the reference contains a namespace
            if (node.Element is GlobalConstUse const_use)
            {
                // An aliased reference is left with its original qualified name, so its text does
                // not change.
                if (node.WithAliasedName)
                {
                    // aliased reference, keep the original name
                    return ToString(const_use.FullName.OriginalName);
                }

                // rename the constant, keep its namespace
                var fqn = const_use.FullName.OriginalName;
                // Only the last segment is replaced: NS\OLD renamed to NEW gives NS\NEW, and
                // \NS\OLD gives \NS\NEW.
                fqn = new QualifiedName(new Name(newname), fqn.Namespaces, fqn.IsFullyQualifiedName);
                return ToString(fqn);
            }

            // use x as a
            if (node.UseElement is SimpleUse simple_use)
            {
                return ReplaceSimpleUse(node, simple_use, newname);
            }

            // otherwise, apply the reference as is
            return newname;
        }

        /// <summary>
        /// Handles three cases in order. Text containing '::' keeps everything before it ('self::A'
        /// becomes 'self::B'). Text without a backslash becomes the new name in the literal's own
        /// quote. Anything else is parsed as a qualified name whose last segment is replaced
        /// ('NS\A' becomes 'NS\B').
        /// </summary>
        static string ReplaceFQNName(StringLiteral literal, string newMemberName)
        {
            var q = literal.StringQuoteCharacter() ?? '\'';

            // check class constant syntax
            var dcolon = literal.Value.IndexOf("::", StringComparison.Ordinal);
            if (dcolon >= 0)
            {
                // This branch and the namespaced branch always emit single quotes, not q.
                return $"'{literal.Value.Substring(0, dcolon)}::{newMemberName}'";
            }

            if (literal.Value.IndexOf('\\') < 0)
            {
                return string.Format("{0}{1}{2}", q, newMemberName, q);
            }

            var qn = QualifiedName.Parse(literal.Value, false);
            var newqn = new QualifiedName(new Name(newMemberName), qn.Namespaces, qn.IsFullyQualifiedName);
            return $"'{ToString(newqn)}'";
        }

        /// <summary>
        /// Parses only the class part before any '::' and appends the suffix unchanged, so
        /// 'NS\A::foo' renamed to B gives 'NS\B::foo'. Only a simple, unqualified name without a
        /// suffix keeps the literal's own quote character.
        /// </summary>
        static string ReplaceTypeName(StringLiteral literal, string newTypeName)
        {
            var q = literal.StringQuoteCharacter() ?? '\'';

            // check class constant syntax
            QualifiedName qn;
            var dcolon = literal.Value.IndexOf("::", StringComparison.Ordinal);
            string dcolonSuffix;
            if (dcolon >= 0)
            {
                qn = QualifiedName.Parse(literal.Value.AsSpan(0, dcolon), false); // ClassName part
                dcolonSuffix = literal.Value.Substring(dcolon);
            }
            else
            {
                qn = QualifiedName.Parse(literal.Value, false); // ClassName part
                dcolonSuffix = null;
            }

            qn = new QualifiedName(new Name(newTypeName), qn.Namespaces, qn.IsFullyQualifiedName);
            if (dcolonSuffix == null && qn.IsSimpleName && !qn.IsFullyQualifiedName)
            {
                return string.Format("{0}{1}{2}", q, qn.Name.Value, q);
            }

            return $"'{ToString(qn)}{dcolonSuffix}'";
        }

        static string ReplaceTypeName(QualifiedName qn, string newTypeName)
        {
            qn = new QualifiedName(new Name(newTypeName), qn.Namespaces, qn.IsFullyQualifiedName);
            return ToString(qn);
        }

        /// <summary>
        /// The node's span must match either the name span or the alias span of the use clause. The
        /// name part gets the full qualified name with a new last segment. The alias part keeps the
        /// alias when the reference is aliased and otherwise becomes the new name. A span matching
        /// neither throws.
        /// </summary>
        static string ReplaceSimpleUse(NodeReference node, SimpleUse simple, string newname)
        {
            if (simple.NameSpan == node.Span)
            {
                return ReplaceTypeName(simple.QualifiedName, newname);
            }
            if (simple.AliasSpan == node.Span)
            {
                if (node.WithAliasedName)
                {
                    return simple.Alias.Name.Value;
                }

                return newname;
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Uses the fully-qualified rendering only when the name was written fully qualified, so
        /// relative names stay relative.
        /// </summary>
        static string ToString(QualifiedName qn)
        {
            return qn.IsFullyQualifiedName
                ? qn.ToFQNString()
                : qn.ToString();
        }

        /// <summary>
        /// Converts <see cref="ReservedTypeRef"/> to string.
        /// </summary>
        static string ReservedTypeRef(ReservedTypeRef rtype)
        {
            return rtype.ToString();
        }

        /// <summary>
        /// The order of checks matters. An alias translation is first unwrapped to the original
        /// type, and if the reference is aliased that original name is returned. Reserved and named
        /// type references are then handled before the checks for declarations, use clauses and
        /// literals.
        /// </summary>
        static string GenerateTypeName(this NodeReference node, string newname)
        {
            // Elements that are not TypeRef leave typeref null, so the pattern checks below fail
            // and control falls through to the declaration, use and literal checks.
            var typeref = node.Element as TypeRef;

            if (typeref is TranslatedTypeRef translated_type)
            {
                // use the original type reference
                typeref = translated_type.OriginalType;

                if (node.WithAliasedName)
                {
                    return typeref.QualifiedName.GetValueOrDefault().ToString();
                }
            }

            // Reserved type references are not renamed; their existing text is returned.
            if (typeref is ReservedTypeRef rtype)
            {
                return ReservedTypeRef(rtype);
            }

            if (typeref is INamedTypeRef nameref)
            {
                return node.WithAliasedName
                    ? ToString(nameref.ClassName)
                    : ReplaceTypeName(nameref.ClassName, newname);
            }

            // A declaration's name is written without a namespace, so the bare new name replaces
            // it.
            if (node.Element is NamedTypeDecl)
            {
                return newname;
            }

            if (node.UseElement is SimpleUse simple_use)
            {
                return ReplaceSimpleUse(node, simple_use, newname);
            }

            if (node.Element is StringLiteral literal)
            {
                return ReplaceTypeName(literal, newname);
            }

            throw new NotImplementedException();
        }
    }
}
