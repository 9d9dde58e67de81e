/*
 * Contract for call hierarchy. Three protocol entry points (prepare, incoming and outgoing) take
 * the request params and a cancellation token and return arrays asynchronously. Lower-level
 * helpers work on node model elements and return raw references, locations grouped by the
 * containing function, and the function element that contains a reference together with its source
 * unit.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;

using Renvilia.LanguageServer.Helpers;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.LanguageServer.Workers;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.LanguageServer.Resources;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.LanguageServer.Services;

internal interface ICallHierarchyProvider
{
    /// <summary>
    /// Incoming calls list the callers of an item, each with the ranges of its call sites inside
    /// that caller.
    /// </summary>
    ValueTask<CallHierarchyIncomingCall[]> GetIncomingCalls(CallHierarchyIncomingCallsParams param, CancellationToken cancellationToken);
    ValueTask<CallHierarchyOutgoingCall[]> GetOutgoingCalls(CallHierarchyOutgoingCallsParams param, CancellationToken cancellationToken);
    /// <summary>
    /// Prepare resolves the callable item at a document position; the items it returns are what the
    /// incoming and outgoing requests start from.
    /// </summary>
    ValueTask<CallHierarchyItem[]> PrepareCallHierarchy(CallHierarchyPrepareParams param, CancellationToken cancellationToken);

    /// <summary>
    /// Computes the incoming calls.
    /// </summary>
    IEnumerable<NodeReference> GetIncomingCalls(INodeInfo element, Project.WorkspaceProject project = null);

    /// <summary>
    /// Computes outgoing calls and groups them by a containing function.
    /// </summary>
    ConcurrentDictionary<ITableFunction, System.Collections.Generic.List<Location>> GetOutgoingCalls(INodeInfo element, INode context = null);

    /// <summary>
    /// Resolves containing function element.
    /// </summary>
    ILangElement GetContainingFunctionElement(NodeReference reference, out PhpSourceUnit sourceUnit);
}
