/*
 * Serves the Twig names an editor can offer (tag keywords, filters, functions, macros and
 * variables), each as a list of all of them or as a single lookup by name. Keywords come from
 * static tables built once, filters and functions are looked up in the given PHP node tables, and
 * macros and variables are wrapped in nodes tied to the template's aggregate AST. Lookups that
 * find nothing return null or an empty array rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.Completion;
using Microsoft.VisualStudio.Text;
using Span = Microsoft.VisualStudio.Text.Span;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    public class TwigAggregateCollection
    {
        /// <summary>
        /// Built once per process: the Twig keywords plus "verbatim"/"endverbatim", each given a
        /// documentation address that uses the tag name with a leading "end" cut off, so
        /// "endverbatim" points at the "verbatim" page.
        /// </summary>
        private static IList<INode> _keywords = TwigAstUtils.Keywords.Concat(new string[] { "verbatim", "endverbatim" })
            .Select(k => new KeywordNode(k, @"https://twig.symfony.com/doc/2.x/tags/" + (k.StartsWith("end") ? k.Substring(3, k.Length - 3) : k) + ".html"))
            .ToArray();
        /// <summary>
        /// Same keys and addresses as the list above, indexed by keyword so GetKeyword is a
        /// dictionary lookup; a repeated keyword would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, INode> _keywordSet = TwigAstUtils.Keywords.Concat(new string[] { "verbatim", "endverbatim" })
            .ToDictionary(k => k, k => (INode)new KeywordNode(k, @"https://twig.symfony.com/doc/2.x/tags/" + (k.StartsWith("end") ? k.Substring(3, k.Length - 3) : k) + ".html"));

        public IList<INode> GetKeywords() => _keywords;

        /// <summary>
        /// Filter names missing from the tables are dropped, so the result holds only filters the
        /// tables know; each kept name is looked up twice.
        /// </summary>
        public IList<ITableFunction> GetFilters(INodesCollection tables) => TwigAstUtils.FilterNames
            .Where(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFilterName(f), false)) != null)
            .Select(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFilterName(f), false))).ToArray();

        public IList<ITableFunction> GetFunctions(INodesCollection tables) => TwigAstUtils.FunctionNames
            .Where(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFunctionName(f), false)) != null)
            .Select(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFunctionName(f), false))).ToArray();

        /// <summary>
        /// A null template gives an empty array instead of throwing.
        /// </summary>
        public IList<INode> GetMacros(TwigTemplate template) => template != null ? template.Macros.Select(m => new TwigMacroNode(m, template.AggregateAST)).ToArray() : Array.Empty<INode>();

        /// <summary>
        /// Each variable is placed at the first span recorded for its name.
        /// </summary>
        public IList<INode> GetVariables(Dictionary<string, List<Span>> names, TwigTemplate template) => names.
            Select(p => new TwigVariableNode(p.Key, p.Value.First().ToPhpSpan(), template.AggregateAST)).ToArray();

        public INode GetKeyword(string name)
        {
            if (!_keywordSet.ContainsKey(name))
            {
                return null;
            }

            return _keywordSet[name];
        }

        /// <summary>
        /// When FullFilterName returns null, the raw name is looked up unchanged; GetFunction below
        /// does the same with FullFunctionName.
        /// </summary>
        public ITableFunction GetFilter(INodesCollection tables, string name) => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFilterName(name) ?? name, false));
        public ITableFunction GetFunction(INodesCollection tables, string name) => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFunctionName(name) ?? name, false));

        public INode GetMacro(TwigTemplate template, string name)
        {
            name = TwigAstUtils.FullMacroName(name);
            // Expands the name first, then matches it against declared macro names ignoring case,
            // and returns null when none matches.
            var macro = template.Macros.FirstOrDefault(m => m.Name.Name.Value.EqualsOrdinalIgnoreCase(name));
            return macro == null ? null : new TwigMacroNode(macro, template.AggregateAST);
        }

        public INode GetVariable(Dictionary<string, List<Span>> names, TwigTemplate template, string name)
        => names.TryGetValue(name, out var v) && v != null ? new TwigVariableNode(name, v.First().ToPhpSpan(), template.AggregateAST) : null;
    }
}
