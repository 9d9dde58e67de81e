using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Resolves the types of expressions and type references, and looks up members across the type
    /// hierarchy.
    /// </summary>
    public interface ITypeProvider
    {
        /// <returns>Types of expression.</returns>
        QualifiedName[] GetTypeOf(ILangElement scope, Expression expression);

        /// <returns>Principal type.</returns>
        QualifiedName GetTypeOf(ILangElement scope, TypeRef typeref);

        /// <summary>
        /// The visited set lets a walk through the hierarchy skip types it has already seen.
        /// </summary>
        bool IsSameMemberOf(HashSet<QualifiedName> visited, QualifiedName memberOf, QualifiedName typeHint,
            Name? methodName, bool traverseTypeHierarchy, bool traverseTraitUses);

        /// <summary>
        /// By default traits used by a type are not taken into account when checking assignability.
        /// </summary>
        bool IsAssignable(QualifiedName nameExpected, QualifiedName nameKnown, bool traverseTraitUses = false);

        /// <summary>Searches all or first (<paramref name="methodName"/> is <c>null</c>) method (which is not member of a closure) of given name,
        /// viewing from specified <paramref name="typeName"/> (type context).</summary>
        IReadOnlyList<ITableTypeMember> TryFindPrototypes(QualifiedName typeName, Name methodName);

        /// <summary>
        /// Finds a parent type that have static member <paramref name="fieldName"/>.
        /// </summary>
        QualifiedName FindBaseWithField(QualifiedName typename, string fieldName);

        /// <summary>
        /// Finds a parent type that have constant <paramref name="constName"/>.
        /// </summary>
        QualifiedName FindBaseWithConstant(QualifiedName typename, string constName);
    }
}
