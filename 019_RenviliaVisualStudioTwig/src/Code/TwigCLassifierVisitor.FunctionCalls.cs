using System;
using System.Collections.Generic;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Renvilia.Twig.Parser;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Visitor to be used for parsing the code of Twig file. Collects all the calls of twig functions.
    /// </summary>
    class TwigCLassifierVisitor : TreeVisitor
    {
        /// <summary>
        /// Dictionary in which are collected the names of the functions used in the given code 
        /// with spans on which they are located.
        /// </summary>
        public Dictionary<string, List<Span>> Names
        {
            // Returns the live dictionary, not a copy; changes made by callers show up in later
            // walks.
            get { return _names; }
        }

        /// <summary>
        /// Clears the dictionary of the intercepted twig functions location.
        /// </summary>
        public void Clear()
        {
            // Call before a new walk; otherwise spans from the previous text pile up.
            _names.Clear();
        }

        #region Visitor methods caught

        public override void VisitParenthesisExpression(ParenthesisExpression x)
        {
            string name;
            if (TwigAstUtils.IsName(x, out name))
            {
                AddName(name, x.Span.ToVsSpan());
            }
            // Calling the base after recording keeps the walk going into nested expressions, so
            // calls inside the parentheses are recorded too.
            base.VisitParenthesisExpression(x);
        }
        //need to know when the function is used with direct call
        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            string name;
            if (TwigAstUtils.IsMember(x, out name))
            {
                AddName(name, x.Span.ToVsSpan());
            }
            base.VisitDirectFcnCall(x);
        }
        #endregion
        /// <summary>
        /// Keys are compared with the dictionary's default ordinal, case-sensitive comparer, so
        /// names differing only in case get separate lists.
        /// </summary>
        private void AddName(string name, Span position)
        {
            // A repeated name appends its span to the existing list, in visit order.
            if (_names.ContainsKey(name))
            {
                _names[name].Add(position);
            }
            else
            {
                _names.Add(name, new List<Span>() { position });
            }
        }
        Dictionary<string, List<Span>> _names = new Dictionary<string, List<Span>>();
    }
}
