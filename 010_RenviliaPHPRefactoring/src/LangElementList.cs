/*
 * A list of syntax elements chosen for extraction that can tell whether it forms a single
 * expression.
 */
using Renvilia.PHP.Syntax.Ast;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// typealias for List&lt;LangElement&gt;
    /// </summary>
    public class LangElementList: List<LangElement>
    {
        /// <summary>
        /// True only for exactly one element that is an Expression, so an empty list or two
        /// expressions count as statements.
        /// </summary>
        public bool IsExpression
        {
            get
            {
                return this.Count == 1 && this[0] is Expression;
            }
        }

        public bool IsStatement
        {
            get
            {
                return !this.IsExpression;
            }
        }
    }
}
