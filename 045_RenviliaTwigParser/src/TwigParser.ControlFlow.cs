/*
 * Lowers Twig control-flow constructs (for loops, if/elseif/else chains, parent-block calls,
 * includes, ternaries and array literals) into PHP syntax-tree nodes through the shared
 * `_factory`. `ForBlock` and `Parent` share state: `Parent` sets the last entry of
 * `_blockReferences`, and `ForBlock` reads that same entry to decide whether to emit loop
 * bookkeeping. Generated PHP works on the template context array, which `ContextVariable` yields.
 * Each for loop saves that array under '_parent' before it runs and restores it afterwards, so
 * variables created inside the loop do not leak out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser {
  /// <summary>Parser implementation.</summary>
  public partial class TwigParser : Renvilia.PHP.Syntax.ShiftReduceParser<SemanticValueType, Renvilia.PHP.Text.Span> {

        #region Helper Methods

        /// <summary>
        /// Returns the statement list that replaces a Twig for tag, and appends bookkeeping
        /// statements to the end of the caller's `statements` list, so that list is changed in
        /// place. With a variables list of count 2, the key is "_key" and the item name is
        /// variables[1]. With three or more, they are variables[1] and variables[2]. A list shorter
        /// than 2 throws on the index.
        /// </summary>
        List<Renvilia.PHP.Syntax.Ast.LangElement> ForBlock(Span head, Span foot, List<string> variables, Expression sequence, Expression condition, List<Renvilia.PHP.Syntax.Ast.LangElement> statements, List<Renvilia.PHP.Syntax.Ast.LangElement> elseOpt)
        {
            string keyVariable = variables.Count == 2 ? "_key" : variables[1];
            string iterVariable = variables.Count > 2 ? variables[2] : variables[1];

            // The first form reads $context['_parent']. The second form is the plain local
            // $_parent, which is filled from it after the loop and used to restore the context.
            Expression parentExpr1 = ArrayItem(head, ContextVariable(head), Literal(head, "_parent", "'_parent'"));
            Expression parentExpr2 = Variable(head, "_parent", null);
            // The loop array is addressed with Span.Invalid, so statements built from it map to no
            // template source.
            Expression loopExpr = ArrayItem(Span.Invalid, ContextVariable(Span.Invalid), Literal(Span.Invalid, LoopVariable, "'loop'"));
            Expression seqExpr1 = ArrayItem(head, ContextVariable(head), Literal(head, "_seq", "'_seq'"));
            Expression keyExpr = ArrayItem(head, ContextVariable(head), Literal(head, keyVariable, "\"" + keyVariable + "\""));
            Expression iterExpr = ArrayItem(sequence.Span, ContextVariable(sequence.Span), Literal(sequence.Span, iterVariable, "\"" + iterVariable + "\""));
            Expression iteratedExpr = ArrayItem(Span.Invalid, ContextVariable(Span.Invalid), Literal(Span.Invalid, "_iterated", "'_iterated'"));
            // The sequence length is held in a local $length, not in the context, so it vanishes
            // with the method scope rather than being unset.
            Expression lengthExpr = Variable(head, "length", null);

            List<Renvilia.PHP.Syntax.Ast.LangElement> result = new List<Renvilia.PHP.Syntax.Ast.LangElement>();
            // Snapshot of the whole context before the loop. The restore step at the end compares
            // against this snapshot to drop loop-only variables.
            result.Add(_factory.ExpressionStmt(head, BinaryOperation(head, Operations.AssignValue, parentExpr1, ContextVariable(head)).Expression));
            // The sequence is normalized once through twig_ensure_traversable and stored in the
            // context, so foreach and the count checks all read the same value.
            result.Add(_factory.ExpressionStmt(head, BinaryOperation(head, Operations.AssignValue, seqExpr1, Call(head, "twig_ensure_traversable", null, Param(head, sequence))).Expression));

            if (elseOpt != null)
            {
                // Only emitted when an else branch exists, even an empty one. The flag starts
                // false and is set true inside the body, so the else runs only when no iteration
                // happened.
                result.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, iteratedExpr, Literal(Span.Invalid, false, "false")).Expression));
            }

            // The loop array is only built when the template body refers to the loop variable, or
            // when the enclosing block calls its parent (flag set by Parent). Otherwise no loop.*
            // bookkeeping is emitted at all.
            if (LocalVariableCount(LoopVariable) > 0 || _blockReferences[_blockReferences.Count - 1])
            {
                // Initial values are for the first iteration. The increments and first=false are
                // appended after the user body, so during iteration N (1-based) index is N, index0
                // is N-1 and first is true only for N=1.
                result.Add(_factory.ExpressionStmt(Span.Invalid,
                    BinaryOperation(Span.Invalid, Operations.AssignValue, loopExpr,
                    (Expression)_factory.NewArray(Span.Invalid, new List<Renvilia.PHP.Syntax.Ast.ArrayItem>
                    {
                        // parent
                        _factory.ArrayItemValue(Span.Invalid, Literal(Span.Invalid, "parent", "'parent'"), parentExpr1),
                        // index
                        _factory.ArrayItemValue(Span.Invalid, Literal(Span.Invalid, "index0", "'index0'"), Literal(Span.Invalid, 0, "0")),
                        _factory.ArrayItemValue(Span.Invalid, Literal(Span.Invalid, "index", "'index'"), Literal(Span.Invalid, 1, "1")),
                        // first
                        _factory.ArrayItemValue(Span.Invalid, Literal(Span.Invalid, "first", "'first'"), Literal(Span.Invalid, true, "true")),
                        null
                    }, true)).Expression
                ));

                // loop.index0++
                statements.Add(_factory.ExpressionStmt(Span.Invalid,
                        _factory.IncrementDecrement(Span.Invalid, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "index0", "'index0'")), true, false)
                        ));
                // loop.index++
                statements.Add(_factory.ExpressionStmt(Span.Invalid,
                        _factory.IncrementDecrement(Span.Invalid, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "index", "'index'")), true, false)
                        ));
                // loop.first = false
                statements.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, ArrayItem(Span.Invalid, ArrayItem(Span.Invalid, ContextVariable(Span.Invalid), Literal(Span.Invalid, LoopVariable, "'loop'")), Literal(Span.Invalid, "first", "'first'")), Literal(Span.Invalid, false, "false")).Expression));

                // Length, revindex and last are only computed without a filter condition. With a
                // condition, the matching count is not known up front, so these keys are never
                // set.
                if (condition == null)
                {
                    // count() is only called when the sequence is an array or a Countable object.
                    // Other traversables leave length unset, which the isset guard in the body
                    // then detects.
                    result.Add(_factory.If(Span.Invalid,
                        // if ((is_array($___seq) || is_object($___seq) && $___seq instanceof \Countable))
                        BinaryOperation(Span.Invalid, Operations.Or,
                            Call(Span.Invalid, "is_array", null, Param(Span.Invalid, seqExpr1)),
                            BinaryOperation(Span.Invalid, Operations.And,
                                Call(Span.Invalid, "is_object", null, Param(Span.Invalid, seqExpr1)),
                                (Expression)_factory.InstanceOf(Span.Invalid, seqExpr1, _factory.TypeReference(Span.Invalid, new QualifiedName(new Name("Countable")))))).Expression,
                        Span.Invalid,
                        // {
                        _factory.Block(Span.Invalid, new List<LangElement>
                        {
                            // $length = count($___seq);
                            _factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, lengthExpr, Call(Span.Invalid, "count", null, Param(Span.Invalid, seqExpr1))).Expression),
                            // loop.revindex0 = $length - 1;
                            _factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "revindex0", "'revindex0'")), BinaryOperation(Span.Invalid, Operations.Sub, lengthExpr, Literal(Span.Invalid, 1, "1")).Expression).Expression),
                            // loop.revindex = $length;
                            _factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "revindex", "'revindex'")), lengthExpr).Expression),
                            // loop.length = $length;
                            _factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "length", "'length'")), lengthExpr).Expression),
                            // loop.last = 1 === $length;
                            _factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "last", "'last'")), BinaryOperation(Span.Invalid, Operations.Identical, Literal(Span.Invalid, 1, "1"), lengthExpr).Expression).Expression)
                        }), null)
                    );

                    // Example for 3 items: revindex0 starts at 2, and after each iteration's
                    // decrement it becomes 1, 0, -1. last becomes true once revindex0 hits 0, so
                    // it is true while the final item is processed, and it was also preset true
                    // when the length is 1.
                    statements.Add(_factory.If(Span.Invalid,
                        // isset($___context["loop"]["length"])
                        _factory.Isset(Span.Invalid, new List<LangElement>() { ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "length", "'length'")) }),
                        Span.Invalid,
                        // {
                        _factory.Block(Span.Invalid, new List<LangElement>
                        {
                            // --$___context["loop"]["revindex0"];
                            _factory.ExpressionStmt(Span.Invalid, _factory.IncrementDecrement(Span.Invalid, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "revindex0", "'revindex0'")), false, false)),
                            // --$___context["loop"]["revindex"];
                            _factory.ExpressionStmt(Span.Invalid, _factory.IncrementDecrement(Span.Invalid, ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "revindex", "'revindex'")), false, false)),
                            // $___context["loop"]["last"] = 0 === $___context["loop"]["revindex0"]
                            _factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue,
                                ArrayItem(Span.Invalid, ArrayItem(Span.Invalid, ContextVariable(Span.Invalid), Literal(Span.Invalid, LoopVariable, "'loop'")), Literal(Span.Invalid, "last", "'last'")),
                                BinaryOperation(Span.Invalid, Operations.Identical, Literal(Span.Invalid, 0, "0"), ArrayItem(Span.Invalid, loopExpr, Literal(Span.Invalid, "revindex0", "'revindex0'"))).Expression).Expression)
                        }), null)
                     );
                }
            }
            // Appended last, so with a condition it lands inside the if and only counts items that
            // passed the filter.
            if (elseOpt != null)
            {
                // $___context['_iterated'] = true;
                statements.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.AssignValue, iteratedExpr, Literal(Span.Invalid, true, "true")).Expression));
            }

            // Body span runs from the first to the last statement. An empty list gives
            // Span.Invalid, and the Block and If nodes below then carry no source span.
            Span bodyStart = (statements == null || statements.Count == 0) ? Span.Invalid : statements.First().Span;
            Span bodyEnd = (statements == null || statements.Count == 0) ? Span.Invalid : statements.Last().Span;
            Span body = bodyStart.IsValid && bodyEnd.IsValid ? Span.Combine(bodyStart, bodyEnd) : Span.Invalid;

            // A condition wraps the entire body, the bookkeeping included, in an if inside the
            // foreach. Filtered-out items therefore do not advance loop.index or mark the loop as
            // iterated.
            result.Add((condition != null) ?
                                _factory.Foreach(Span.Combine(head, foot),
                                    seqExpr1,
                                    _factory.ForeachVariable(head, keyExpr, false),
                                    _factory.ForeachVariable(sequence.Span, iterExpr, false),
                                    _factory.Block(head, new List<LangElement>
                                    {
                                        _factory.If((body.IsValid && condition.Span.IsValid) ? Span.Combine(condition.Span, body) : Span.Invalid,
                                        condition, Span.Invalid,
                                        _factory.Block(body, statements), null
                                        )
                                    })
                                ) :
                                _factory.Foreach(Span.Combine(head, foot),
                                    seqExpr1,
                                    _factory.ForeachVariable(head, keyExpr, false),
                                    _factory.ForeachVariable(sequence.Span, iterExpr, false),
                                    _factory.Block(body, statements)
                                )
                       );

            // unset($seq);
            parentExpr1 = ArrayItem(foot, ContextVariable(foot), Literal(foot, "_parent", "'_parent'"));
            // Rebuilt with the foot span so the post-loop statements map to the closing tag
            // instead of the for header.
            parentExpr2 = Variable(foot, "_parent", null);
            seqExpr1 = ArrayItem(foot, ContextVariable(foot), Literal(foot, "_seq", "'_seq'"));

            if (elseOpt != null)
            {
                // Runs the else statements when the foreach body never set _iterated to true, for
                // example on an empty sequence.
                result.Add(_factory.If(Span.Invalid, UnaryOperation(Span.Invalid, Operations.LogicNegation, iteratedExpr), Span.Invalid, _factory.Block(Span.Invalid, elseOpt), null));
            }
            // Copies the saved snapshot to the local $_parent before the unset below removes
            // $context['_parent'].
            result.Add(_factory.ExpressionStmt(foot, BinaryOperation(foot, Operations.AssignValue, parentExpr2, parentExpr1).Expression));
            // Removes every helper key the loop added to the context, including the loop array and
            // the key and item variables.
            result.Add(_factory.Unset(foot, new LangElement[]
            {
                seqExpr1,
                ArrayItem(foot, ContextVariable(foot), Literal(foot, "_iterated", "'_iterated'")),
                ArrayItem(foot, ContextVariable(foot), Literal(foot, keyVariable, "'" + keyVariable + "'")),
                ArrayItem(foot, ContextVariable(foot), Literal(foot, iterVariable, "'" + iterVariable + "'")),
                parentExpr1,
                ArrayItem(foot, ContextVariable(foot), Literal(foot, LoopVariable, "'loop'"))
            }));

            // array_intersect_key keeps only the keys that existed before the loop, with their
            // current values, and "+ $_parent" puts back any of those keys that were removed.
            // Example: a variable first set inside the loop is dropped, while an outer variable
            // reassigned in the loop keeps its new value.
            result.Add(_factory.ExpressionStmt(foot, BinaryOperation(foot, Operations.AssignValue, ContextVariable(foot), BinaryOperation(foot, Operations.Plus,
                Call(foot, "array_intersect_key", null, Param(foot, ContextVariable(foot)), Param(foot, parentExpr2)), parentExpr2).Expression).Expression));
            return result;
        }

        
        /// <summary>
        /// Creates an if expression with (possibily empty) else and elseif statements.
        /// </summary>
        List<LangElement>/*!*/ IfBlock(Span position, Expression/*!*/ condition, List<LangElement> body,
            List<System.Tuple<Expression/*!*/, List<LangElement>>> elseIfOpt, List<LangElement> elseOpt)
        {
            // A non-empty else list becomes an If node with a null condition, which serves as the
            // final else in the chain. A null or empty else list gives no node.
            var elseSpan = (elseOpt == null || elseOpt.Count == 0) ? Span.Invalid : Span.Combine(elseOpt.First().Span, elseOpt.Last().Span);
            LangElement ifnode = (elseOpt == null || elseOpt.Count == 0) ? null : _factory.If(elseSpan, null, Span.Invalid, _factory.Block(elseSpan, elseOpt), null);

            // Walking from the last elseif to the first makes each one the else branch of its
            // predecessor. For elseifs [A, B] and else E, this gives If(A, …, If(B, …, E)), so A
            // is tested first.
            if (elseIfOpt != null)
            {
                // Iterate elseif conditions backwards so that we can nest them into an if node
                for (var i = elseIfOpt.Count - 1; i >= 0; i--)
                {
                    var eif = elseIfOpt[i];

                    // An empty elseif body gets a zero-length span placed at the end of its
                    // condition, so the span stays valid and positioned.
                    var eifbody = eif.Item2.Count == 0 ? new Span(eif.Item1.Span.End, 0) : Span.Combine(eif.Item2.First().Span, eif.Item2.Last().Span);
                    var eifspan = Span.Combine(eif.Item1.Span, eifbody);
                    ifnode = _factory.If(eifspan, eif.Item1, Span.Invalid, _factory.Block(eifbody, eif.Item2), ifnode);
                }
            }

            // An empty body, or a body whose combined span is invalid, falls back to the tag
            // position.
            var bodyBegin = body == null || body.Count == 0 ? position : CombinePositions(body.First().Span, body.Last().Span);
            bodyBegin = !bodyBegin.IsValid ? position : bodyBegin;

            // The whole if spans from the tag start to whichever ends later, the tag or its body.
            // If the tag position is invalid, the position is used unchanged.
            var span = (position.IsValid && bodyBegin.IsValid) ? Span.FromBounds(position.Start, Math.Max(position.End, bodyBegin.End)) : position;
            var result = new List<LangElement>()
            {
                _factory.If(span, condition, Span.Invalid, _factory.Block(bodyBegin, body), ifnode)
            };

            return result;
        }

        /// <summary>
        /// Builds $this-&gt;displayParentBlock("name", $context, $blocks) for the block currently
        /// being parsed.
        /// </summary>
        private Expression Parent(Span position)
        {
            // When no block name is set, this returns a variable expression instead of a call and
            // leaves the reference flags untouched.
            if (_blockName == null)
                return Variable(position, "test", null);

            // Marks the innermost block as calling its parent. ForBlock checks this same last
            // entry when it decides to emit the loop array.
            _blockReferences[_blockReferences.Count - 1] = true;
            return Call(position, "displayParentBlock", ThisVariable(position), Param(position, Literal(position, _blockName, "\"" + _blockName + "\"")),
                    Param(position, ContextVariable(position)),
                    Param(position, Variable(position, "blocks", null)));
        }

        /// <summary>
        /// Creates a statements for a template inclusion which uses "only" keyword.
        /// </summary>
        private Statement Include(Span position, Expression name, Expression with, bool ignoreMissing, bool only)
        {
            // array_merge($context, $var)
            Expression vars = ContextVariable(position);
            // Chooses the variables passed to the included template. With "with" and "only", just
            // the given map. With "with" alone, array_merge($context, with), where string keys
            // from "with" override the context. With "only" alone, an empty array. Otherwise the
            // full context.
            if (with != null)
            {
                if (only)
                    vars = with;
                else
                    vars = Call(position, "array_merge", null, Param(position, vars), Param(position, with));
            }
            else
            {
                if (only)
                    vars = Array(position);
            }

            // The template is loaded with a line number one greater than what GetLine returns for
            // the tag position.
            var loadTemplate = LoadTemplate(position, name, GetLine(position) + 1);
            var display = ExprStatement(position, Call(position, "display", loadTemplate, Param(position, vars)));

            // When missing templates are ignored, the display call is wrapped in try/catch on
            // Twig_Error_Loader. The catch body holds only a doc comment, so a load failure is
            // swallowed.
            if (ignoreMissing)
            {
                // *  } catch (Twig_Error_Loader $e) { 
                // *      // ignore missing template 
                // *  } 

                Statement tryCatch = (Statement)_factory.TryCatch(position,
                    _factory.Block(position, new Statement[] { display }),
                    new LangElement[]
                    {
                        _factory.Catch(position, _factory.TypeReference(position, new QualifiedName(new Name("Twig_Error_Loader"))),
                            (DirectVarUse)Variable(position, "e", null),
                            _factory.Block(position, new LangElement[] { _factory.PHPDoc(position, new Renvilia.PHP.Syntax.PHPDocBlock("ignore missing template", position)) }))
                    },
                    null);

                return tryCatch;
            }

            return display;
        }

        /// <summary>
        /// Existing outer parentheses on each operand are stripped and then re-added uniformly, so
        /// nested ternaries or low-precedence operands cannot regroup with the ?: operator or with
        /// the surrounding expression.
        /// </summary>
        private Expression TernaryOpertions(Span position, Expression/*!*/ cond, Expression/*!*/ trueExpr, Expression/*!*/ falseExpr)
        {
            // (cond) ? (trueExr) : (falseExpr) -> Encapsed(Enc(cond) ? Enc(trueExpr) : Enc(falseExpr))
            return (Expression)_factory.EncapsedExpression(position, // if there is no encapsing, whole expression would change its meaning
                        _factory.ConditionalEx(
                            position,
                            _factory.EncapsedExpression(position, RemoveParentheses(cond), Tokens.T_LPAREN),
                            _factory.EncapsedExpression(position, RemoveParentheses(trueExpr), Tokens.T_LPAREN),
                            _factory.EncapsedExpression(position, RemoveParentheses(falseExpr), Tokens.T_LPAREN)
                        ), Tokens.T_LPAREN);
        }

        /// <summary>
        /// Builds a PHP array literal from ready-made items. With no items, it yields an empty
        /// array, which Include uses for "only" without variables.
        /// </summary>
        private Expression Array(Span position, params Renvilia.PHP.Syntax.Ast.ArrayItem[] items)
        {
            return (Expression)_factory.NewArray(position, items, true);
        }

        /// <summary>
        /// Turns a plain expression list into a PHP array literal with explicit integer keys.
        /// </summary>
        private Expression Array(Span position, List<Expression> items)
        {
            Renvilia.PHP.Syntax.Ast.ArrayItem[] _items = new Renvilia.PHP.Syntax.Ast.ArrayItem[items.Count];
            for (int i = 0; i < _items.Length; i++)
            {
                // Keys follow list order from 0, so [a, b] becomes array(0 => a, 1 => b), matching
                // PHP's implicit numbering.
                _items[i] = _factory.ArrayItemValue(position, Literal(position, i, i.ToString()), items[i]);
            }
            return Array(position, _items);
        }
        #endregion
    }
}
