using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Class that wrap the aggregated tables in order to get information
    /// about Twig identifiers thaking into account the context in which the identifiers are being accessed.
    /// </summary>
    public class TwigFilteredCollection
    {
        /// <summary>
        /// Wrapper classes over IEnumerable{INode}, combining all sources
        /// of macros, keywords, filters, functions and variables.
        /// </summary>
        public TwigAggregateCollection Tables 
        {
            get 
            {
                return _tables;
            }
        }
        TwigAggregateCollection _tables = new TwigAggregateCollection();

        /// <summary>
        /// Finds the first node corresponding to a specific name, placing the the first location and the next alternative
        /// the variables and functions defined in the project and Twig engine.
        /// </summary>
        /// <param name="project">Project from which to extract the classes and functions</param>
        /// <param name="names">Name expressions included in template</param>
        /// <param name="name">Name that should match</param>
        /// <param name="template">Template to get variables</param>
        /// <param name="position">Position of name</param>
        /// <returns>INode declaring name. Null if the name was not found</returns>
        public INode GetNode(global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer project, Dictionary<string, List<Span>> names, TwigTemplate template, string name, Span position)
        {
            // Any missing input makes the lookup give up at once, so callers get null rather than
            // an exception for an empty name or no template.
            if (project == null || names == null || template == null || String.IsNullOrEmpty(name))
            {
                return null;
            }

            INode result = null;
            IList<ITableFunction> list = null;

            // Check if there is a filter variable
            if ((result = EngineUtils.GetTwigFiltersVariables(project).FirstOrDefault(v => v.Name == name)) != null)
            {
                return result;
            }
            // Check if there is a variable declared earlier
            if (EngineUtils.IsName(names, name, position))
            {
                if ((result = _tables.GetVariable(names, template, name)) != null)
                {
                    return result;
                }
            }
            // Check if there is a macro funtion
            if ((result = _tables.GetMacro(template, name)) != null)
            {
                return result;
            }
            // Check if there is a filter function
            if (((list = MergedTableNode<MergedFunction, ITableFunction>.Split(_tables.GetFilter(project.Tables, name))) != null) && (list.Count > 0))
            {
                if ((result = list.First()) != null)
                {
                    return result;
                }
            }
            // Check if there is a regular funtion
            if (((list = MergedTableNode<MergedFunction, ITableFunction>.Split(_tables.GetFunction(project.Tables, name))) != null) && (list.Count > 0))
            {
                if ((result = list.First()) != null)
                {
                    return result;
                }
            }
            // Check if there is a keyword
            if ((result = _tables.GetKeyword(name)) != null)
            {
                return result;
            }
            // Check if there is a variable (never declared before)
            if ((result = _tables.GetVariable(names, template, name)) != null)
            {
                return result;
            }
            return null;
        }

        private NodeComparer _comparer = new NodeComparer();

        /// <summary>
        /// Get a list of items merging filter variables, variables, macros, keywords, functions and filters.
        /// </summary>
        /// <param name="project">Project from which to extract the classes and functions</param>
        /// <param name="names">Name expressions included in template</param>
        /// <param name="template">Template to get variables</param>
        /// <returns>Array of INodes</returns>
        public IEnumerable<INode> GetNodes(global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer project, Dictionary<string, List<Span>> names, TwigTemplate template)
        {
            // The sources are concatenated in the same precedence as GetNode, and Distinct keeps
            // the first node of each kind and name, so earlier sources shadow later ones.
            return EngineUtils.GetTwigFiltersVariables(project)
                .Concat(_tables.GetVariables(names, template))
                .Concat(_tables.GetMacros(template))
                .Concat(_tables.GetKeywords())
                .Concat(_tables.GetFunctions(project.Tables).SelectMany(f => MergedTableNode<MergedFunction, ITableFunction>.Split(f).Cast<INode>()))
                .Concat(_tables.GetFilters(project.Tables).SelectMany(f => MergedTableNode<MergedFunction, ITableFunction>.Split(f).Cast<INode>()))
                .Distinct(_comparer);
        }

        /// <summary>
        /// Compares nodes on Kind and Name
        /// </summary>
        private class NodeComparer : IEqualityComparer<INode>
        {
            /// <summary>
            /// Test wether if nodes have the same name and kind.
            /// </summary>
            public bool Equals(INode x, INode y)
            {
                // Names compare ordinally, so names differing only in case stay separate items.
                return x.Kind == y.Kind && x.Name.Equals(y.Name, StringComparison.Ordinal);
            }

            /// <summary>
            /// Calculate the hash from kind and name.
            /// </summary>
            public int GetHashCode(INode obj)
            {
                // The hash must agree with Equals: it uses only kind and name, and the name hash
                // is the default case-sensitive one.
                return obj.Kind.GetHashCode() ^ obj.Name.GetHashCode();
            }
        }
    }
}
