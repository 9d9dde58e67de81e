using System.Collections.Generic;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// A class, interface, trait or enum, as the analysis sees it.
    /// </summary>
    public interface ITableType : ITableWithQualifiedName, ITypeContext
    {
        /// <summary>
        /// The base class, or <see cref="QualifiedNameSpec.Empty"/>.
        /// </summary>
        QualifiedNameSpec BaseClassName { get; }

        /// <summary>
        /// The implemented interfaces (or the extended ones, for an interface).
        /// </summary>
        QualifiedNameSpec[] Implements { get; }

        bool IsInterface { get; }

        bool IsEnum { get; }

        bool IsTrait { get; }

        bool IsFinal { get; }

        bool IsAbstract { get; }

        bool IsAnonymous { get; }

        /// <summary>
        /// Gets the method declared by the type or inherited; <paramref name="visited"/> holds the
        /// types already searched, to stop cycles.
        /// </summary>
        ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited = null);

        ITableVar GetField(VariableName name);

        ITableConstant GetConstant(VariableName name);
    }
}
