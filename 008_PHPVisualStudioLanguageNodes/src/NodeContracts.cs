using System;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// A type that uses traits.
    /// </summary>
    public interface ITableTypeWithTraits
    {
        /// <summary>
        /// The <c>use</c> declarations of traits in the type, in declaration order; never <c>null</c>.
        /// </summary>
        TraitsUse[] Traits { get; }
    }

    /// <summary>
    /// A type that may be a Laravel facade (a class derived from <c>Illuminate\Support\Facades\Facade</c>).
    /// </summary>
    public interface ITableTypeWithFacade
    {
        /// <summary>
        /// Gets the name the facade returns from <c>getFacadeAccessor()</c> and the class of the service behind it.
        /// </summary>
        bool TryGetFacadeAccessor(out string facadeAccessor, out QualifiedName serviceClass);
    }
}

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// A type node that uses traits, with the tables the traits are looked up in.
    /// </summary>
    public interface ITypeNodeWithTraits : ITypeNode, ITableTypeWithTraits
    {
        /// <summary>
        /// The declarations visible to the type (its project and references), or <c>null</c>.
        /// </summary>
        INodesCollection Tables { get; }
    }

    /// <summary>
    /// A case of an enum (<c>case NAME = value;</c>).
    /// </summary>
    public interface IEnumCaseNode : IConstantNode
    {
    }
}

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Hands out one shared instance of equal strings.
    /// </summary>
    public interface IStringTable
    {
        /// <summary>
        /// Gets the shared string equal to <paramref name="value"/>, adding it if needed.
        /// </summary>
        string GetOrAdd(ReadOnlySpan<char> value);
    }
}

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// A project made of several root folders (a workspace).
    /// </summary>
    public interface IProjectMultipleFolders
    {
        /// <summary>
        /// Number of the root folders.
        /// </summary>
        int FoldersCount { get; }

        /// <summary>
        /// Gets the root folder at <paramref name="index"/> (0 .. <see cref="FoldersCount"/> - 1).
        /// </summary>
        IProjectFolder GetFolder(int index);
    }
}
