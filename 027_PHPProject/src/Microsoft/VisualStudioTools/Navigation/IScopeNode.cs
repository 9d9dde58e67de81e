/*
 * Contract for a source scope in navigation, giving its node type, name, description, start and
 * end locations, and nested child scopes.
 */
using Microsoft.VisualStudioTools.Parsing;
using System.Collections.Generic;

namespace Microsoft.VisualStudioTools.Navigation {
    interface IScopeNode {
        LibraryNodeType NodeType { get; }
        string Name { get; }
        string Description { get; }
        SourceLocation Start { get; }
        SourceLocation End { get; }
        IEnumerable<IScopeNode> NestedScopes { get; }
    }
}
