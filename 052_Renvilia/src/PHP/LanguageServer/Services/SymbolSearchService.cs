/*
 * Finds workspace symbols, either by a fully qualified name or by a search query over the root
 * project and the projects it references. Both entry points first strip an optional "Type::"
 * prefix and a leading "$", narrowing the requested node kinds, and then collect matching nodes
 * into a list. The fully qualified lookup resolves names through the root project's tables and
 * class graph. The query search walks each referenced project's functions, constants, types and
 * type members, and tests names either with a whole-word match or with an in-order character
 * match. The host passed to the constructor supplies the projects and receives trace messages.
 */
using System;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.Syntax;
using Renvilia.LanguageServer;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.LanguageServer.Services
{
    internal class SymbolSearchService
    {
        /// <summary>
        /// Host that supplies the root project and its tables, and receives trace output.
        /// </summary>
        private IWorkspaceHost _host;

        public SymbolSearchService(IWorkspaceHost host)
        {
            _host = host;
        }

        /// <summary>
        /// True when the last case-insensitive occurrence of the query in the node name has no
        /// letter or digit on either side. For example, "My_Foo" with query "foo" matches at index
        /// 3 after '_' and ends at the name's end, so it is true; "Food" is false because 'd'
        /// follows. Only the last occurrence is tested, so "foo_food" returns false. A null node
        /// returns false.
        /// </summary>
        static bool IsExactMatch(INode node, string query)
        {
            if (node != null)
            {
                var name = node.Name;
                var matchIndex = name.LastIndexOf(query, System.StringComparison.OrdinalIgnoreCase);
                if (matchIndex >= 0)
                {
                    if (matchIndex == 0 || !char.IsLetterOrDigit(name[matchIndex - 1]))
                    {
                        var nextMatchIndex = matchIndex + query.Length;
                        if (nextMatchIndex == name.Length || !char.IsLetterOrDigit(name[nextMatchIndex]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// In-order character match: each query character must occur in the name after the previous
        /// one was found. Uppercase query characters must match case exactly, while others ignore
        /// case. "fB" matches "fooBar", but "FB" does not, because no uppercase 'F' exists. An
        /// empty query always matches.
        /// </summary>
        public static bool IsQueryMatch(INode node, string query)
        {
            var s = node.Name.AsSpan();

            for (int i = 0; i < query.Length; i++)
            {
                var q = query[i];
                var index = s.IndexOf(
                    query.AsSpan(i, 1),
                    char.IsUpper(q) ? StringComparison.Ordinal : StringComparison.InvariantCultureIgnoreCase);
                if (index < 0)
                {
                    return false;
                }

                // Continue the search after the found character, so later query characters must
                // appear further right.
                s = s.Slice(index + 1);
            }

            return true;
        }

        public IEnumerable<INode> SearchSymbolByFQN(string symbolName, NodeKind kinds = NodeKind.MatchingNotResource)
        {
            // A null or empty name yields an empty result rather than an exception.
            if (string.IsNullOrEmpty(symbolName))
            {
                return Array.Empty<INode>();
            }

            // parse symbol type name if present
            QualifiedName typeName = default;
            // "Type::member" form: the part before "::" must be a valid qualified type name, or an
            // ArgumentException is thrown. The rest becomes the member name.
            int typeNameSeparatorIndex = symbolName.IndexOf("::", StringComparison.Ordinal);
            if (typeNameSeparatorIndex >= 0)
            {
                var typeNameSpan = symbolName.AsSpan(0, typeNameSeparatorIndex);
                if (!SyntaxFacts.IsValidIdentifier(typeNameSpan, true))
                {
                    throw new ArgumentException("Symbol type name before :: must be a valid fully qualified type name.");
                }

                typeName = QualifiedName.Parse(typeNameSpan, true);
                symbolName = symbolName.Substring(typeNameSeparatorIndex + "::".Length);
            }

            // parse variable
            if (symbolName.StartsWith('$'))
            {
                symbolName = symbolName.Substring(1); // remove $
                // The mask is intersected, so a caller's narrower kind set is kept; a "$" name can
                // only be a variable or a member.
                kinds &= NodeKind.Variable | NodeKind.MethodPropertyConst; // filter kinds
            }

            // parse function
            int funcIndex = symbolName.IndexOf('(');
            // Call syntax such as "strlen($s)" is cut to "strlen" and restricted to functions or
            // methods; the argument text is ignored.
            if (funcIndex >= 0)
            {
                symbolName = symbolName.Substring(0, funcIndex);
                kinds &= NodeKind.Function | NodeKind.MethodPropertyConst; // filter kinds
            }

            var symbols = new List<INode>();

            // resolve in global scope:
            if (SyntaxFacts.IsEmpty(typeName))
            {
                // Without a type prefix, the name is resolved in the root project's global tables,
                // and each lookup result is split into nodes and appended. Global variables are
                // tried only when the name is a valid identifier without a namespace.
                var qname = QualifiedName.Parse(symbolName, true);

                if ((kinds & NodeKind.Function) != 0)
                    symbols.AddRange(_host.RootProject.Tables.GetFunction(qname).Split());
                if ((kinds & NodeKind.Constant) != 0)
                    symbols.AddRange(_host.RootProject.Tables.GetConstant(qname).Split());
                if ((kinds & NodeKind.Variable) != 0 && SyntaxFacts.IsValidIdentifier(symbolName.AsSpan(), false))
                    symbols.AddRange(_host.RootProject.Tables.GetGlobalVar(new VariableName(symbolName)).Split());
                // Unlike the checks above, this one requires every ResourcePath bit, so it applies
                // only when the caller asks for resources explicitly; the raw name is used as the
                // node key.
                if ((kinds & NodeKind.ResourcePath) == NodeKind.ResourcePath)
                {
                    if (_host.RootProject.GetNode(symbolName) is INode resource)
                        symbols.Add(resource);
                }
            }
            else if (!SyntaxFacts.IsEmpty(typeName))
            {
                // Type::Member
                if ((kinds & NodeKind.MethodPropertyConst) != 0)
                {
                    // Member lookup: the type is resolved through the class reference graph built
                    // from the root tables. Each member category requires both its own kind bit
                    // and MethodPropertyConst.
                    var graph = ClassRefGraph.Get(_host.RootProject.Tables);
                    var type = graph[typeName];

                    // search within the type
                    if ((kinds & (NodeKind.Function | NodeKind.MethodPropertyConst)) == (NodeKind.Function | NodeKind.MethodPropertyConst))
                        symbols.AddRange(type.GetMethod(new(symbolName), false, graph, null).Member.Split());

                    if ((kinds & (NodeKind.Constant | NodeKind.MethodPropertyConst)) == (NodeKind.Constant | NodeKind.MethodPropertyConst))
                        symbols.AddRange(type.GetConstant(new(symbolName), graph).Member.Split());

                    if ((kinds & (NodeKind.Property | NodeKind.MethodPropertyConst)) == (NodeKind.Property | NodeKind.MethodPropertyConst))
                        symbols.AddRange(type.ResolveField(new VariableName(symbolName), graph).Member.Split());
                }
            }

            // May be empty when nothing resolves.
            return symbols;
        }

        /// <summary>
        /// Search for symbols by name in open reference or stub files.
        /// </summary>
        /// <param name="query">Symbol name or match text.</param>
        /// <param name="exactMatch">Whether to found only exact match. Otherwise whole name must contain the query.</param>
        /// <param name="kinds">Kinds of symbols to enumerate.</param>
        /// <param name="typeAttrs">Optionally filter types by attributes.</param>
        /// <param name="maxResults">Result upper limit. Otherwise unlimited.</param>
        public IEnumerable<INode> SearchSymbols(string query, bool exactMatch, NodeKind kinds = NodeKind.MatchingNotResource, PhpMemberAttributes typeAttrs = PhpMemberAttributes.Matching, int maxResults = 10000)
        {
            // Holds the type-name filter taken from a "Type::member" query, or stays null.
            string? memberOf = null;

            // The mask is replaced, not intersected, so an empty query discards the caller's kinds
            // and searches only types, functions and constants.
            if (query.Length == 0)
                kinds = NodeKind.TypeFunctionConstant; // Reduce stub file usage by requiring non-empty query for traits, properties, and variables

            // "Foo :: bar" gives memberOf "Foo" and query "bar", both trimmed, and limits the
            // kinds to members and constants.
            int memberOfIndex = query.IndexOf("::", StringComparison.Ordinal);
            if (memberOfIndex >= 0)
            {
                memberOf = query.Remove(memberOfIndex).Trim();
                query = query.Substring(memberOfIndex + "::".Length).Trim();
                kinds &= NodeKind.MemberAndConst; // filter kinds
            }

            // The "$" is stripped after the "::" split, so "Foo::$x" searches for members named
            // "x" inside types whose name contains "Foo".
            if (query.Length > 0 && query[0] == '$')
            {
                kinds &= NodeKind.Variable | NodeKind.MethodPropertyConst; // filter kinds
                query = query.Substring(1);
            }

            _host.Trace(TraceOptions.Message, $"workspace symbols: '{query}', memberOf: '{memberOf}' ...");

            var symbols = new List<INode>();
            // The predicate captures the query after all prefixes have been removed.
            var predicate = exactMatch
                ? (Func<INode, bool>)((node) => IsExactMatch(node, query))
                : (node) => IsQueryMatch(node, query);

            var projects = global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.EnumerateReferences(_host.RootProject);
            foreach (var project in projects)
            {
                // The limit is tested only before each project is scanned, so results added within
                // one project are not capped and the list is never trimmed.
                if (symbols.Count >= maxResults)
                    break;

                if ((kinds & NodeKind.Function) != 0) symbols.AddRange(project.Functions.Where(predicate));
                if ((kinds & NodeKind.Constant) != 0) symbols.AddRange(project.Constants.Where(predicate));

                // Types are matched by their own name, anonymous classes are skipped, and the rest
                // is filtered by typeAttrs.
                if ((kinds & (NodeKind.Class | NodeKind.Trait | NodeKind.Interface | NodeKind.Enum)) != 0)
                {
                    /* types in stub files, but exclude anonymous classes */
                    foreach (var type in project.Types.Where(predicate).OfType<ITypeNode>())
                        if (!type.IsAnonymous && CheckTypeAttrs((ITypeNode)type, typeAttrs))
                            symbols.Add(type);
                }

                // Here the predicate tests member names, while memberOf selects types by
                // case-insensitive substring; without memberOf, every type's members are scanned.
                if ((kinds & NodeKind.MemberAndConst) != 0)
                {
                    /* members in open files */
                    foreach (var type in project.Types.OfType<ITypeNodeEx>())
                    {
                        if (string.IsNullOrEmpty(memberOf) || ((ITypeNode)type).Name.IndexOf(memberOf, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if ((kinds & (NodeKind.Function | NodeKind.MethodPropertyConst)) == (NodeKind.Function | NodeKind.MethodPropertyConst))
                                symbols.AddRange(type.GetMethods(null, TypeMemberFilter.Local).Where(predicate));
                            if ((kinds & (NodeKind.Constant | NodeKind.MethodPropertyConst)) == (NodeKind.Constant | NodeKind.MethodPropertyConst))
                                symbols.AddRange(type.GetConstants(null, TypeMemberFilter.Local).Where(predicate));
                            if ((kinds & (NodeKind.Property | NodeKind.MethodPropertyConst)) == (NodeKind.Property | NodeKind.MethodPropertyConst))
                                symbols.AddRange(type.GetFields(null, TypeMemberFilter.Local).Where(predicate));
                        }
                    }
                }
            }

            _host.Trace(TraceOptions.Message, $"workspace symbols: {symbols.Count}.");
            return symbols;

            // Matching accepts any type. Interfaces, traits and enums pass only when their own
            // flag is set. Any other type passes only when none of those three flags is set, so
            // typeAttrs = Interface rejects classes.
            bool CheckTypeAttrs(ITypeNode a, PhpMemberAttributes typeAttrs)
            {
                const PhpMemberAttributes allTypes = PhpMemberAttributes.Trait | PhpMemberAttributes.Enum | PhpMemberAttributes.Interface;

                if (typeAttrs == PhpMemberAttributes.Matching)
                    return true;

                if (a.IsInterface) return (typeAttrs & PhpMemberAttributes.Interface) != 0;
                if (a.IsTrait) return (typeAttrs & PhpMemberAttributes.Trait) != 0;
                if (a.IsEnum) return (typeAttrs & PhpMemberAttributes.Enum) != 0;

                return (typeAttrs & allTypes) == 0;
            }
        }
    }
}
