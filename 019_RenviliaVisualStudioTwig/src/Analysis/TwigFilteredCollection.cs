/*
 * Resolves Twig template names to nodes for the editor by searching several sources. These are the
 * custom filters found in the project, plus the variables, macros, filters, functions and keywords
 * held in a shared TwigAggregateCollection. GetNode returns the first match in a fixed priority
 * order. GetNodes merges every source into one sequence, deduplicated by kind and name.
 */
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    public class TwigFilteredCollection
    {
        private TwigAggregateCollection _tables = new TwigAggregateCollection();
        private NodeComparer _comparer = new NodeComparer();

        public TwigAggregateCollection Tables => _tables;

        /// <summary>
        /// Returns null for any null argument or an empty name. A variable wins early only when
        /// EngineUtils.IsName finds the name at the given position. Otherwise macros, filters,
        /// functions and keywords are tried first, and variables are checked again last.
        /// </summary>
        public INode GetNode(ICommonProjectContainer project, Dictionary<string, List<Span>> names, TwigTemplate template, string name, Span position)
        {
            if (project == null || names == null || template == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            INode node;
            IReadOnlyList<ITableFunction> functions;

            // custom functions
            node = EngineUtils.GetTwigFiltersVariables(project).FirstOrDefault(v => v.Name == name);
            if (node != null)
            {
                return node;
            }

            // variables
            if (EngineUtils.IsName(names, name, position))
            {
                node = _tables.GetVariable(names, template, name);
                if (node != null) return node;
            }

            // macros
            node = _tables.GetMacro(template, name);
            if (node != null) return node;

            // filters
            functions = MergedFunction.Split(_tables.GetFilter(project.Tables, name));
            // A merged filter is split into its overloads and the first one is returned; functions
            // below are handled the same way.
            if (functions != null && functions.Count > 0)
            {
                node = (INode)functions.First();
                if (node != null) return node;
            }

            // functions
            functions = MergedFunction.Split(_tables.GetFunction(project.Tables, name));
            if (functions != null && functions.Count > 0)
            {
                node = (INode)functions.First();
                if (node != null) return node;
            }

            // keywords
            node = _tables.GetKeyword(name);
            if (node != null) return node;

            // unknown variables
            node = _tables.GetVariable(names, template, name);
            if (node != null) return node;

            return null;
        }

        /// <summary>
        /// Distinct keeps the first occurrence, so for equal kind and name the earlier source in
        /// this chain wins. The order differs from GetNode, with keywords ahead of functions and
        /// filters.
        /// </summary>
        public IEnumerable<INode> GetNodes(ICommonProjectContainer project, Dictionary<string, List<Span>> names, TwigTemplate template)
        {
            // variables
            // macros
            // keywords
            // functions
            // filters
            return EngineUtils.GetTwigFiltersVariables(project).
                Concat(this._tables.GetVariables(names, template)).
                Concat(this._tables.GetMacros(template)).
                Concat(this._tables.GetKeywords()).
                Concat(this._tables.GetFunctions(project.Tables).SelectMany(f => MergedFunction.Split(f).Cast<INode>())).
                Concat(this._tables.GetFilters(project.Tables).SelectMany(f => MergedFunction.Split(f).Cast<INode>())).
                Distinct(_comparer);
        }

        /// <summary>
        /// Nodes are equal when both kind and ordinal name match. XOR of the two hash codes stays
        /// consistent with that, since equal nodes always hash equally.
        /// </summary>
        class NodeComparer : IEqualityComparer<INode>
        {
            public bool Equals(INode x, INode y)
                => x.Kind == y.Kind && x.Name.Equals(y.Name, System.StringComparison.Ordinal);

            public int GetHashCode(INode obj)
                => obj.Kind.GetHashCode() ^ obj.Name.GetHashCode();
        }
    }
}
