/*
 * Serves the Twig completion lists and their single-name lookups. Keywords come from static tables
 * built once. Filters and functions are resolved through a PHP INodesCollection under the full
 * names TwigAstUtils maps them to. Macros and variables are wrapped as nodes tied to a template's
 * AggregateAST, and each list method has a single-name counterpart that uses the same name
 * mapping.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Text;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigAggregateCollection
    {
        /// <summary>
        /// Built once per type from every keyword plus verbatim and endverbatim, each linked to its
        /// documentation page with every "end" removed from the name, so endverbatim links to the
        /// verbatim page.
        /// </summary>
        static IList<INode> _keywords = (from k in TwigAstUtils.Keywords.Concat(new[] { "verbatim", "endverbatim" })
                                         select (INode)new TwigKeywordNode(k, $"https://twig.symfony.com/doc/2.x/tags/{k.Replace("end", string.Empty)}.html")).ToArray();

        /// <summary>
        /// The same keywords keyed by name for GetKeyword. ToDictionary needs the names to be
        /// distinct, so a repeated keyword would throw while the type initializes.
        /// </summary>
        static Dictionary<string, INode> _keywordSet = TwigAstUtils.Keywords.Concat(new[] { "verbatim", "endverbatim" })
                                                        .ToDictionary(k => k, k => (INode)new TwigKeywordNode(k, $"https://twig.symfony.com/doc/2.x/tags/{k.Replace("end", string.Empty)}.html"));
        public IList<INode> GetKeywords()
        {
            return _keywords;
        }

        public IList<ITableFunction> GetFilters(INodesCollection tables)
        {
            // Keeps only names whose full filter name resolves in tables, in FilterNames order.
            // Each kept name is looked up twice, once to test it and once to select it.
            return TwigAstUtils.FilterNames.Where(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFilterName(f), false), default(CallInfo)) != null).Select(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFilterName(f), false), default(CallInfo))).ToArray();
        }

        public IList<ITableFunction> GetFunctions(INodesCollection tables)
        {
            return TwigAstUtils.FunctionNames.Where(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFunctionName(f), false), default(CallInfo)) != null).Select(f => tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFunctionName(f), false), default(CallInfo))).ToArray();
        }

        public IList<INode> GetMacros(TwigTemplate template)
        {
            // A null template yields an empty array rather than null.
            return template == null ? new INode[0] : template.Macros.Select(m => (INode)new TwigMacroNode(m, template.AggregateAST)).ToArray();
        }

        public IList<INode> GetVariables(Dictionary<string, List<Span>> names, TwigTemplate template)
        {
            // Each variable is placed at the first span recorded for it. An empty span list makes
            // First throw, and template must not be null.
            return names.Select(p => (INode)new TwigVariableNode(p.Key, p.Value.First().ToPhpSpan(), template.AggregateAST)).ToArray();
        }

        public INode GetKeyword(string name)
        {
            // The lookup uses the dictionary's default ordinal, case-sensitive comparison, and
            // unknown names give null.
            if (!_keywordSet.ContainsKey(name))
            {
                return null;
            }

            return _keywordSet[name];
        }

        public ITableFunction GetFilter(INodesCollection tables, string name)
        {
            // When FullFilterName returns null, the name is looked up as given.
            return tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFilterName(name) ?? name, false), default(CallInfo));
        }

        public ITableFunction GetFunction(INodesCollection tables, string name)
        {
            return tables.GetFunction(QualifiedName.Parse(TwigAstUtils.FullFunctionName(name) ?? name, false), default(CallInfo));
        }

        public INode GetMacro(TwigTemplate template, string name)
        {
            name = TwigAstUtils.FullMacroName(name);

            // The match on the mapped macro name ignores case. template is dereferenced without a
            // null check.
            var t = template.Macros.FirstOrDefault(m => m.Name.Name.Value.EqualsOrdinalIgnoreCase(name));
            return t != null ? new TwigMacroNode(t, template.AggregateAST) : null;
        }

        public INode GetVariable(Dictionary<string, List<Span>> names, TwigTemplate template, string name)
        {
            List<Span> list;
            // A name mapped to a null list is treated as absent. An empty list would still make
            // First throw.
            if (names.TryGetValue(name, out list) && list != null)
            {
                var span = list.First();

                return new TwigVariableNode(name, span.ToPhpSpan(), template.AggregateAST);
            }

            return null;
        }
    }
}
