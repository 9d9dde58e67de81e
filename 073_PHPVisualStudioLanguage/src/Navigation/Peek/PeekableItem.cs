/*
 * Represents one peekable symbol: it holds the resolved nodes and offers only the definitions
 * relationship. Each request for a result source builds a new PeekResultSource over the same
 * nodes.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Navigation.Peek
{
    internal sealed class PeekableItem : IPeekableItem
    {
        readonly INode[] _nodes;
        readonly PeekableItemSource _source;

        //Construction and Destruction
        #region Construction and Destruction

        public PeekableItem(INode[] nodes, PeekableItemSource source)
        {
            this._nodes = nodes;
            this._source = source;
        }

        #endregion

        #region IPeekableItem

        public string DisplayName => null;

        /// <summary>
        /// A fresh source is returned on every call, whatever relationship name is passed.
        /// </summary>
        public IPeekResultSource GetOrCreateResultSource(string relationshipName) => new PeekResultSource(_nodes);

        /// <summary>
        /// The sequence yields exactly one relationship, Definitions.
        /// </summary>
        public IEnumerable<IPeekRelationship> Relationships
        {
            get
            {
                yield return PredefinedPeekRelationships.Definitions;
            }
        }

        #endregion
    }
}
