/*
 * Builds the error reported when a deprecated PHP construct is used, and keeps the element that
 * triggered it. Three constructors feed one message format: a raw kind and identifier, a function
 * turned into a short header, or a node kind named by its enum value. Each version supplies "PHP"
 * and the version text as the last message arguments.
 */
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class DeprecatedConstructError : CommonError
    {
        /// <summary>
        /// Element indicating the deprecated construct.
        /// </summary>
        public ILangElement Element { get; }

        #region Factory

        /// <summary>
        /// Renders a function as its name plus a parameter list when the function is an
        /// IFunctionNode, so parameter names can be read. For example, parameters by-ref variadic
        /// $args then $b give "foo(&amp;...$args,$b)". Any other function yields only its bare
        /// name.
        /// </summary>
        static string FunctionShortHeader(ITableFunction fn)
        {
            if (fn is IFunctionNode fnode)
            {
                var sb = StringBuilderPool.Allocate();
                sb.Append(fn.QualifiedName.Name.Value);

                sb.Append('(');
                for (int i = 0, c = fn.ParamsCount; i < c; i++)
                {
                    // Commas separate parameters with no space after them.
                    if (i != 0) sb.Append(',');
                    
                    // The reference marker precedes the variadic marker, matching PHP syntax
                    // "&...$x".
                    if (fn.IsParamByRef(i)) sb.Append('&');
                    if (fn.IsParamVariadic(i)) sb.Append("...");
                    sb.Append('$');
                    sb.Append(fnode.GetParameterName(i));
                }
                sb.Append(')');

                // Takes the text and frees the pooled builder, so sb must not be used after this.
                return sb.GetStringAndFree();
            }

            return fn.QualifiedName.Name.Value;
        }

        internal DeprecatedConstructError(Span span, ILangElement element, string kind, string identifier, string version)
            : base(span, Err.DeprecatedConstruct, kind, identifier, "PHP", version)
        {
            Element = element;
        }

        /// <summary>
        /// The function is reduced to its short header before it reaches the message.
        /// </summary>
        internal DeprecatedConstructError(Span span, ILangElement element, string kind, ITableFunction fn, string version)
            : this(span, element, kind, FunctionShortHeader(fn), version)
        {
        }

        internal DeprecatedConstructError(Span span, ILangElement element, NodeKind kind, string name, string version)
            : this(span, element, kind.ToString(), name, version)
        {
        }

        #endregion
    }
}
