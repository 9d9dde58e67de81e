using Renvilia.PHP.Nodes;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    /// <summary>
    /// This interface indicates the table entry could represent multiple different table nodes that got merged.<br/>
    /// Declaration: int[] $x, Type $x<br/>
    /// <br/>
    /// Common places that need to account for multiple nodes
    /// <list type="bullet">
    /// <item><description>Completion of types <c>(References: TypeRefToDotNetTypeName, CompletionContext.EnumerateTypeResult)</c></description></item>
    /// <item><description>Creating debugger variable infos.</description></item>
    /// </list>
    /// </summary>
    public interface IMergedTableNode
    {
        /// <summary>
        /// Objects and the indexer give the merged entries by position, and Count gives how many
        /// there are.
        /// </summary>
        IReadOnlyList<object> Objects { get; }
        IEnumerable<INode> Nodes { get; }

        object this[int index] { get; }

        int Count { get; }
    }

    public interface IMergedTableNode<TNode> : IMergedTableNode
    {
        /// <summary>
        /// Hides the base Nodes with a typed, indexable list of the same entries.
        /// </summary>
        new IReadOnlyList<TNode> Nodes { get; }
    }
}
