using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser.FilterInterface;
using Renvilia.VisualStudio.Twig.Common;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Linq;
using System.Collections.Generic;
using System;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Check if a filter exists
    /// </summary>
    public class TwigFilterInterface : IFilterInterface
    {
        /// <summary>
        /// Tables of project
        /// </summary>
        ICommonProjectContainer _tables;
        /// <summary>
        /// Intelligent detection of functions
        /// and filter functions
        /// </summary>
        TwigAggregateCollection _twigTables;

        /// <summary>
        /// Tables of project
        /// </summary>
        public ICommonProjectContainer Tables
        {
            get
            {
                return _tables;
            }
            set
            {
                _tables = value;
            }
        }

        /// <summary>
        /// Dictionary of macros and their signatures
        /// </summary>
        Dictionary<string, Signature> _register = new Dictionary<string, Signature>();

        /// <summary>
        /// Create instance
        /// </summary>
        public TwigFilterInterface(TwigAggregateCollection twigTables)
        {
            _twigTables = twigTables;
        }

        /// <summary>
        /// Clear all registered macros
        /// </summary>
        public void ClearMacros()
        {
            // Keys are copied to an array first because removing entries while enumerating the
            // dictionary would throw.
            var list = _register
                .Keys
                .ToArray();

            for (int i = 0; i < list.Length; i++)
            {
                // Only keys with the "macro_" prefix are removed; other registered signatures
                // survive a clear.
                if (list[i].StartsWith("macro_"))
                {
                    _register.Remove(list[i]);
                }
            }
        }

        /// <summary>
        /// Indicates whether there is a filter added
        /// in the installed Twig Engine version
        /// </summary>
        public bool IsAddedFilter(string filterName)
        {
            return EngineUtils.GetTwigFilters(_tables)
                .Select(f => f.Name)
                .Contains(filterName);
        }

        /// <summary>
        /// Register a succefull macro in order to use this
        /// data in order to indicate the user possibile name/value
        /// pairs
        /// </summary>
        public void AddMacro(string name, Signature signature)
        {
            // Registering the same name again replaces the earlier signature instead of throwing
            // on a duplicate key.
            if (_register.ContainsKey(name))
            {
                _register[name] = signature;
            }
            else
            {
                _register.Add(name, signature);
            }
        }

        private IFunctionNode GetFunction(ITableFunction function)
        {
            // A filter that is already a function node is used directly; a merged entry is split
            // and its first function node taken.
            if (function is IFunctionNode)
            {
                return (IFunctionNode)function;
            }
            var anonimous = MergedTableNode<MergedFunction, ITableFunction>
                .Split(function)
                .OfType<IFunctionNode>();
            if (anonimous.Count() > 0)
            {
                return anonimous.FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Get the filter signature (only parameters allowed) searching in the project's tables. Takes into account the number of parameters (mandatory or not)
        /// </summary>
        public Signature? GetFilterSignature(string filterName)
        {
            // Without project tables no signature can be found, and null is returned.
            if (_tables != null)
            {
                var filter = GetFunction(_twigTables.GetFilter(_tables.Tables, filterName));
                if (filter != null)
                {
                    // Only mandatory parameters go into the signature; a filter with two mandatory
                    // and one optional parameter yields two entries.
                    var paramList = new FormalParam[filter.MandatoryParamsCount];
                    for (int i = 0; i < paramList.Length; i++)
                    {
                        // Parameters carry only their names; spans are invalid because they do not
                        // come from template text.
                        paramList[i] = new FormalParam(Span.Invalid, filter.GetParameterName(i), Span.Invalid, null, FormalParam.Flags.None, null);
                    }
                    return new Signature(false, paramList, Span.Invalid);
                }
            }
            return null;
        }
    }
}
