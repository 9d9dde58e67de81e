/*
 * Answers PHP call hierarchy requests: preparing an item at a cursor, then listing its incoming
 * callers and outgoing callees. PrepareCallHierarchy finds the function node under the mapped
 * position and stores its identity in the item's Data. The incoming and outgoing handlers read
 * that Data back and turn it into node info through the workspace host. Incoming calls come from
 * resolving references across the project and its references, grouped by the enclosing function or
 * by the file's global code. Outgoing calls come from scanning the call expressions in each
 * matching declaration and resolving them against project tables.
 */
using Renvilia.PHP.Syntax.Query;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Range = Renvilia.LanguageServer.Protocol.Range;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.PHP.LanguageServer.Services;

internal class CallHierarchyProvider : ICallHierarchyProvider
{

	/// <summary>
	/// Every request reads its documents, projects and services from this host.
	/// </summary>
	IWorkspaceHost _host;

	public CallHierarchyProvider(IWorkspaceHost host)
	{
		_host = host;
	}

	public async ValueTask<CallHierarchyItem[]> PrepareCallHierarchy(CallHierarchyPrepareParams p, CancellationToken cancellation)
	{
		cancellation.ThrowIfCancellationRequested();

		// Only opened documents are served; any other URI produces an error response instead of an
		// empty result.
		if (!NodeUtils.TryGetOpenedDocument(_host, p.TextDocument.Uri, out var doc))
		{
			throw new ErrorResponseException($"Unexpected: Document {p.TextDocument.Uri} not opened.");
		}

		var fileInfo = doc.GetOrParse(AstVersionContract.LatestValid, nameof(CallHierarchyProvider));
		var sourceUnit = fileInfo.GetSourceUnit();

		// The client position must map into a source offset; a missing source unit or an
		// unmappable position is reported as an error.
		if (sourceUnit is null || !sourceUnit.TextMapping.TryMapFromSource(p.Position, out int position, SnapshotContext.Current, false))
		{
			throw new ErrorResponseException("Unexpected: Document couldn't be parsed and position can't be mapped to a syntax element.");
		}

		var helper = new ProjectTypesHelper(fileInfo.Project!.Tables, null);
		var node = RefactoringFactory.FindNodeAt(fileInfo, position, helper);

		// return intersecting function or method
		if (node is null || !node.NodeKind.HasFlag(NodeKind.Function))
		{
			return null;
		}

		var nameSpan = sourceUnit.TextMapping.MapToSourceRange(node.ElementSpan);

		// Data is the payload the incoming and outgoing handlers deserialize later, so it is
		// written with the same RPC serializer context they read with.
		return new[]
		{
			new CallHierarchyItem()
			{
				Kind = NodeUtils.GetSymbolKind(node.NodeKind),
				Name = node.ElementName,
				Range = nameSpan,
				SelectionRange = nameSpan,
				Uri = fileInfo.FileName,
				Data = JsonSerializer.SerializeToElement(CallHierarchyItemData.Create(node), Protocol.RpcContext.Writer.CallHierarchyItemData),
			}
		};
	}

	public async ValueTask<CallHierarchyIncomingCall[]> GetIncomingCalls(CallHierarchyIncomingCallsParams p, CancellationToken cancellation)
	{
		// Items without an object-valued Data cannot be turned back into a node, so they fail with
		// an error response.
		if (p.Item is { Data.ValueKind: JsonValueKind.Object })
		{
			var data = JsonSerializer.Deserialize(p.Item.Data, Protocol.RpcContext.Reader.CallHierarchyItemData);
			var node = data.ToNodeInfo(_host);

			// Deleted element
			if (node.NodeKind is NodeKind.UnknownNode)
			{
				return null;
			}

			var project = _host.ResolveProjectContainer(p.Item.Uri);
			var references = GetIncomingCalls(node, project);

			// Keyed by the calling element, so several references inside one caller merge into one
			// entry. For example, function a calling b twice gives one entry for a with two
			// FromRanges.
			ConcurrentDictionary<ILangElement, CallHierarchyIncomingCall> calls = new(1, 32);

			foreach (var r in references)
			{
				// The out source unit supplies the text mapping for this reference's span.
				var function = GetContainingFunctionElement(r, out var sourceUnit);

				// Function declarations become items for that function; top-level code becomes an
				// item for the whole file.
				var call = function switch
				{
					IFunctionDeclaration f => calls.GetOrAdd(f, _element => new CallHierarchyIncomingCall()
					{
						From = CallHierarchyItem.Create((IFunctionDeclaration)_element),
						FromRanges = new(),
					}),
					GlobalCode g => calls.GetOrAdd(g, _element => new CallHierarchyIncomingCall()
					{
						From = CallHierarchyItem.Create(((GlobalCode)_element).ContainingSourceUnit as PhpSourceUnit),
						FromRanges = [],
					}),
					_ => null, // skip unsupported nodes
				};

				// Also skips references that GetContainingFunctionElement rejected.
				if (call is null) continue;

				call.FromRanges.Add(sourceUnit.TextMapping.MapToSourceRange(r.Span));
			}

			// The order follows dictionary enumeration, not source order.
			return calls.Values.AsArray();
		}
		else
		{
			throw new ErrorResponseException("Unexpected: CallHierarchyItem.Data is missing or invalid.");
		}
	}

