using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using TextSpan = Renvilia.PHP.Text.Span;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Result of checking a selection for extraction, with the collected elements, variable counts
    /// and the shape of the new definition and call.
    /// </summary>
    public class ExtractFunction : IExtractFunction
    {
        /// <summary>
        /// Position where the new function should be defined (after global scope end)
        /// </summary>
        public TextSpan NewFunctionDefitionPosition { get; set; }

        /// <summary>
        /// The extracted function definition
        /// </summary>
        public string NewFunctionDefinition { get; set; }

        /// <summary>
        /// Function call that replaces the extracted piece of code 
        /// </summary>
        public string NewFunctionCall { get; set; }

        /// <summary>
        /// Set to true if we can't extract this selection
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// Error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// new function has return value
        /// </summary>
        public bool Returns { get; set; }

        /// <summary>
        /// All elements to be extracted
        /// </summary>
        public LangElementList Elements { get; set; }

        /// <summary>
        /// Set when the extracted block contains a return statement with a value
        /// </summary>
        public bool ContainsReturnValue { get; set; }

        /// <summary>
        /// Number of params of the extracted function
        /// </summary>
        public int ParamsCount
        {
            get {
                // Params may be unset, in which case the count is zero rather than a null
                // dereference.
                return this.Params?.Count() ?? 0;
            }
        }

        /// <summary>
        /// Params of the extracted function
        /// </summary>
        public IEnumerable<ExtractMethodParameter> Params { get; set; }

        /// <summary>
        /// Number of variables assigned in the extracted block 
        /// </summary>
        public int VarsAssignedCount { get; set; }

        /// <summary>
        /// Number of variables read in the extracted block
        /// </summary>
        public int VarsReadCount { get; set; }

        /// <summary>
        /// Does this function need to be a function or a class method
        /// </summary>
        public ExtractMethodType ExtractMethodType { get; set; }
    }
}
