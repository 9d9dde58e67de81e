/*
 * Declares the table-driven side of a shift-reduce parser: static nonterminal, state and rule
 * tables are handed to the ShiftReduceParser base through read-only property overrides.
 * Per-instance fields hold the node factory, error sink, template list, line-break lookup, filter
 * interface and working state. Static names are shared by every instance.
 */
using System.Collections.Generic;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Ast = Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser.FilterInterface;

namespace Renvilia.Twig.Parser
{
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        #region Tables

        #region Token NonTerminal

        static string[] nonTerminals;

        #endregion

        #region States

        /// <summary>
        /// Readonly fixes only the array reference; its entries stay writable, and every parser
        /// instance shares this same table.
        /// </summary>
        static readonly State[] states;

        #endregion

        #region Rules

        static readonly Rule[] rules;

        #endregion

        #region NonTerminals

        /// <summary>
        /// The base parser reads its tables through these overrides, so each instance returns the
        /// shared static arrays themselves.
        /// </summary>
        protected override string[] NonTerminals => nonTerminals;

        #endregion

        #region States

        protected override State[] States => states;

        #endregion

        #region Rules

        protected override Rule[] Rules => rules;

        #endregion

        #endregion

        #region Fields & Properties

        /// <summary>
        /// Nodes are Ast LangElement values located by Span, the same location type the base parser
        /// uses.
        /// </summary>
        INodesFactory<Ast::LangElement, Span> _factory;
        IErrorSink<Span> _errors;
        List<TwigTemplate> _templates;
        TwigTemplate _template;
        ILineBreaks _lines;
        IFilterInterface _filters;
        int _parentStack;
        private const string _defaultEscapeLanguage = "html";

        /// <summary>
        /// The name of the special loop variable available inside for loops.
        /// </summary>
        private const string LoopVariable = "loop";

        /// <summary>
        /// If we're parsing a block, the block's name.
        /// </summary>
        private string _blockName;

        /// <summary>
        /// Last variables used.
        /// </summary>
        private List<string> _lastVariables;

        private static string[] _stringArraySingleton;

        public static readonly Name[] Twig_Namespace;

        public static readonly QualifiedName Twig_Environment;

        public static readonly QualifiedName Twig_Environment_2;

        #endregion
    }
}
