/*
 * Builds the call-hierarchy trees the tool returns and defines its input and output shapes.
 * BuildCallHierarchy recurses from a function node toward its callers or its callees, lowering the
 * remaining depth by one per level and sharing one visited map so that each node in a tree is
 * created once and later encounters reuse it. CallsHierarchyNode is the serialized result: a
 * symbol name and kind, locations gathered through the AddLocation overloads, child edges and
 * optional notes.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using System.Collections.Concurrent;
using static Renvilia.PHP.LanguageServer.MCP.Tools.Analysis.AnalyzeCallsTool;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Analysis
{
    partial class AnalyzeCallsTool
    {
        /// <summary>
        /// None marks an unrecognized direction; CallAsync rejects it, and BuildCallHierarchy would
        /// leave the direction text null and add no edges for it.
        /// </summary>
        private enum Direction
        {
            None = 0,
            Incoming = 1,
            Outgoing = 2,
        }

        /// <summary>
        /// Returns null only for a null node. The node is stored in visited before recursing, so a
        /// cycle such as a recursive function gets the half-built node back instead of looping, and
        /// a node reached along two paths gathers locations from both.
        /// </summary>
        private CallsHierarchyNode BuildCallHierarchy(INode node, Direction direction, int depth, Dictionary<INode, CallsHierarchyNode> visited)
        {
            if (node == null)
            {
                return null;
            }

            if (visited.TryGetValue(node, out var existing))
            {
                return existing;
            }

            var current = visited[node] = CallsHierarchyNode.From(node);
            current.direction = direction switch
            {
                Direction.Incoming => "incoming",
                Direction.Outgoing => "outgoing",
                _ => null,
            };

            // Depth counts remaining levels: with depth 2 the root, its direct callers or callees,
            // and their neighbours are listed, the last level without edges. Zero or negative
            // depth gives a leaf whose edges stay null and are omitted from JSON.
            if (depth > 0)
            {
                var node_info = NodeInfo.Create(node);
                switch (direction)
                {
                    case Direction.Incoming:
                        var calls = CallHierarchyProvider.GetIncomingCalls(node_info);
                        // Keyed by caller element so that several calls from the same caller
                        // become one child node holding every call-site location.
                        var incomings = new ConcurrentDictionary<ILangElement, CallsHierarchyNode>(1, 1);
                        foreach (var c in calls)
                        {
                            CallsHierarchyNode incoming = null;
                            var caller = CallHierarchyProvider.GetContainingFunctionElement(c, out var source_unit);
                            // A caller seen before already has its node from TryGetValue and only
                            // gains the location. A null caller, or one mapping to no node, leaves
                            // incoming null and drops the call site; an unmapped caller is not
                            // cached, so it is tried again on its next call.
                            if (caller != null && !incomings.TryGetValue(caller, out incoming))
                            {
                                // Function declarations and top-level script code are the caller
                                // kinds turned into nodes; anything else maps to null.
                                INode callerNode = caller switch
                                {
                                    IFunctionDeclaration functionDeclaration => functionDeclaration.GetNode(),
                                    GlobalCode globalCode => global::PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode.GetNode(globalCode),
                                    _ => null,
                                };
                                if (callerNode != null)
                                {
                                    incoming = incomings[caller] = BuildCallHierarchy(callerNode, direction, depth - 1, visited);
                                }
                            }

                            incoming?.AddLocation(c);
                        }
                        // One edge per distinct caller; with no calls the list is empty rather
                        // than null.
                        current.edges = new List<CallsHierarchyNode>(incomings.Values);
                        break;
                    case Direction.Outgoing:
                        var outgoings = CallHierarchyProvider.GetOutgoingCalls(node_info, node);
                        if (outgoings != null && outgoings.Count != 0)
                        {
                            var edges = new List<CallsHierarchyNode>(outgoings.Count);
                            foreach (var outgoing in outgoings)
                            {
                                // An outgoing key may stand for several merged function
                                // declarations; Split yields each one, so a call resolving to two
                                // candidates adds two edges, each tagged with the same call
                                // locations.
                                foreach (var n in MergedTableNode<MergedFunction, ITableFunction>.Split(outgoing.Key))
                                {
                                    // Parts that are not nodes are skipped; the rest are non-null,
                                    // so the recursive call never returns null here.
                                    if (n is not Renvilia.PHP.Nodes.INode children)
                                    {
                                        continue;
                                    }
                                    var outgoingHierarchy = BuildCallHierarchy(children, direction, depth - 1, visited);
                                    outgoingHierarchy.AddLocation(outgoing.Value);
                                    edges.Add(outgoingHierarchy);
                                }
                            }
                            current.edges = edges;
                        }
                        else
                        {
                            // empty
                            current.edges = Array.Empty<CallsHierarchyNode>();
                            // An empty result gets a note only for nodes that are not
                            // INodeWithElement; for those that are, an empty edge list is returned
                            // with no note.
                            if (node is not Renvilia.PHP.Nodes.INodeWithElement)
                            {
                                current.notes = new List<Renvilia.PHP.LanguageServer.MCP.Protocol.TextContentModel>()
                        {
                            new Renvilia.PHP.LanguageServer.MCP.Protocol.TextContentModel()
                            {
                                Text = "Analysis never returns outgoing calls for built-in PHP functions.",
                            }
                        };
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            return current;
        }

        public class CallsInputParameter
        {
            [JsonPropertyName("symbolFqn")]
            [JsonRequired]
            [Description("Plain fully qualified function name or method name.\r\nIf you only know a short name or fragment, use `php_search_symbol` first and pass the best matching `symbolFqn` name here.\r\nDo not pass a file path, line, column, or call signature.")]
            public string SymbolFqn { get; set; }

            [JsonPropertyName("direction")]
            [JsonRequired]
            [Description("The direction of the call analysis.")]
            public string Direction { get; set; }

            [JsonPropertyName("uri")]
            [Description("The current file URI used as a hint in case of ambiguity.")]
            public string Uri { get; set; }

            [JsonPropertyName("depth")]
            [Description("The depth of the call analysis.")]
            public int Depth { get; set; } = 1;
        }
        public class CallsHierarchyNode
        {
            public string symbolFqn { get; set; } // The text representation of the symbol descriptor
            public string symbolKind { get; set; } // The type of the symbol
            public IList<Location> locations { get; set; } // The locations by which the symbol in this node is referenced to.
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public IList<CallsHierarchyNode> edges { get; set; } // The edges by which the links to another symbol are represented if any.

            /// <summary>
            /// Set from the Direction enum, null for None.
            /// </summary>
            public string direction { get; set; }

            /// <summary>
            /// Filled only on the outgoing path when a node without an element has no outgoing
            /// calls.
            /// </summary>
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public IList<global::Renvilia.PHP.LanguageServer.MCP.Protocol.TextContentModel> notes { get; set; }

            /// <summary>
            /// symbolFqn is filled only when the node kind shares a bit with the fixed mask 447,
            /// otherwise it stays null, while symbolKind is set in every case.
            /// </summary>
            public static CallsHierarchyNode From(INode node)
            {
                return new CallsHierarchyNode()
                {
                    symbolFqn = ((int)node.Kind & 447) != 0 ? NodeUtils.GetSymbolFqn(node) : null,
                    symbolKind = NodeUtils.GetSymbolKind(node).ToString(),
                };
            }

            /// <summary>
            /// A null or empty list leaves locations untouched, possibly still null; the list is
            /// created lazily on the first real location.
            /// </summary>
            public CallsHierarchyNode AddLocation(IList<Location> a)
            {
                if (a != null && a.Count != 0)
                {
                    locations ??= new List<Location>();
                    locations.AddRange(a);
                }
                return this;
            }

            public CallsHierarchyNode AddLocation(NodeReference a)
            {
                return AddLocation(a.ToLocation());
            }

            /// <summary>
            /// Unlike the list overload, this one appends whatever it receives without checks.
            /// </summary>
            public CallsHierarchyNode AddLocation(Location a)
            {
                locations ??= new List<Location>();
                locations.Add(a);
                return this;
            }

            /// <summary>
            /// A node with a span gives a precise location; otherwise a known file URI is used with
            /// an empty Range, and with neither nothing is added.
            /// </summary>
            public CallsHierarchyNode AddLocation(INode a)
            {
                if (a is INodeWithSpan nodeWithSpan)
                {
                    AddLocation(nodeWithSpan.ToLocation());
                }
                else if (NodeUtils.TryGetUri(a) is string uri)
                {
                    var location = new Location()
                    {
                        Uri = uri,
                        Range = new Renvilia.LanguageServer.Protocol.Range(), // Empty range
                    };
                    AddLocation(location);
                }
                return this;
            }
        }
    }
}
