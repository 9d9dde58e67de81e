using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Interface for class that provides type information for various refactoring functions.
    /// </summary>
    public interface ITypeProvider
    {
        /// <summary>
        /// Gets qualified names of classes that are associated with specified expression.
        /// </summary>
        /// <param name="scope">Context element where expression occurs.</param>
        /// <param name="expression">Expression for which to resolve type.</param>
        /// <returns>Array of qualified names of all types directly instanced with by this expression or equal to some object.</returns>
        QualifiedName[] GetTypeOf(ILangElement scope, Expression expression);

        /// <summary>
        /// Gets qualified name of the type that is associated with specified type reference.
        /// </summary>
        /// <param name="scope">Context element where type reference occurs.</param>
        /// <param name="typeref">Type reference returning type information.</param>
        /// <returns>Qualified names of the type this expression has type info for.</returns>
        /// <remarks>For <see cref="IndirectTypeRef"/> instance of this method may throw if the expression doesn't have type information</remarks>
        QualifiedName GetTypeOf(ILangElement scope, TypeRef typeref);

        /// <summary>
        /// Resolves whether <paramref name="memberOf"/> is the same member as <paramref name="typeHint"/> when declared with type <paramref name="memberOf"/>.
        /// </summary>
        /// <param name="visited">Set of already visited nodes to prevent any possible loops in resolution of comparison.</param>
        /// <param name="memberOf">Type the member is declared in.</param>
        /// <param name="typeHint">Type the member was accessed with member access operator.</param>
        /// <param name="methodName">If specified with <B>non-null</B> value, method <paramref name="memberOf"/>::<paramref name="methodName"/> is resolved deciding whether <paramref name="typeHint"/> is by value exactly the one <paramref name="memberOf"/> or differs.</param>
        /// <param name="traverseTypeHierarchy">Whether the traversal should detect usages of interfaces and classes within type hierarchies.</param>
        /// <param name="traverseTraitUses">Whether the traversal should detect usages of types within a trait.</param>
        /// <returns><B>True</B> if <paramref name="memberOf"/> is the same as <paramref name="typeHint"/>.</returns>
        bool IsSameMemberOf(HashSet<QualifiedName> visited, QualifiedName memberOf, QualifiedName typeHint, Name? methodName, bool traverseTypeHierarchy, bool traverseTraitUses);

        /// <summary>
        /// Traverses type hierarchies of two types detecting whether they are the same.
        /// </summary>
        /// <param name="nameExpected">Expected name of type.</param>
        /// <param name="nameKnown">Known name of type.</param>
        /// <param name="traverseTraitUses">Whether the traversal should detect usages of <i>nameExpected/nameKnown</i> within a trait (and whether actual usage is possible for known).</param>
        /// <returns>If types with both names are the same type.</returns>
        bool IsAssignable(QualifiedName nameExpected, QualifiedName nameKnown, bool traverseTraitUses);

        /// <summary>
        /// Traverses down the type hierarchy of <paramref name="typeName"/> to find node that contains field named <paramref name="fieldName"/>.
        /// </summary>
        /// <param name="typeName">Fully qualified name of type that should be searched in for the element with name <paramref name="fieldName"/>.</param>
        /// <param name="fieldName">Name of the element to be found.</param>
        /// <returns>Fully qualified name of the types that contains the element; if element isn't found in given hierarchy, value of <paramref name="typeName"/> is returned.</returns>
        QualifiedName FindBaseWithField(QualifiedName typeName, string fieldName);

        /// <summary>
        /// Traverses down the type hierarchy of <paramref name="typeName"/> to find node that contains constant named <paramref name="constName"/>.
        /// </summary>
        /// <param name="typeName">Fully qualified name of type that should be searched in for the element with name <paramref name="constName"/>.</param>
        /// <param name="constName">Name of the element to be found.</param>
        /// <returns>Fully qualified name of the types that contains the element; if element isn't found in given hierarchy, value of <paramref name="typeName"/> is returned.</returns>
        QualifiedName FindBaseWithConstant(QualifiedName typeName, string constName);

        /// <summary>
        /// Traverses enclosing type <i>t</i> recursively while <i>t</i> contains given prototype <i>p</i>.
        /// </summary>
        /// <param name="typeName">Fully qualified name of type of which to find prototypes.</param>
        /// <param name="methodName">Name of method to be found as prototype.</param>
        /// <returns>Prototypes or <B>null</B> if none were found or arguments were invalid.</returns>
        IReadOnlyList<ITableTypeMember>? TryFindPrototypes(QualifiedName typeName, Name methodName);
    }
}
