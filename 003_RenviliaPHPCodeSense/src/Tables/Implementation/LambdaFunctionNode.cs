/*
 * Presents an anonymous function as a function node, reading its signature, return type and
 * parameters from the lambda expression held by a type reference. Declared types are preferred
 * first and PHPDoc tags second. For the return type, the lambda return type inferred in the
 * type-reference context is the last resort. When the type reference carries no lambda expression,
 * the signature is default and most parameter queries give null, false or any type.
 */
using System;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    internal sealed class LambdaFunctionNode : IFunctionNode
    {
        /// <summary>
        /// Context in which _tref.LambdaReturnType is expressed; it formats that mask in ReturnType
        /// and translates it into a caller's context in GetReturnType.
        /// </summary>
        private readonly TypeRefContext _ctx;
        private readonly ITypeRef _tref;

        public LambdaFunctionNode(TypeRefContext ctx, ITypeRef tref)
        {
            _ctx = ctx;
            _tref = tref;
        }

        public PHPDocBlock PHPDocBlock => RoutineHelpers.GetPHPDoc(_tref.LambdaFunctionExpr);

        public Signature Signature => _tref.LambdaFunctionExpr != null ? _tref.LambdaFunctionExpr.Signature : default;

        public string ReturnType
        {
            get
            {
                // Lookup order is the declared return type, then a PHPDoc @return tag naming at
                // least one type, then the inferred mask. For example, a lambda declared with
                // return type int yields "int" without consulting PHPDoc.
                if (_tref.LambdaFunctionExpr != null)
                {
                    if (_tref.LambdaFunctionExpr.ReturnType != null)
                    {
                        return _tref.LambdaFunctionExpr.ReturnType.ToString();
                    }
                    else
                    {
                        var phpdoc = PHPDocBlock;
                        if (phpdoc != null)
                        {
                            var r_tag = phpdoc.Returns;
                            if (r_tag != null && r_tag.TypeNamesArray.Length > 0)
                            {
                                return r_tag.TypeNames;
                            }
                        }
                    }
                }

                // Reached when there is no lambda expression, or when neither a declared type nor
                // a usable @return tag exists.
                return _ctx.ToString(_tref.LambdaReturnType);
            }
        }

        public string ReturnSummary
        {
            get
            {
                // The pattern matches only when an @return tag exists and its description is
                // non-empty, so an empty description also yields null.
                if (PHPDocBlock?.Returns is { Description: { Length: > 0 } } r_tag)
                {
                    return r_tag.Description;
                }

                return null;
            }
        }

        public int ParametersCount => Signature.FormalParams.RealLength();
        public string GetParameterName(int index)
        {
            var formalparams = Signature.FormalParams;
            // Out-of-range indexes and null entries in the parameter array both produce null
            // instead of throwing.
            if (formalparams != null && index >= 0 && index < formalparams.Length)
            {
                var param = formalparams[index];
                if (param != null)
                {
                    return param.Name.Name.Value;
                }
            }

            return null;
        }
        public string GetParameterType(int index)
        {
            var formalparams = Signature.FormalParams;
            if (formalparams != null && index >= 0 && index < formalparams.Length)
            {
                var param = formalparams[index];
                if (param != null)
                {
                    if (param.TypeHint != null)
                    {
                        return param.TypeHint.ToString();
                    }
                    else
                    {
                        // The PHPDoc param tag is looked up by both position and parameter name,
                        // and it is consulted only when the parameter has no type hint.
                        var p_doc = PHPDoc.GetParamTag(PHPDocBlock, index, param.Name.Name);
                        if (p_doc != null && p_doc.TypeNamesArray.Length > 0)
                        {
                            return p_doc.TypeNames;
                        }
                    }
                }
            }

            return null;
        }
        public string GetParameterSummary(int index)
        {
            var formalparams = Signature.FormalParams;
            if (formalparams != null && index >= 0 && index < formalparams.Length)
            {
                var param = formalparams[index];
                if (param != null)
                {
                    var p_doc = PHPDoc.GetParamTag(PHPDocBlock, index, param.Name.Name);
                    // The description is returned only when the tag names at least one type, so a
                    // tag that has a description but no types gives null.
                    if (p_doc != null && p_doc.TypeNamesArray.Length > 0)
                    {
                        return p_doc.Description;
                    }
                }
            }

            return null;
        }
        public string GetParameterInitValue(int index)
        {
            // Default values are not exposed for lambda parameters.
            return null;
        }

        /// <summary>
        /// All lambda nodes share the same constant name, so this name cannot tell two lambdas
        /// apart.
        /// </summary>
        public string Name => QualifiedName.Lambda.ToString();
        public QualifiedName QualifiedName => QualifiedName.Lambda;

        public string Summary => PHPDocBlock?.Summary;

        public NodeKind Kind => NodeKind.Function;

        /// <summary>
        /// Follows the same precedence as ReturnType but builds a type mask in the caller's context
        /// ctx instead of a string.
        /// </summary>
        public TypeRefMask GetReturnType(ITypeRefContext ctx, ref AnalysisContext state)
        {
            if (_tref.LambdaFunctionExpr != null)
            {
                if (_tref.LambdaFunctionExpr.ReturnType != null)
                {
                    return ctx.GetTypeMask(_tref.LambdaFunctionExpr.ReturnType);
                }
                else
                {
                    var phpdoc = PHPDocBlock;
                    if (phpdoc != null)
                    {
                        var r_tag = phpdoc.Returns;
                        if (r_tag != null && r_tag.TypeNamesArray.Length > 0)
                        {
                            return PHPDoc.GetTypeMask(ctx, r_tag.TypeNamesArray);   // no resolving by core type checker needed
                        }
                    }
                }
            }

            // AddToContext translates the inferred mask from this node's own context _ctx into the
            // caller's ctx, so the mask's bits make sense there.
            return ctx.AddToContext(_ctx, _tref.LambdaReturnType);
        }

        public bool ReturnsStatic => false;

        public bool NeverReturns => false;

        /// <summary>
        /// Every parameter is counted as mandatory, so this equals ParametersCount.
        /// </summary>
        public int MandatoryParamsCount => ParametersCount;
        public bool TryGetParamByName(string name, out int index)
        {
            var formalparams = Signature.FormalParams;
            if (formalparams != null)
            {
                for (int i = 0; i < formalparams.Length; i++)
                {
                    if (formalparams[i] != null)
                    {
                        // The first matching parameter wins. On a miss, index is set to 0 and
                        // false is returned, so callers must check the result before using index.
                        if (formalparams[i].Name.Name.Equals(name))
                        {
                            index = i;
                            return true;
                        }
                    }
                }
            }

            index = 0;
            return false;
        }
        public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index)
        {
            var signature = Signature;
            if (signature.FormalParams != null && index >= 0 && index < signature.FormalParams.Length)
            {
                var param = signature.FormalParams[index];
                if (param.TypeHint != null)
                {
                    return ctx.GetTypeMask(param.TypeHint);
                }
                else
                {
                    // PHPDoc @var type
                    var var_tag = PHPDoc.GetVarTag(PHPDocBlock, param.Name.Name);
                    // Without a type hint, the fallback is the PHPDoc @var tag matched by
                    // parameter name, not the @param tag that GetParameterType uses.
                    if (var_tag != null && var_tag.TypeNamesArray.Length != 0)
                    {
                        return PHPDoc.GetTypeMask(ctx, var_tag.TypeNamesArray);   // no resolving by core type checker needed
                    }
                }
            }

            // Any type is returned when the index is out of range or when neither a hint nor a
            // usable tag exists.
            return TypeRefMask.AnyType;
        }
        public bool IsParamByRef(int index)
        {
            var signature = Signature;
            // An index out of range, or a missing signature, reports the parameter as not passed
            // by reference.
            return signature.FormalParams != null && index >= 0 && index < signature.FormalParams.Length && signature.FormalParams[index].PassedByRef;
        }
        public bool IsParamVariadic(int index)
        {
            var signature = Signature;
            return signature.FormalParams != null && index >= 0 && index < signature.FormalParams.Length && signature.FormalParams[index].IsVariadic;
        }
    }
}