	public IEnumerable<NodeReference> GetIncomingCalls(INodeInfo info, WorkspaceProject project = null)
	{
		// A null project falls back to the workspace root project.
		project ??= _host.RootProject;

		var helper = new ProjectTypesHelper(project.Tables, null);

		var references = info.ResolveReferences(_host, project, helper, ResolveScope.ProjectAndReferences, true);

		return references;
	}

	public ILangElement GetContainingFunctionElement(NodeReference reference, out PhpSourceUnit sourceUnit)
	{
		// Computed before the validity checks, so the out parameter is assigned on every path; it
		// is null when the reference has no element.
		var gc = reference.Element?.LookupContainingElement<GlobalCode>();
		sourceUnit = gc?.ContainingSourceUnit as PhpSourceUnit;

		// Declarations and references without a usable span are not calls, so they return null.
		if (!reference.IsValid || reference.IsDeclaration || !reference.Span.IsValid)
		{
			return null;
		}

		// The nearest named function declaration wins; otherwise the source unit's AST is used, so
		// top-level references are attributed to the file.
		var function = (ILangElement)reference.Element.LookupContainingElement<INamedFunctionDeclaration>() ?? sourceUnit?.Ast;

		return function;
	}

	public async ValueTask<CallHierarchyOutgoingCall[]> GetOutgoingCalls(CallHierarchyOutgoingCallsParams p, CancellationToken cancellation)
	{
		if (p.Item is { Data.ValueKind: JsonValueKind.Object })
		{
			var data = JsonSerializer.Deserialize(p.Item.Data, Protocol.RpcContext.Reader.CallHierarchyItemData);
			var node = data.ToNodeInfo(_host);

			var calls = GetOutgoingCalls(node);
			// With no outgoing calls the result is null rather than an empty array.
			if (calls is null || calls.Count == 0) return null;

			var results = new List<CallHierarchyOutgoingCall>(calls.Count);

			foreach (var item in calls)
			{
				var element = item.Key;
				Location location = default;

				// Without a span contract, location stays default, and the item's Range and Uri
				// come from that default.
				if (element.TryGetNodeContract<INodeWithSpan>(out var spanWithLocation))
				{
					location = spanWithLocation.ToLocation(true);
				}

				// A table type member means a method; otherwise the element is treated as a free
				// function with a qualified name. A method foo of class A gets Name "A::foo", Kind
				// Method, and Data with ElementName "foo" plus the class in MemberOf.
				element.TryGetNodeContract<ITableTypeMember>(out var containerTypeMember);

				List<Range> ranges = new(item.Value.Count);

				foreach (var usageLocation in item.Value)
				{
					ranges.Add(usageLocation.Range);
				}

				results.Add(new CallHierarchyOutgoingCall()
				{
					To = new CallHierarchyItem()
					{
						Kind = containerTypeMember is null ? SymbolKind.Function : SymbolKind.Method,
						Name = containerTypeMember is not null ? $"{containerTypeMember.MemberOf.Name.Value}::{containerTypeMember.MemberName.Value}" : ((ITableWithQualifiedName)element).QualifiedName.Name.Value,
						Range = location.Range,
						SelectionRange = location.Range,
						Uri = location.Uri,
						Data = JsonSerializer.SerializeToElement(new CallHierarchyItemData()
						{
							ElementName = containerTypeMember is null ? ((ITableWithQualifiedName)element).QualifiedName.ToString() : containerTypeMember.MemberName.Value,
							NodeKind = containerTypeMember is not null ? NodeKind.Method : NodeKind.Function,
							MemberOf = containerTypeMember is not null ? new[] { containerTypeMember.MemberOf.ToString() } : null,
							Uri = location.Uri
						}, Protocol.RpcContext.Writer.CallHierarchyItemData),
					},
					FromRanges = ranges,
				});
			}

			return results.ToArray();
		}
		else
		{
			throw new ErrorResponseException("Unexpected: CallHierarchyItem.Data is missing or invalid.");
		}
	}

