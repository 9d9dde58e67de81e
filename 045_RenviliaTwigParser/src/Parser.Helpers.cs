/*
 * Builds PHP syntax trees for the Twig parser: Twig filters, functions, block calls and block
 * methods become calls to PHP runtime functions such as twig_escape_filter. A filter's arguments
 * go through FormatParameters, which can prepend the environment and context variables and place
 * keyword arguments by the filter's signature, before Filter or StandaloneFilter picks the runtime
 * function and its argument layout. Unknown names are reported through _errors but still emitted
 * as calls, so parsing continues. Blocks are recorded in the shared _template, both as
 * block_<name> methods and as name-to-callable entries in BlockMatches.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.FilterInterface;
using System.Diagnostics.CodeAnalysis;

namespace Renvilia.Twig.Parser
{
    /// <summary>
    /// Implementation of Twig syntax parser.
    /// </summary>
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        #region Helpers

        /// <summary>
        /// Builds the PHP test is_string($a = left) &amp;&amp; (is_string($b = right) &amp;&amp;
        /// ('' === $b || check)), where check comes from CreateCheck and ends selects "ends with"
        /// over "starts with". Assigning each operand inside is_string means left and right are
        /// evaluated once and reused through the temporaries.
        /// </summary>
        private Expression EndsStartsWith(
            Span position,
            Expression left,
            Expression right,
            bool ends)
        {
            // Each temporary gets its own GenerateHash suffix after "__internal_", so the helper
            // variables are kept apart from template variables.
            var varA = Variable(position, "__internal_" + GenerateHash());
            var varB = Variable(position, "__internal_" + GenerateHash());
            // The '' === $b branch makes an empty needle match at once. Without it, the "ends"
            // check would compute substr($a, -0), which is the whole of $a, and would be false for
            // any non-empty $a.
            return BinaryOperation(position, Operations.And,
                Call(position, "is_string", null, Param(position, BinaryOperation(position, Operations.AssignValue, varA, left).Expression)),
                BinaryOperation(position, Operations.And,
                    Call(position, "is_string", null, Param(position, BinaryOperation(position, Operations.AssignValue, varB, right).Expression)),
                    BinaryOperation(position, Operations.Or,
                        BinaryOperation(position, Operations.Identical,
                            Literal(position, string.Empty, "''"),
                            varB).Expression,
                        CreateCheck(position, varA, varB, ends))).Expression);
        }

        /// <summary>
        /// Returns the PHP comparison for a non-empty needle $b. Example for ends: $a = "hello", $b
        /// = "lo" gives substr("hello", -2) = "lo", which is identical to $b, so the result is
        /// true.
        /// </summary>
        private Expression CreateCheck(Span position, Expression varA, Expression varB, bool ends)
        {
            if (ends)
            {
                var lenVarB = UnaryOperation(position, Operations.Minus,
                    Call(position, "strlen", null, Param(position, varB)));

                var substr = Call(position, "substr", null,
                        Param(position, varA),
                        Param(position, lenVarB));

                return BinaryOperation(position, Operations.Identical, varB, substr).Expression;
            }
            else
            {
                // strpos returns false when there is no match. The identical comparison with 0
                // keeps false from counting as position 0.
                var strpos = Call(position, "strpos", null,
                        Param(position, varA),
                        Param(position, varB));

                return BinaryOperation(position, Operations.Identical,
                            Literal(position, 0, "0"),
                            strpos).Expression;
            }
        }

        /// <summary>
        /// Builds left === constant(name). With no parent, name is right itself; with a parent
        /// object it is get_class(parent) . "::" . right, so the constant is looked up on that
        /// object's class.
        /// </summary>
        private Expression Constant(Span position, Expression left, Expression right, Expression parent)
        {
            return BinaryOperation(position, Operations.Identical, left, Call(position, "constant", null,
                Param(position, (parent == null)
                    ? right
                    : BinaryOperation(position, Operations.Concat,
                        BinaryOperation(position, Operations.Concat, Call(position, "get_class", null,
                            Param(position, parent)), Literal(position, "::", "\"::\"")).Expression,
                        right).Expression))).Expression;
        }

        /// <summary>
        /// A null list yields the shared empty array. Otherwise each argument has its outer
        /// parentheses removed and is wrapped as an actual parameter, in the same order.
        /// </summary>
        private ActualParam[] CopyParams(Span position, List<Expression> parameters)
        {
            if (parameters == null)
            {
                return EmptyArray<ActualParam>.Instance;
            }

            var newParams = new ActualParam[parameters.Count];
            for (int i = 0; i < parameters.Count; i++)
            {
                newParams[i] = Param(position, RemoveParentheses(parameters[i]));
            }

            return newParams;
        }

        /// <summary>
        /// The prefix expressions come first, followed by the parameters, and both get the same
        /// parentheses removal. Unlike CopyParams, parameters must not be null here, because its
        /// Count is read.
        /// </summary>
        private ActualParam[] CopyParamsWithPrefix(Span position, List<Expression> parameters, params Expression[] prefix)
        {
            var newParams = new ActualParam[prefix.Length + parameters.Count];
            var i = 0;
            foreach (Expression prefixItem in prefix.Concat(parameters))
            {
                newParams[i++] = Param(position, RemoveParentheses(prefixItem));
            }

            return newParams;
        }

        /// <summary>
        /// Puts the environment variable in front as the first runtime argument, as the twig_*
        /// functions that take the environment expect.
        /// </summary>
        private ActualParam[] CopyParamsWithEnv(Span position, List<Expression> parameters)
        {
            return CopyParamsWithPrefix(position, parameters, EnvVariable(position));
        }

        /// <summary>
        /// A null signature makes the length test null != 0, which is true, but the type check then
        /// receives null and returns false. An empty parameter list stops at the length test, so
        /// index 0 is never read.
        /// </summary>
        private bool NeedEnv(Signature? signature)
        {
            return signature?.FormalParams.Length != 0 && IsTwigEnvironmentTypeRef(signature?.FormalParams[0].TypeHint);
        }

        /// <summary>
        /// Determines whether the given type reference represents reference to Twig Enviroment class.
        /// </summary>
        public static bool IsTwigEnvironmentTypeRef(TypeRef tref)
        {
            var qname = tref?.QualifiedName;
            if (!qname.HasValue)
            {
                return false;
            }

            return qname.Value == Twig_Environment || qname.Value == Twig_Environment_2;
        }

        /// <summary>
        /// True only when the second formal parameter is named "context", ignoring case. A null
        /// signature compares null &gt; 1, which is false.
        /// </summary>
        private bool NeedContext(Signature? signature)
        {
            return signature?.FormalParams.Length > 1 && StringUtils.EqualsOrdinalIgnoreCase(signature?.FormalParams[1].Name.Name.Value, "context");
        }

        /// <summary>
        /// Changes the given list in place. Context is inserted first and the environment after it,
        /// also at index 0, so the final order is env, context, then the user's arguments. That
        /// matches the signature order that NeedEnv and NeedContext test.
        /// </summary>
        private List<Expression> AddSpecialParams(Signature? signature, List<Expression> parameters)
        {
            if (NeedContext(signature))
            {
                parameters.Insert(0, ContextVariable(Span.Invalid));
            }

            if (NeedEnv(signature))
            {
                parameters.Insert(0, EnvVariable(Span.Invalid));
            }

            return parameters;
        }

        /// <summary>
        /// Keyword names are dropped here, and values keep their written order.
        /// </summary>
        private List<Expression> ExtractParams(Signature? signature, List<Tuple<string, Expression>> parameters)
        {
            return AddSpecialParams(signature, parameters.Select(p => p.Item2).ToList());
        }

        /// <summary>
        /// Puts an underscore before every capital letter and lowercases the result: "maxLength"
        /// becomes "max_length", and "MaxLength" becomes "_max_length".
        /// </summary>
        private string ToLowerUnderscore(string text) => Regex.Replace(text, "([A-Z])", "_$1").ToLower();

        // Keyword arguments
        private List<Expression> FormatParameters(string name,
            List<Tuple<string, Expression>> parameters)
        {
            var signature = _filters.GetFilterSignature(name);

            // With no named arguments, or no known signature, names cannot be mapped, so the
            // values are only taken in order.
            if (parameters.All(p => string.IsNullOrEmpty(p.Item1)) ||
                !signature.HasValue)
            {
                return ExtractParams(signature, parameters);
            }

            // The special env and context values are added to the positional list, so its indexes
            // line up with the formal parameters, which include those leading parameters.
            var positional = AddSpecialParams(signature,
                parameters.Where(p => string.IsNullOrEmpty(p.Item1)).Select(p => p.Item2).ToList());

            // ToDictionary throws if the same keyword is given twice.
            var keyword = parameters.Where(p => !string.IsNullOrEmpty(p.Item1)).ToDictionary(p => p.Item1, p => p.Item2);

            // lastChangedIndex ends at the highest formal index matched by any keyword. Parameters
            // after it are left to their PHP defaults.
            var lastChangedIndex = -1;
            for (var i = 0; i < signature.Value.FormalParams.Length; i++)
            {
                if (keyword.ContainsKey(signature.Value.FormalParams[i].Name.Name.Value) ||
                    keyword.ContainsKey(ToLowerUnderscore(signature.Value.FormalParams[i].Name.Name.Value)))
                {
                    lastChangedIndex = i;
                }
            }

            // None of the keywords match a formal parameter, so the call falls back to plain
            // ordering.
            if (lastChangedIndex < 0)
            {
                return ExtractParams(signature, parameters);
            }

            var newParameters = new List<Expression>();

            // Positional values fill the first slots. Each later slot takes the matching keyword
            // value, then the signature's default value, then a null literal, so no gap comes
            // before a supplied keyword.
            for (var i = 0; i <= lastChangedIndex; i++)
            {
                if (i < positional.Count)
                {
                    newParameters.Add(positional[i]);
                }
                else if (keyword.ContainsKey(signature.Value.FormalParams[i].Name.Name.Value))
                {
                    newParameters.Add(keyword[signature.Value.FormalParams[i].Name.Name.Value]);
                }
                else
                {
                    if (keyword.ContainsKey(ToLowerUnderscore(signature.Value.FormalParams[i].Name.Name.Value)))
                    {
                        newParameters.Add(keyword[ToLowerUnderscore(signature.Value.FormalParams[i].Name.Name.Value)]);
                    }
                    else
                    {
                        newParameters.Add(signature.Value.FormalParams[i].InitValue ?? Literal(Span.Invalid, null, "null"));
                    }
                }
            }

            return newParameters;
        }

        /// <summary>
        /// Maps a Twig filter name to its full runtime name. A name with no mapping is reported as
        /// an error unless it was registered in _filters, and it is still returned unchanged.
        /// </summary>
        private string ConvertFilterName(Span position, string name)
        {
            var fullName = TwigAstUtils.FullFilterName(name);

            if (fullName == null)
            {
                if (!_filters.IsAddedFilter(name))
                {
                    _errors.Error(position, Errors.Errors.UnknownFunctionName, name);
                }

                return name;
            }

            return fullName;
        }

        /// <summary>
        /// Same as ConvertFilterName, except that macro aliases are also accepted as known names.
        /// </summary>
        private string ConvertFunctionName(Span position, string name)
        {
            var fullName = TwigAstUtils.FullFunctionName(name);

            if (fullName == null)
            {
                if (!_aliases.ContainsKey(name) && !_filters.IsAddedFilter(name))
                {
                    _errors.Error(position, Errors.Errors.UnknownFunctionName, name);
                }

                return name;
            }

            return fullName;
        }

        /// <summary>
        /// Chooses the PHP runtime function for each filter, and whether the environment is passed
        /// as its first argument. For example, "title" becomes twig_title_string_filter($env, ...)
        /// and "format" becomes sprintf(...). Names not listed are called under their own name.
        /// </summary>
        private Expression Filter(Span position, string name, List<Expression> parameters)
        {
            switch (name)
            {
                case "url_encode":
                    return Call(position, ConvertFilterName(position, name), null, CopyParams(position, parameters));
                case "first":
                case "last":
                case "slice":
                    return Call(position, "twig_" + name, null, CopyParamsWithEnv(position, parameters));
                case "title":
                    return Call(position, "twig_" + name + "_string_filter", null, CopyParamsWithEnv(position, parameters));
                case "batch":
                case "merge":
                    return Call(position, "twig_array_" + name, null, CopyParams(position, parameters));
                case "date":
                    return Call(position, "twig_" + name + "_format_filter", null, CopyParams(position, parameters));
                case "date_modify":
                case "lower":
                case "upper":
                case "number_format":
                case "length":
                case "reverse":
                case "split":
                    return Call(position, "twig_" + name + "_filter", null, CopyParamsWithEnv(position, parameters));
                case "replace":
                case "trim":
                case "sort":
                case "join":
                    return Call(position, "twig_" + name + "_filter", null, CopyParams(position, parameters));
                case "format":
                    return Call(position, "sprintf", null, CopyParams(position, parameters));
                case "keys":
                    return Call(position, "twig_get_array_" + name + "_filter", null, CopyParams(position, parameters));
                case "escape":
                case "e":
                    return Call(position, "twig_escape_filter", null, CopyParamsWithEnv(position, parameters));
                // raw emits no call: the first argument is marked as not to be escaped and
                // returned as it is, so at least one argument is needed.
                case "raw":
                    NotEscape(parameters[0]);
                    return parameters[0];
                case "round":
                case "convert_encoding":
                {
                    return Call(position, "twig_" + name, null, CopyParams(position, parameters));
                }
                // The first argument is escaped before nl2br and the call result is marked as not
                // escaped, so the inserted markup is not escaped a second time. At least one
                // argument is needed, because index 0 is written.
                case "nl2br":
                {
                    var newParameters = new ActualParam[parameters.Count];
                    newParameters[0] = Param(position, EscapeExpression(position, parameters[0]));
                    for (var i = 1; i < parameters.Count; i++)
                    {
                        newParameters[i] = Param(position, parameters[i]);
                    }

                    var call = Call(position, name, null, newParameters);
                    NotEscape(call);
                    return call;
                }
                // Builds the test for the default filter. A missing default value becomes a null
                // literal, and the test depends on the shape of the filtered expression.
                case "default":
                    if (parameters.Count < 1)
                    {
                        throw new ArgumentException();
                    }

                    var expr = parameters[0];

                    var def = parameters.Count > 1 ? parameters[1] : null;
                    if (def == null)
                    {
                        def = Literal(Span.Invalid, null, null);
                    }

                    var defExpr = def;

                    // An attribute access is rebuilt as a twig_get_attribute call with the same
                    // arguments, then extended by ExtendAttribute. The result becomes the
                    // condition of the final ternary.
                    if (TwigAstUtils.IsMember(parameters[0], out var memberName))
                    {
                        expr = Call(position, "twig_get_attribute", null,
                            ((DirectFcnCall)parameters[0]).CallSignature.Parameters.ToArray());
                        foreach (var parameter in ((DirectFcnCall)expr).CallSignature.Parameters)
                        {
                            AddParameters(position, parameter);
                        }

                        ExtendAttribute(position, (DirectFcnCall)expr, true, true);
                    }
                    else if (TwigAstUtils.IsSubscript(parameters[0], out var referenceElement, out var key))
                    {
                        expr = Subscript(
                            position, referenceElement, (Expression)_factory.Literal(position, key, default), null,
                                TwigParser.AttributeType.array, true, true);
                    }

                    // Simple defaults skip the condition and call _twig_default_filter(value,
                    // default) directly.
                    if (TwigAstUtils.IsSimpleDefault(parameters[0]))
                    {
                        return Call(position, "_twig_default_filter", null, Param(position, parameters[0]),
                            Param(position, defExpr));
                    }

                    // A bare name is tested as array_key_exists("name", $context) ?
                    // _twig_default_filter(value, default) : default. Debug info is attached to
                    // the array_key_exists call.
                    if (TwigAstUtils.IsName(parameters[0], out var nameStr))
                    {
                        var defaultOperation = TernaryOpertions(
                            position,
                            expr = Call(parameters[0].Span, "array_key_exists", null,
                                Param(parameters[0].Span,
                                    Literal(parameters[0].Span, nameStr, $"\"{nameStr}\"")),
                                Param(parameters[0].Span, ContextVariable(parameters[0].Span))),
                            Call(position, "_twig_default_filter", null, Param(position, parameters[0]),
                                Param(position, defExpr)),
                            defExpr);
                        AddDebugInfo(expr);
                        return defaultOperation;
                    }

                    // For any other expression, the condition is expr, which is the rewritten
                    // attribute or subscript, or else the value itself.
                    return TernaryOpertions(
                        position, expr,
                        Call(position, "_twig_default_filter", null, Param(position, parameters[0]),
                            Param(position, defExpr)),
                        defExpr);
                default:
                    return Call(position, name, null, CopyParams(position, parameters));
            }
        }

        /// <summary>
        /// Handles Twig functions called without a piped value; parametersOpt may be null for the
        /// date, cycle and source calls and the macro fallback. include and parent are marked as
        /// not to be escaped, so their rendered output is not escaped again.
        /// </summary>
        private Expression StandaloneFilter(Span position, string name, List<Expression> parametersOpt)
        {
            switch (name)
            {
                case "include":
                    var include = Include(position, parametersOpt);
                    NotEscape(include);
                    return include;
                case "parent":
                    var parent = Parent(position);
                    NotEscape(parent);
                    return parent;
                case "block":
                    return DisplayBlock(position, parametersOpt.ToArray());
                case "constant":
                    return Constant(position, parametersOpt);
                case "attribute":
                    return Attribute(position, parametersOpt);
                case "max":
                case "min":
                case "range":
                    return Filter(position, name, parametersOpt);
                // With no arguments, date receives only the environment. source always gets the
                // environment first.
                case "date":
                    return Call(position, "twig_" + name + "_converter", null,
                        parametersOpt != null ? CopyParams(position, parametersOpt) : new[] { Param(position, EnvVariable(position)) });
                case "cycle":
                    return Call(position, "twig_" + name, null,
                        parametersOpt != null ? CopyParams(position, parametersOpt) : EmptyArray<ActualParam>.Instance);
                case "source":
                    return Call(position, "twig_" + name, null,
                        parametersOpt != null ? CopyParamsWithEnv(position, parametersOpt) : new[] { Param(position, EnvVariable(position)) });
                // Any other name is resolved through _aliases and called as a macro. The call
                // target is an element of the context array under a generated "__internal_" key.
                default:
                    if (_aliases.ContainsKey(name))
                    {
                        name = _aliases[name];
                    }

                    return Call(position, TwigAstUtils.FullMacroName(name), ArrayItem(position, ContextVariable(position), Literal(position, "__internal_" + GenerateHash(), "\"__internal_" + GenerateHash() + "\"")),
                        parametersOpt != null ? CopyParams(position, parametersOpt) : EmptyArray<ActualParam>.Instance);
            }
        }

        /// <summary>
        /// Applies a filter to a single piped value with no arguments. The value still goes through
        /// FormatParameters, so env or context is added when the filter's signature asks for it,
        /// while the switch in Filter uses the unconverted name.
        /// </summary>
        private Expression Filter(Span position, string name, Expression first)
        {
            return Filter(position, name, FormatParameters(ConvertFilterName(position, name), new List<Tuple<string, Expression>>()
            {
                new Tuple<string, Expression>(string.Empty, first),
            }));
        }

        /// <summary>
        /// Marks the innermost entry of _blockReferences as true, so that list must not be empty.
        /// With no arguments, an error is reported and a displayBlock call with a null name is
        /// still returned, so parsing goes on.
        /// </summary>
        private Expression DisplayBlock(Span position, params Expression[] parameters)
        {
            _blockReferences[_blockReferences.Count - 1] = true;

            if (parameters == null || parameters.Length == 0)
            {
                _errors.Error(position, Errors.Errors.DisplayBlockParameters);
                return Call(position, "displayBlock", ThisVariable(position),
                    Param(position, Literal(Span.Invalid, null, "null")), Param(position, ContextVariable(position)),
                    Param(position, Variable(position, "blocks")));
            }

            // A single argument renders a block of the current template, passing $context and
            // $blocks.
            if (parameters.Length == 1)
            {
                return Call(position, "displayBlock", ThisVariable(position), Param(position, parameters[0]),
                    Param(position, ContextVariable(position)), Param(position, Variable(position, "blocks")));
            }

            // With two arguments, the second names a template that is loaded at the next line
            // number, and its displayBlock is called without $blocks.
            return Call(position, "displayBlock", LoadTemplate(position, parameters[1], GetLine(position) + 1), Param(position, parameters[0]), Param(position, ContextVariable(position)));
        }

        /// <summary>
        /// Like single-argument DisplayBlock, but it calls renderBlock on $this.
        /// </summary>
        private Expression RenderBlock(Span position, Expression parameter)
        {
            return Call(position, "renderBlock", ThisVariable(position), Param(position, parameter), Param(position, ContextVariable(position)),
                Param(position, Variable(position, "blocks")));
        }

        private Expression Include(Span position, List<Expression> parameters)
        {
            return Call(position, "twig_include", null, CopyParams(position, parameters));
        }

        private Statement Echo(Span position, Expression expr)
        {
            return (Statement)_factory.Echo(position, new List<LangElement>() { expr });
        }

        private Statement ExprStatement(Span position, Expression expr)
        {
            return (Statement)_factory.ExpressionStmt(position, expr);
        }

        private Expression Assign(Span position, Expression left, Expression right)
        {
            return (Expression)_factory.Assignment(position, left, right, Operations.AssignValue);
        }

        private Expression ArrayItem(Span position, Expression array, Expression index)
        {
            return (Expression)_factory.ArrayItem(position, false, array, index);
        }

        /// <summary>
        /// A single expression block has its content wrapped as an escaped expression before the
        /// method is built.
        /// </summary>
        private void AddBlock(Span position, string name, Expression content, int blockPosition = -1)
        {
            AddBlock(position, name, new List<LangElement>() { EscapedExpression(position, content) }, blockPosition);
        }

        /// <summary>
        /// Declares method block_&lt;name&gt;($context, array $blocks = []) with content as its
        /// body. A negative blockPosition appends it to _template.Blocks; any other value inserts
        /// it at that index, which must be a valid insert position.
        /// </summary>
        private void AddBlock(Span position, string name, List<LangElement> content, int blockPosition = -1)
        {
            var method = (MethodDecl)_factory.Method(position, false, default, null, InvalidPosition, "block_" + name, position,
                null,
                new[] { FormalParam(position, "context"), FormalParam(position, "blocks", _factory.PrimitiveTypeReference(position, PrimitiveTypeRef.PrimitiveType.@array), Array(position, EmptyArray<ArrayItem>.Instance)) }, position, null,
                _factory.Block(position, content));
            AddDebugInfo(method);
            if (blockPosition < 0 && _template.Blocks.Count >= blockPosition)
            {
                _template.Blocks.Add(method);
            }
            else
            {
                _template.Blocks.Insert(blockPosition, method);
            }

            // Registers 'name' => [$this, 'block_name'] in BlockMatches, so the block can be
            // looked up by its Twig name.
            var blockMatch = _factory.ArrayItemValue(Span.Invalid,
                Literal(Span.Invalid, name, $"'{name}'"),
                Array(Span.Invalid, Item(Span.Invalid, keyOpt: null, ThisVariable(Span.Invalid)),
                    Item(Span.Invalid, keyOpt: null, Literal(Span.Invalid, "block_" + name, $"'block_{name}'"))));
            TwigAstUtils.AddPositionInfo(blockMatch, position);
            _template.BlockMatches.Add(blockMatch);
        }

        /// <summary>
        /// Emits throw new Twig_Error_Runtime(text) as a statement.
        /// </summary>
        private Statement Throw(Span position, Expression text)
        {
            return (Statement)_factory.ExpressionStmt(position, (Expression) _factory.Throw(position, New(position, "Twig_Error_Runtime", Param(position, text))));
        }
        #endregion
    }
}
