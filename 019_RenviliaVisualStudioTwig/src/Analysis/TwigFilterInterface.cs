/*
 * Answers the Twig parser's filter questions from the project's PHP tables: whether a filter name
 * is registered, and which parameters its backing function requires. Tables must be assigned
 * before use; until then every query reports no filter.
 */
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser.FilterInterface;
using Renvilia.VisualStudio.Twig.Common;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    public class TwigFilterInterface : IFilterInterface
    {
        private readonly TwigAggregateCollection _twigTables;

        public ICommonProjectContainer Tables { get; set; }

        private static string MacroPrefix => "macro_";

        public TwigFilterInterface(TwigAggregateCollection twigTables)
        {
            _twigTables = twigTables;
        }

        public void ClearMacros()
        {
        }

        public bool IsAddedFilter(string filterName)
        {
            if (Tables != null)
            {
                // Names come from the filters EngineUtils finds in the project and are compared
                // with default string equality.
                return EngineUtils.GetTwigFilters(Tables).Select(f => f.Name).Contains(filterName);
            }

            return false;
        }

        public void AddMacro(string name, Signature signature)
        {
        }

        /// <summary>
        /// Returns the function itself when it is an IFunctionNode, otherwise the first overload of
        /// a merged function that is one. It returns null when neither applies, including for a
        /// null argument.
        /// </summary>
        private IFunctionNode GetFunction(ITableFunction function)
        {
            var f = function as IFunctionNode;
            if (f == null && function is MergedFunction m)
            {
                var overloadedMethods = MergedFunction.Split(function);
                for (int i = 0; i < overloadedMethods.Count; i++)
                {
                    if (overloadedMethods[i] is IFunctionNode f2)
                    {
                        f = f2;
                        break;
                    }
                }
            }

            return f;
        }

        /// <summary>
        /// Builds a signature from only the required parameters, named from the backing function,
        /// with invalid spans because they have no source text. A filter with two required
        /// parameters gives two formal params, and optional ones are left out. Returns null when
        /// Tables is unset or no filter matches.
        /// </summary>
        public Signature? GetFilterSignature(string filterName)
        {
            if (Tables != null)
            {
                var filter = GetFunction(_twigTables.GetFilter(Tables.Tables, filterName));
                if (filter != null)
                {
                    var formalParams = new FormalParam[filter.RequiredParamsCount];
                    for (int i = 0; i < formalParams.Length; i++)
                    {
                        formalParams[i] = FormalParam.Create(Renvilia.PHP.Text.Span.Invalid, new VariableNameRef(Renvilia.PHP.Text.Span.Invalid, filter.GetParameterName(i)), null, FormalParam.Flags.None, null);
                    }

                    return new Signature(false, formalParams, Renvilia.PHP.Text.Span.Invalid);
                }
            }

            return default;
        }
    }
}
