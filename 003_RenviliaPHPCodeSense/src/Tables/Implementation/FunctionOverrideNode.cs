/*
 * Wraps another function node and presents it as a method for completion. Every signature,
 * parameter and analysis query is forwarded unchanged to the wrapped node. Kind is fixed to
 * NodeKind.Method, and Replacement builds its own signature text from the forwarded data. The
 * CodeSenseContext is kept only to supply the naming scope used when type hints are written into
 * that text.
 */
using System;
using System.Linq;
using System.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    sealed class FunctionOverrideNode : IFunctionNode
    {
        /// <summary>
        /// The wrapped node; every member except Kind, Replacement and ReplacementSpan delegates to
        /// it.
        /// </summary>
        readonly IFunctionNode _override;
        readonly CodeSenseContext _ctx;

        public FunctionOverrideNode(IFunctionNode node, CodeSenseContext ctx)
        {
            _override = node;
            _ctx = ctx;
        }

        #region IFunctionNode

        public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Combined)
        {
            return _override.GetReturnType(kind);
        }

        public string ReturnSummary
        {
            get { return _override.ReturnSummary; }
        }

        public string GetParameterName(int index)
        {
            return _override.GetParameterName(index);
        }

        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Combined)
        {
            return _override.GetParameterType(index, kind);
        }

        public string GetParameterSummary(int index)
        {
            return _override.GetParameterSummary(index);
        }

        public string GetParameterInitValue(int index)
        {
            return _override.GetParameterInitValue(index);
        }

        #endregion

        #region ITableWithQualifiedName, ITable

        public string Name => _override.Name;

        public QualifiedName QualifiedName => _override.QualifiedName;

        #endregion

        #region INode: INodeWithCompletionText

        public string Summary => _override.Summary;

        /// <summary>
        /// Reported as a method whatever kind the wrapped node reports; this and the replacement
        /// text are the only things the wrapper changes.
        /// </summary>
        public NodeKind Kind => NodeKind.Method;
        
        /// <summary>
        /// Gets auto-complete replacement string for the node.
        /// </summary>
        public string Replacement
        {
            // Builds the signature on each read from the name, the parameter list and an optional
            // declared return type. For example, take a function foo with declared parameters int
            // $a and string $b, where GetParameterInitValue returns 'x' for $b, and a declared
            // return type bool. This yields foo(int $a, string $b = 'x'): bool, provided the type
            // context renders those masks as int, string and bool.
            get
            {
                var sb = new StringBuilder(64);
                // A fresh type context is created for each read; each mask is created by
                // GetTypeMask in this context and rendered by the same one, so both calls must
                // share it.
                var tctx = new TypeRefContext();

                sb.Append(Name);
                sb.Append('(');

                for (int i = 0, c = this.ParamsCount; i < c; i++)
                {
                    var paramName = GetParameterName(i);

                    // A parameter with a null or empty name is left out entirely, including its
                    // separator.
                    if (!string.IsNullOrEmpty(paramName))
                    {
                        if (i != 0) sb.Append(", ");

                        // Only the declared hint is used, not inferred types. It is written with
                        // short type names, the question-mark form for nullable types and the
                        // file's naming context.
                        var thint = this.GetParameterType(i, TypeHintKind.Declared);
                        if (thint.HasValue)
                        {
                            sb.Append(tctx.ToString(thint.GetTypeMask(tctx), preferShortTypeNames: true, nullTypeSyntax: TypeRefContext.NullTypeSyntax.PreferQuestionMark, naming: _ctx.Naming));
                            sb.Append(' ');
                        }

                        // The variadic and by-reference markers are written before the
                        // dollar-prefixed parameter name.
                        if (this.IsParamVariadic(i))
                            sb.Append(SyntaxFacts.GetTokenText(Tokens.T_ELLIPSIS));

                        // byref
                        if (this.IsParamByRef(i))
                            sb.Append('&');

                        // variable name:
                        sb.Append('$');
                        sb.Append(GetParameterName(i));

                        // init value:
                        var init = GetParameterInitValue(i);
                        // A null init value means there is no default. An empty string still
                        // produces a default, written as the text of QualifiedName.Null.
                        if (init != null)
                        {
                            sb.Append(" = ");
                            sb.Append(init.Length != 0 ? (object)init : QualifiedName.Null);
                        }
                    }
                }

                sb.Append(')');

                // The return type is appended after the closing parenthesis as ': type', and only
                // when a declared return hint exists.
                var rhint = this.GetReturnType(TypeHintKind.Declared);
                if (rhint.HasValue)
                {
                    sb.Append(':');
                    sb.Append(' ');
                    sb.Append(tctx.ToString(rhint.GetTypeMask(tctx), preferShortTypeNames: true, nullTypeSyntax: TypeRefContext.NullTypeSyntax.PreferQuestionMark, naming: _ctx.Naming));
                }

                return sb.ToString();
            }
        }

        public Span ReplacementSpan
        {
            // Returns Span.Invalid, so no replacement range is supplied with the text.
            get { return Span.Invalid; }
        }

        #endregion

        #region ITableFunction

        public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state)
        {
            return _override.GetReturnType(ctx, binding, ref state);
        }

        public TypeAliasRef[] TypeArguments => _override.TypeArguments;

        public bool ReturnsStatic => _override.ReturnsStatic;

        public bool ReturnsByRef => _override.ReturnsByRef;

        public bool? IsPure => _override.IsPure;

        public NoReturnFlags NoReturnFlags => _override.NoReturnFlags;

        public int ParamsCount => _override.ParamsCount;

        public int RequiredParamsCount => _override.RequiredParamsCount;

        public bool TryGetParamByName(string name, out int index)
        {
            return _override.TryGetParamByName(name, out index);
        }

        public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding)
        {
            return _override.GetExpectedParamType(ctx, index, binding);
        }

        public bool IsParamByRef(int index)
        {
            return _override.IsParamByRef(index);
        }

        public bool IsParamVariadic(int index)
        {
            return _override.IsParamVariadic(index);
        }
        

        #endregion
    }
}