	/// <summary>
	/// Resolves each function call in scope of the node's element and appends the call-site
	/// location to the list for the resolved function. Nodes without an element add nothing.
	/// </summary>
	private void CollectOutgoingCalls(ConcurrentDictionary<ITableFunction, List<Location>> t, INode c)
	{
		bool resolutionFlag = false;

		if (c is INodeWithElement nodeWithElement)
		{
			var currentElement = nodeWithElement.Element;
			// The containing global code gives the source unit, whose project tables resolve names
			// and whose text mapping converts call spans.
			var currentSourceUnit = currentElement.LookupContainingElement<GlobalCode>().ContainingSourceUnit as PhpSourceUnit;
			var tables = currentSourceUnit.Project.Tables;
			var helper = new ProjectTypesHelper(tables, null);

			foreach (var call in currentElement.ElementsInScope<IFcnCall>())
			{
				ITableFunction candidateFunction;

				if (call is DirectFcnCall directFcnCall)
				{
					if (directFcnCall.IsMemberOf != null)
					{
						// Member calls resolve through the inferred type of the receiver.
						var qns = helper.GetTypeOf(currentElement, directFcnCall.IsMemberOf);

						// A receiver with no inferred type cannot be resolved, so the call is
						// skipped.
						if (qns.Length == 0)
						{
							continue;
						}

						// Only the first inferred type is tried; a receiver typed A|B is looked up
						// on A alone.
						candidateFunction = PhpMemberResolution.GetMethod(tables, null, qns[0], directFcnCall.SimpleName, ref resolutionFlag);
					}
					else
					{
						// The resolved qualified name is tried first, then the name as written.
						candidateFunction = tables.GetFunction(directFcnCall.FullName.Name.QualifiedName) ??
							tables.GetFunction(directFcnCall.FullName.OriginalName);
					}
				}
				else
				{
					// Static calls count only when the class is named directly; any other call
					// kind is skipped.
					if (call is not DirectStMtdCall directStaticMtdCall || directStaticMtdCall.TargetType is not INamedTypeRef namedTypeRef)
					{
						continue;
					}

					candidateFunction = PhpMemberResolution.GetMethod(tables, null, namedTypeRef.ClassName, directStaticMtdCall.MethodName, ref resolutionFlag);
				}

				if (candidateFunction != null)
				{
					// A function called several times collects one location for each call site.
					t.GetOrAdd(candidateFunction, (ITableFunction _) => new(1)).Add(
						new()
						{
							Uri = currentSourceUnit.Uri.Uri,
							Range = currentSourceUnit.TextMapping.MapToSourceRange(call.NameSpan),
						}
					);
				}
			}
		}
	}

	/// <summary>
	/// With a child, only that node is scanned. Otherwise every declaration found by fully
	/// qualified name and node kind is scanned into the same dictionary, so calls to the same
	/// function merge.
	/// </summary>
	public ConcurrentDictionary<ITableFunction, List<Location>> GetOutgoingCalls(INodeInfo node, INode child = null)
	{
		var resolvedName = node.GetSymbolFqn();

		ConcurrentDictionary<ITableFunction, List<Location>> results = new(1, 1);

		if (child != null)
		{
			CollectOutgoingCalls(results, child);
		}
		else
		{
			foreach (var c in _host.Services.GetServiceOrThrow<SymbolSearchService>().SearchSymbolByFQN(resolvedName, node.NodeKind))
			{
				CollectOutgoingCalls(results, c);
			}
		}

		return results;
	}
}
