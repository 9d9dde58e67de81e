using System;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Represents the compile-time node.
    /// </summary>
    public interface IHasName
    {
        /// <summary>
        /// The display name of the node, never <c>null</c> nor empty.
        /// </summary>
        string Name { get; }

    }

    /// <summary>
    /// Common node.
    /// </summary>
    public interface INode : IHasName
    {
        /// <summary>
        /// The summary written in the documentation comment, or it's provided automatically (for compiled nodes).
        /// Can be <c>null</c>.
        /// </summary>
        string Summary { get; }

        /// <summary>
        /// Determines the kind of the node.
        /// </summary>
        NodeKind Kind { get; }
    }

    /// <summary>
    /// THe node summary can be provided as the method.
    /// </summary>
    /// <remarks>
    /// The summary may be expensive to get.
    /// </remarks>
    public interface IHasSummary
    {
        /// <summary>
        /// A Try method, because producing the summary may be expensive. False means no summary was
        /// produced.
        /// </summary>
        bool TryGetSummary(out string summary);
    }

    /// <summary>
    /// The check can also rewrite the caller's environment through the ref parameter, so pass a
    /// copy if the original must stay.
    /// </summary>
    public interface INodePlatform
    {
        /// <summary>
        /// Check whether the node may be used in the current environment.
        /// </summary>
        /// <param name="currentEnvironment">Currently selected environment. May be modified by this method.</param>
        /// <param name="version">Minimum PHP version required.</param>
        /// <param name="message">Optional additional message.</param>
        /// <returns>Whether the element may be used in the environment or its version.</returns>
        TargetPlatformResult CheckTargetPlatform(ref PhpEnvironmentId currentEnvironment, out Version version, out string message);
    }
}
