/*
 * Builds PHP syntax-tree fragments for a compiled Twig template: statements that load and check
 * traits, and expressions for attribute and array access. AddTrait appends a fixed sequence of
 * statements to _template.Traits and then records the trait's blocks variable in
 * _template.TraitMatches, whose count numbers the next trait. Subscript turns an attribute access
 * into either a direct macro call, when the object names an imported entry, or a
 * twig_get_attribute call. As a side effect it updates _parentStack and per-scope loop counters in
 * _variables. ArraySubscript builds a guarded array lookup, and CopySubscript rebuilds an existing
 * twig_get_attribute call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser
{
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        void AddTrait(Span position, string file, string target, string alias, int line)
        {
            // The index is TraitMatches.Count before this call adds to it, so the first trait uses
            // _trait_0 and _trait_0_blocks, and the second uses _trait_1 and _trait_1_blocks.
            int count = _template.TraitMatches.Count;

            string match = string.Format("_trait_{0}", count);
            var matchVar = Variable(position, match);

            string blocks = string.Format("_trait_{0}_blocks", count);
            var blocksVar = Variable(position, blocks);

            // blocks[target] is built once and reused by the isset check, the alias copy and the
            // unset, so all three refer to the same key.
            var blocksItem = ArrayItem(position, blocksVar, Literal(position, target, $"\"{target}\""));

            #region create match

            // Statements are appended in the order they run at PHP runtime: load the template,
            // check that it is traitable, fetch its blocks, check the target block, then rename
            // it.
            _template.Traits.Add(
                ExprStatement(Span.Invalid,
                    Assign(Span.Invalid, Variable(Span.Invalid, match), LoadTemplate(Span.Invalid, Literal(Span.Invalid, file, $"\"{file}\""), line))));

            #endregion create match

            #region if (!match.isTraitable() throw ...

            // The error message is built at PHP runtime by concatenating three literals around the
            // file name.
            Statement throwStatement = (Statement)_factory.If(position,
                    UnaryOperation(position, Operations.LogicNegation, Call(position, "isTraitable", matchVar)),
                    Span.Invalid,
                    _factory.Block(position, new Statement[]
                    {
                        Throw(position, BinaryOperation(position, Operations.Concat,
                            BinaryOperation(position, Operations.Concat,
                                Literal(position, "Template \"", "'Template \"'"),
                                Literal(position, file, $"\"{file}\"")).Expression,
                            Literal(position, "\" cannot be used as a trait.", "'\" cannot be used as a trait.'")).Expression)
                    }),
                    null);
            AddDebugInfo(throwStatement);

            _template.Traits.Add(throwStatement);

            #endregion if (!match.isTraitable() throw ...

            #region match.getBlocks

            // Placed after the traitable check, so getBlocks is reached only when that check has
            // not thrown.
            _template.Traits.Add(
                ExprStatement(position,
                    Assign(position, blocksVar, Call(position, "getBlocks", matchVar))));

            #endregion match.getBlocks

            #region if (!__internal_111['target']) throw ...

            // A null or empty target skips this existence check and the rename below, so all of
            // the trait's blocks keep their own names.
            if (!string.IsNullOrEmpty(target))
            {
                // The message is fully formatted in C# and contains no placeholders, so sprintf
                // receives only this one literal.
                _template.Traits.Add(
                    (Statement)_factory.If(position,
                        UnaryOperation(position, Operations.LogicNegation, (Expression)_factory.Isset(position, new LangElement[] { blocksItem })),
                        Span.Invalid,
                        _factory.Block(position, new Statement[]
                        {
                            Throw(position, Call(position, "sprintf", null,
                                Param(position, Literal(position, $"Block \"{target}\" is not defined in trait \"{file}\".",
                                    $"'Block \"{target}\" is not defined in trait \"{file}\".'"))))
                        }),
                        null));
            }

            #endregion if (!__internal_111['target']) throw ...

            #region blocks['target ALIAS'] = blocks['target'], unset(blocks['target'])

            // Renaming needs both names. For example, target "content" and alias "main" emit
            // blocks["main"] = blocks["content"] and then unset(blocks["content"]), so the block
            // stays reachable only under the alias.
            if (!string.IsNullOrEmpty(target) && !string.IsNullOrEmpty(alias))
            {
                _template.Traits.Add(
                    ExprStatement(position,
                        Assign(position,  ArrayItem(position, blocksVar, Literal(position, alias, $"\"{alias}\"")), blocksItem)));
                _template.Traits.Add((Statement)_factory.Unset(position, new LangElement[] { blocksItem }));
            }

            #endregion blocks['target ALIAS'] = blocks['target'], unset(blocks['target'])

            // Adding here raises TraitMatches.Count, which gives the next AddTrait call a new
            // index.
            _template.TraitMatches.Add(Variable(Span.Invalid, blocks));
        }

        /// <summary>
        /// A null list yields an empty PHP array. Otherwise each parameter is keyed by its
        /// position, so [a, b] becomes [0 =&gt; a, 1 =&gt; b].
        /// </summary>
        Expression ParametersToArray(Span position, List<Expression> parametersOpt)
        {
            if (parametersOpt == null)
            {
                return Array(position);
            }

            ArrayItem[] items = new ArrayItem[parametersOpt.Count];

            for (int i = 0; i < parametersOpt.Count; i++)
            {
                items[i] = _factory.ArrayItemValue(Span.Invalid, Literal(Span.Invalid, i, i.ToString()), parametersOpt[i]);
            }

            return Array(position, items);
        }

        /// <summary>
        /// Wraps the key as a double-quoted string literal and delegates to the expression
        /// overload.
        /// </summary>
        Expression Subscript(Span position, Expression obj, string subscript,
                List<Expression> parametersOpt, AttributeType type, bool isDefined, bool ignoreCheck)
        {
            return Subscript(position, obj, Literal(position, subscript, $"\"{subscript}\""), parametersOpt, type, isDefined, ignoreCheck);
        }

        /// <summary>
        /// Wraps the key as an integer literal and delegates to the expression overload.
        /// </summary>
        Expression Subscript(Span position, Expression obj, int subscript,
            List<Expression> parametersOpt, AttributeType type, bool isDefined, bool ignoreCheck)
        {
            return Subscript(position, obj, Literal(position, subscript, subscript.ToString()), parametersOpt, type, isDefined, ignoreCheck);
        }

        /// <summary>
        /// Emits $this-&gt;getSourceContext(), which Subscript passes as the second argument of
        /// twig_get_attribute.
        /// </summary>
        Expression GetSource(Span position)
        {
            return Call(position, "getSourceContext", ThisVariable(position));
        }

        Expression Subscript(Span position, Expression obj, Expression subscript,
                List<Expression> parametersOpt, AttributeType type, bool isDefined, bool ignoreCheck)
        {
            obj = RemoveParentheses(obj);

            string name;

            // When the object is a name and LocalVariable is true for it, the object becomes the
            // left operand of the binary expression inside its parenthesised wrapper.
            if (TwigAstUtils.IsName(obj, out name) && LocalVariable(name))
            {
                obj = ((BinaryEx)((EncapsedExpression)obj).Expression).LeftExpr;
            }

            // name comes from the IsName check above. An imported name with a string-literal key
            // becomes a call to the macro derived from that key, with context[name] first and
            // copies of the arguments after it.
            if (_template.Imported.ContainsKey(name) && subscript is StringLiteral)
            {
                var macro = Call(position, TwigAstUtils.FullMacroName(((StringLiteral)subscript).Value), ArrayItem(position, ContextVariable(position), Literal(position, name, $"\"{name}\"")), parametersOpt == null ? new ActualParam[0] : CopyParams(position, parametersOpt));

                NotEscape(macro);

                return macro;
            }

            // The fixed leading arguments of twig_get_attribute are the environment, the source
            // context, the object, the key, and the positional argument array.
            List<ActualParam> parameters = new List<ActualParam>
            {
                Param(position, EnvVariable(position)),
                Param(position, GetSource(position)),
                Param(position, obj),
                Param(position, subscript),
                Param(position, ParametersToArray(position, parametersOpt))
            };

            // Optional arguments are appended in positional order: the type text, then isDefined,
            // then a true for ignoreCheck; earlier slots are filled when a later one is needed.
            if (type != AttributeType.none)
            {
                parameters.Add(Param(position, Literal(position, AttributeText[type], $"\"{AttributeText[type]}\"")));
            }
            else if (isDefined || ignoreCheck)
            {
                // For example, type none, isDefined false and ignoreCheck true append "any", false
                // and true, in that order.
                parameters.Add(Param(position, Literal(position, "any", "\"any\"")));
            }

            if (isDefined)
            {
                parameters.Add(Param(position, Literal(position, true, "true")));
            }
            else if (ignoreCheck)
            {
                parameters.Add(Param(position, Literal(position, false, "false")));
            }

            // The isDefined slot is always filled before this true is added.
            if (ignoreCheck)
            {
                parameters.Add(Param(position, Literal(position, true, "true")));
            }

            // Key-name tracking runs only for non-macro accesses whose key is a string literal,
            // after the call arguments are built.
            if (subscript is StringLiteral sub)
            {
                var name2 = sub.Value;

                // A key of "parent" in any letter case raises _parentStack, which moves the loop
                // lookup below one scope further out.
                if (StringUtils.EqualsOrdinalIgnoreCase(name2, "parent"))
                {
                    _parentStack++;
                }
                else if (StringUtils.EqualsOrdinalIgnoreCase(name2, LoopVariable))
                {
                    //sometimes 'loop' are used inside 'for' tag without parameters, eg. loop.first
                    //we must check scopes in reverse, e.g.
                    //<option .. {{ loop.first ? ' selected' }}>{{ loop.name }}</option>

                    int index = _variables.Count - 1 - _parentStack;

                    // The index counts back from the innermost scope, one step per recorded parent
                    // access. For example, 3 scopes and a _parentStack of 1 give index 1.
                    // Out-of-range indices are ignored.
                    if (index >= 0 && index < _variables.Count)
                    {
                        // Increments the counter stored under LoopVariable in the chosen scope.
                        _variables[index][LoopVariable]++;
                    }
                }
            }

            return Call(position, "twig_get_attribute", null, parameters.ToArray());
        }

        Expression ArraySubscript(Span position, Expression obj, Expression subscript)
        {
            //((__internal_111 = $obj) && is_array(__internal_111) || __internal_111 instanceof ArrayAccess ? (__internal_111["string"] ?? null) : null)

            var variable = Variable(position, "__internal_111");

            // obj is evaluated once into __internal_111, and the whole conditional is
            // parenthesised so it can sit inside any expression. A falsy obj, a value that is
            // neither an array nor ArrayAccess, or a missing key all give null.
            return (Expression)_factory.EncapsedExpression(position,
                _factory.ConditionalEx(position,
                    _factory.BinaryOperation(position, Operations.And,
                        _factory.EncapsedExpression(position, _factory.Assignment(position, variable, obj, Operations.AssignValue), Tokens.T_LPAREN),
                        _factory.BinaryOperation(position, Operations.Or,
                            Call(position, "is_array", null, Param(position, variable)),
                            _factory.InstanceOf(position, variable, new ClassTypeRef(position, new QualifiedName(new Name("ArrayAccess")))))),
                    BinaryOperation(position, Operations.Coalesce,
                        (Expression)_factory.ArrayItem(position, false, variable, subscript),
                        (Expression)_factory.Literal(Span.Invalid, null, default(ReadOnlySpan<char>))),
                    _factory.Literal(Span.Invalid, null, default(ReadOnlySpan<char>))),
                Tokens.T_LPAREN);
        }

        Expression CopySubscript(Expression subscript)
        {
            // Anything that TwigAstUtils.IsMember does not recognise as a member access is
            // returned unchanged.
            if (!TwigAstUtils.IsMember(subscript, out var str))
            {
                return subscript;
            }

            // A recognised member access is a DirectFcnCall, and its parameter list is passed to a
            // new twig_get_attribute call node at the same span.
            return Call(subscript.Span, "twig_get_attribute", null, ((DirectFcnCall)subscript).CallSignature.Parameters);
        }
    }
}
