/*
 * Gives typed access to the single Object slot of the semantic value, with one property for each
 * kind of value the Twig grammar's non-terminals carry.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Values of the Twig template parser's non-terminals. Each is kept in <see cref="Object"/>, so reading
    /// the value of another kind (or of a token) gives <c>null</c>.
    /// </summary>
    public partial struct SemanticValueType
    {
        /// <summary>
        /// Every setter writes the same slot, so setting one property replaces whatever any other
        /// property returned.
        /// </summary>
        public LangElement Node { get => Object as LangElement; set => Object = value; }
        public List<LangElement> NodeList { get => Object as List<LangElement>; set => Object = value; }
        public Expression Expr { get => Object as Expression; set => Object = value; }
        /// <summary>
        /// List&lt;T&gt; is invariant, so a List&lt;Expression&gt; stored here reads as null
        /// through NodeList, and a List&lt;LangElement&gt; reads as null here.
        /// </summary>
        public List<Expression> ExprList { get => Object as List<Expression>; set => Object = value; }
        public List<string> StringList { get => Object as List<string>; set => Object = value; }
        public Tuple<Expression, List<LangElement>> ElseIf { get => Object as Tuple<Expression, List<LangElement>>; set => Object = value; }
        public List<Tuple<Expression, List<LangElement>>> ElseIfList { get => Object as List<Tuple<Expression, List<LangElement>>>; set => Object = value; }
        public Tuple<string, Expression> NamedParam { get => Object as Tuple<string, Expression>; set => Object = value; }
        public List<Tuple<string, Expression>> NamedParamList { get => Object as List<Tuple<string, Expression>>; set => Object = value; }
        public Tuple<string, string> NamePair { get => Object as Tuple<string, string>; set => Object = value; }
        public List<Tuple<string, string>> NamePairList { get => Object as List<Tuple<string, string>>; set => Object = value; }
        public ArrayItem Item { get => Object as ArrayItem; set => Object = value; }
        public List<ArrayItem> ItemList { get => Object as List<ArrayItem>; set => Object = value; }
    }
}
