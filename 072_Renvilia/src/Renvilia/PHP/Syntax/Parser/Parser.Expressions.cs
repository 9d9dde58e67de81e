/*
 * Parses PHP expressions into AST nodes by precedence climbing. ParseExpression reads one operand
 * through ParseUnary, then keeps folding in binary operators whose binding power from
 * BinaryPrecedence is at least its minimum, recursing with a higher minimum for the right operand.
 * ParseUnary handles prefix operators, keyword constructs such as yield, include and closures, and
 * assignments. ParsePrimary reads literals, variables, names, arrays, new, match and interpolated
 * strings, and ParsePostfix chains indexing, member access, calls and ++/-- onto the result. All
 * methods share one token cursor (Current, Kind, Next, Accept, Expect, Peek, _pos) and build nodes
 * through _factory, while _conditionalDepth is raised around closure bodies and read when an
 * include node is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    partial class Parser
    {
        #region Precedence

        // binding powers, from the loosest
        const int PrecOr = 1, PrecXor = 2, PrecAnd = 3, PrecAssign = 5, PrecTernary = 7, PrecCoalesce = 8,
            PrecBoolOr = 9, PrecBoolAnd = 10, PrecBitOr = 11, PrecBitXor = 12, PrecBitAnd = 13, PrecEquality = 14,
            PrecRelational = 15, PrecConcat = 16, PrecShift = 17, PrecAdditive = 18, PrecMultiplicative = 19,
            PrecInstanceOf = 20, PrecNot = 21, PrecUnary = 22, PrecPow = 23;

        /// <summary>Binding power and operation of a binary operator token, 0 when not one.</summary>
        int BinaryPrecedence(Tokens kind, out Operations op)
        {
            // Returns 0 for any token that is not a binary operator, and ParseExpression uses that
            // 0 to stop its loop. T_LOGICAL_OR and T_BOOLEAN_OR give the same Operations.Or but
            // different powers (1 and 9), and likewise for the and pair. So in `$a = f() or g()`
            // the assignment's right side, parsed at PrecAssign 5, stops before `or`, and the
            // result is Or(Assign($a, f()), g()).
            switch (kind)
            {
                case Tokens.T_LOGICAL_OR: op = Operations.Or; return PrecOr;
                case Tokens.T_LOGICAL_XOR: op = Operations.Xor; return PrecXor;
                case Tokens.T_LOGICAL_AND: op = Operations.And; return PrecAnd;
                // The ternary `?` is given a binding power like any binary operator so it takes
                // part in the same loop; ParseExpression then handles Operations.Conditional
                // separately, reading the `:` and both branches itself.
                case Tokens.T_QUESTION: op = Operations.Conditional; return PrecTernary;
                case Tokens.T_COALESCE: op = Operations.Coalesce; return PrecCoalesce;
                case Tokens.T_BOOLEAN_OR: op = Operations.Or; return PrecBoolOr;
                case Tokens.T_BOOLEAN_AND: op = Operations.And; return PrecBoolAnd;
                case Tokens.T_PIPE: op = Operations.BitOr; return PrecBitOr;
                case Tokens.T_CARET: op = Operations.BitXor; return PrecBitXor;
                // Both ampersand token kinds mean bitwise and between operands. The same tokens
                // mean by-reference after `=` in ParseUnary and before an item in ParseArrayItem,
                // and those paths check for them before this table is consulted.
                case Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG:
                case Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG: op = Operations.BitAnd; return PrecBitAnd;
                case Tokens.T_IS_EQUAL: op = Operations.Equal; return PrecEquality;
                case Tokens.T_IS_NOT_EQUAL: op = Operations.NotEqual; return PrecEquality;
                case Tokens.T_IS_IDENTICAL: op = Operations.Identical; return PrecEquality;
                case Tokens.T_IS_NOT_IDENTICAL: op = Operations.NotIdentical; return PrecEquality;
                case Tokens.T_SPACESHIP: op = Operations.Spaceship; return PrecEquality;
                case Tokens.T_LT: op = Operations.LessThan; return PrecRelational;
                case Tokens.T_GT: op = Operations.GreaterThan; return PrecRelational;
                case Tokens.T_IS_SMALLER_OR_EQUAL: op = Operations.LessThanOrEqual; return PrecRelational;
                case Tokens.T_IS_GREATER_OR_EQUAL: op = Operations.GreaterThanOrEqual; return PrecRelational;
                case Tokens.T_DOT: op = Operations.Concat; return PrecConcat;
                case Tokens.T_SL: op = Operations.ShiftLeft; return PrecShift;
                case Tokens.T_SR: op = Operations.ShiftRight; return PrecShift;
                case Tokens.T_PLUS: op = Operations.Add; return PrecAdditive;
                case Tokens.T_MINUS: op = Operations.Sub; return PrecAdditive;
                case Tokens.T_MUL: op = Operations.Mul; return PrecMultiplicative;
                case Tokens.T_SLASH: op = Operations.Div; return PrecMultiplicative;
                case Tokens.T_PERCENT: op = Operations.Mod; return PrecMultiplicative;
                // instanceof binds tighter than every arithmetic operator, so `$a * $b instanceof
                // C` groups as `$a * ($b instanceof C)`; its right side is not an expression and
                // is read by ParseClassNameReference.
                case Tokens.T_INSTANCEOF: op = Operations.InstanceOf; return PrecInstanceOf;
                // `**` has the highest power (23), above PrecUnary (22). So in `-2 ** 2` the minus
                // operand is ParseExpression(22), which still accepts `**`, and the result is -(2
                // ** 2).
                case Tokens.T_POW: op = Operations.Pow; return PrecPow;
                default: op = default; return 0;
            }
        }

        /// <summary>
        /// Maps `=` and the compound assignment tokens to their operation. Only ParseUnary consults
        /// it, after a full postfix expression; `=&amp;` is not a token here and is recognised
        /// there as `=` followed by an ampersand.
        /// </summary>
        static bool IsAssignment(Tokens kind, out Operations op)
        {
            switch (kind)
            {
                case Tokens.T_EQ: op = Operations.AssignValue; return true;
                case Tokens.T_PLUS_EQUAL: op = Operations.AssignAdd; return true;
                case Tokens.T_MINUS_EQUAL: op = Operations.AssignSub; return true;
                case Tokens.T_MUL_EQUAL: op = Operations.AssignMul; return true;
                case Tokens.T_POW_EQUAL: op = Operations.AssignPow; return true;
                case Tokens.T_DIV_EQUAL: op = Operations.AssignDiv; return true;
                case Tokens.T_CONCAT_EQUAL: op = Operations.AssignAppend; return true;
                case Tokens.T_MOD_EQUAL: op = Operations.AssignMod; return true;
                case Tokens.T_AND_EQUAL: op = Operations.AssignAnd; return true;
                case Tokens.T_OR_EQUAL: op = Operations.AssignOr; return true;
                case Tokens.T_XOR_EQUAL: op = Operations.AssignXor; return true;
                case Tokens.T_SL_EQUAL: op = Operations.AssignShiftLeft; return true;
                case Tokens.T_SR_EQUAL: op = Operations.AssignShiftRight; return true;
                case Tokens.T_COALESCEEQUAL: op = Operations.AssignCoalesce; return true;
                default: op = default; return false;
            }
        }

        #endregion

        #region Expressions

        /// <summary>An expression of operators binding at least as tightly as <paramref name="minPrec"/>.</summary>
        LangElement ParseExpression(int minPrec = 0)
        {
            // The start is taken before the first operand, so every node folded in the loop below
            // spans from the first token of the whole left-hand side, not just from the operator.
            var start = Current.Span.Start;
            var left = ParseUnary();

            for (; ; )
            {
                // Worked example, `1 - 2 * 3 - 4` with minPrec 0. Left is 1. `-` (18) recurses
                // with 19: that call reads 2, takes `*` (19 ≥ 19) with 3, then stops at `-` (18 <
                // 19) and returns 2*3. Back here left becomes 1-(2*3), and the next `-` folds in
                // 4, giving (1-(2*3))-4.
                int prec = BinaryPrecedence(Kind, out var op);
                // A non-operator token, or one binding looser than the caller asked for, ends this
                // level. The token is left unconsumed for the caller, which typically expects a
                // closer such as `)` or `;` next.
                if (prec == 0 || prec < minPrec)
                {
                    return left;
                }

                // The true branch is parsed at PrecAssign, so it can itself hold ternaries and
                // assignments. For the short form `?:` the colon comes at once and trueExpr stays
                // null.
                if (op == Operations.Conditional)
                {
                    Next();
                    LangElement trueExpr = null;
                    if (!Accept(Tokens.T_COLON))
                    {
                        trueExpr = ParseExpression(PrecAssign);
                        Expect(Tokens.T_COLON, "':'");
                    }

                    // The false branch uses PrecTernary + 1, so a following `?` is not taken here.
                    // Trace `a ? b : c ? d : e`: the false branch stops after c, left becomes (a ?
                    // b : c), and the loop then sees `?` again, giving ((a ? b : c) ? d : e). A
                    // trailing `?? x` (power 8) is still absorbed into the false branch.
                    var falseExpr = ParseExpression(PrecTernary + 1);
                    left = _factory.ConditionalEx(SpanFrom(start), left, trueExpr, falseExpr);
                }
                else if (op == Operations.InstanceOf)
                {
                    // After instanceof the operand is a class reference, not an expression. So `$a
                    // instanceof $b->c` reads the dereference chain without allowing calls.
                    Next();
                    var tref = ParseClassNameReference();
                    left = _factory.InstanceOf(SpanFrom(start), left, tref);
                }
                else
                {
                    Next();
                    // ?? and ** are right-associative
                    var right = ParseExpression(op == Operations.Coalesce || op == Operations.Pow ? prec : prec + 1);
                    left = _factory.BinaryOperation(SpanFrom(start), op, left, right);
                }
            }
        }

        /// <summary>A class name after <c>new</c> or <c>instanceof</c>: a name, <c>static</c>, or a variable.</summary>
        TypeRef ParseClassNameReference()
        {
            var start = Current.Span.Start;
            // A written class name, or the keyword static, is turned straight into a class type
            // reference from the consumed token.
            if (IsName(Kind) || Kind == Tokens.T_STATIC)
            {
                return ClassTypeReference(Next());
            }

            // `new (expr)` and `instanceof (expr)` take any parenthesised expression as a dynamic
            // class name, wrapped as a type reference.
            if (Accept(Tokens.T_LPAREN))
            {
                var e = ParseExpression();
                Expect(Tokens.T_RPAREN, "')'");
                return _factory.TypeReference(SpanFrom(start), e);
            }

            // $a, $a->b, $a::$b, $a[0]: dereferences without calls
            var expr = ParsePostfix(ParseSimpleVariable(), start, allowCalls: false);
            // With allowCalls false, ParsePostfix stops at `(`. So in `new $a->b()` the
            // parentheses are left for ParseNew as constructor arguments instead of becoming a
            // method call on `$a`.
            return _factory.TypeReference(SpanFrom(start), expr);
        }

        /// <summary>
        /// Parses one operand: a prefix operator with its operand, a keyword construct, a closure,
        /// or a postfix chain optionally followed by an assignment. Every branch records start
        /// first, so each node's span includes its operator token.
        /// </summary>
        LangElement ParseUnary()
        {
            var start = Current.Span.Start;
            switch (Kind)
            {
                case Tokens.T_EXCLAM:
                    Next();
                    // `!` parses its operand at the instanceof power. So `!$a instanceof B` is
                    // !($a instanceof B), while `!$a + 1` stops before `+` (18 < 20) and becomes
                    // (!$a) + 1.
                    return Unary(start, Operations.LogicNegation, PrecInstanceOf);

                case Tokens.T_MINUS:
                    Next();
                    // The arithmetic unary operators, `~` and `@` below all take operands at
                    // PrecUnary (22). This stops before `*` in `-$a * 2`, giving (-$a) * 2, but
                    // still takes `**`.
                    return Unary(start, Operations.Minus, PrecUnary);

                case Tokens.T_PLUS:
                    Next();
                    return Unary(start, Operations.Plus, PrecUnary);

                case Tokens.T_TILDE:
                    Next();
                    return Unary(start, Operations.BitNegation, PrecUnary);

                case Tokens.T_AT:
                    Next();
                    return Unary(start, Operations.AtSign, PrecUnary);

                // Casts share that power, so `(int)$a + 1` casts only `$a` before the addition.
                case Tokens.T_INT_CAST: Next(); return Unary(start, Operations.Int64Cast, PrecUnary);
                case Tokens.T_DOUBLE_CAST: Next(); return Unary(start, Operations.DoubleCast, PrecUnary);
                case Tokens.T_STRING_CAST: Next(); return Unary(start, Operations.StringCast, PrecUnary);
                case Tokens.T_ARRAY_CAST: Next(); return Unary(start, Operations.ArrayCast, PrecUnary);
                case Tokens.T_OBJECT_CAST: Next(); return Unary(start, Operations.ObjectCast, PrecUnary);
                case Tokens.T_BOOL_CAST: Next(); return Unary(start, Operations.BoolCast, PrecUnary);
                case Tokens.T_UNSET_CAST: Next(); return Unary(start, Operations.UnsetCast, PrecUnary);

                case Tokens.T_INC:
                case Tokens.T_DEC:
                    {
                        // The operand of prefix ++/-- is a primary plus its postfix chain, not a
                        // full expression, and must pass Writable. `++$a[0]` is accepted, while
                        // `++f()` is reported and throws. The last argument is false here and true
                        // in ParsePostfix, which tells the prefix and postfix forms apart.
                        bool inc = Next().Kind == Tokens.T_INC;
                        var variable = Writable(ParsePostfix(ParsePrimary(), Current.Span.Start));
                        return _factory.IncrementDecrement(SpanFrom(start), variable, inc, false);
                    }

                // clone takes its operand at PrecUnary, so `clone $a->b` clones the result of the
                // whole dereference chain, because that chain is part of the operand's primary.
                case Tokens.T_CLONE:
                    Next();
                    return Unary(start, Operations.Clone, PrecUnary);

                case Tokens.T_PRINT:
                    Next();
                    // print takes its operand at PrecAssign, so `print $a and $b` prints only `$a`
                    // and then ands the result, since `and` (3) is below 5.
                    return Unary(start, Operations.Print, PrecAssign);

                case Tokens.T_YIELD:
                    {
                        Next();
                        // These tokens can only follow a bare `yield`, so on them the node is
                        // built with neither key nor value.
                        if (Kind == Tokens.T_SEMI || Kind == Tokens.T_RPAREN || Kind == Tokens.T_COMMA || Kind == Tokens.T_RBRACKET || Kind == Tokens.T_CLOSE_TAG || Kind == Tokens.EOF)
                        {
                            return _factory.Yield(SpanFrom(start), null, null);
                        }

                        // The first expression is the value unless `=>` follows; in that case it
                        // becomes the key and the expression after the arrow is the value. Both
                        // are parsed at PrecAssign, so `yield $a or $b` yields only `$a`.
                        var value = ParseExpression(PrecAssign);
                        if (Accept(Tokens.T_DOUBLE_ARROW))
                        {
                            var v = ParseExpression(PrecAssign);
                            return _factory.Yield(SpanFrom(start), value, v);
                        }

                        return _factory.Yield(SpanFrom(start), null, value);
                    }

                case Tokens.T_YIELD_FROM:
                    // yield from also takes its operand at PrecAssign, so a following
                    // `or`/`and`/`xor` applies to the yield from result.
                    Next();
                    { var from = ParseExpression(PrecAssign); return _factory.YieldFrom(SpanFrom(start), from); }

                case Tokens.T_THROW:
                    // throw parses with minimum 0, so it takes everything up to the next
                    // non-operator token, including low-power `or` and `and`.
                    Next();
                    { var thrown = ParseExpression(); return _factory.Throw(SpanFrom(start), thrown); }

                case Tokens.T_INCLUDE:
                case Tokens.T_INCLUDE_ONCE:
                case Tokens.T_REQUIRE:
                case Tokens.T_REQUIRE_ONCE:
                    {
                        // The consumed token picks the inclusion kind; anything that is not
                        // include, include_once or require can only be require_once, given the
                        // case labels above.
                        var kind = Next().Kind;
                        var type = kind == Tokens.T_INCLUDE ? InclusionTypes.Include
                            : kind == Tokens.T_INCLUDE_ONCE ? InclusionTypes.IncludeOnce
                            : kind == Tokens.T_REQUIRE ? InclusionTypes.Require
                            : InclusionTypes.RequireOnce;
                        var target = ParseExpression(PrecAssign);
                        // The second argument is true whenever the include sits inside a closure
                        // body, because ParseLambda keeps _conditionalDepth above zero while it
                        // parses that body.
                        return _factory.Inclusion(SpanFrom(start), _conditionalDepth != 0, type, target);
                    }

                case Tokens.T_ATTRIBUTE:
                    {
                        // Attributes in expression position may only precede a closure;
                        // ParseExpressionWithAttributes enforces that.
                        var attributes = ParseAttributes();
                        return ParseExpressionWithAttributes(start, attributes);
                    }

                // static starts a closure only when the next token is function or fn. Otherwise it
                // falls through to ParsePrimary, where it must be followed by `::`.
                case Tokens.T_STATIC when Peek() == Tokens.T_FUNCTION || Peek() == Tokens.T_FN:
                case Tokens.T_FUNCTION:
                case Tokens.T_FN:
                    return ParseLambda(start, null);
            }

            // Every other token begins a primary, which ParsePostfix extends with indexes, member
            // access and calls, all spanning from this start.
            var expr = ParsePostfix(ParsePrimary(), start);

            // assignments bind their left side tightly: !$a = f() is !($a = f())
            if (IsAssignment(Kind, out var assignOp))
            {
                // The right side is parsed at PrecAssign, and that call reaches ParseUnary again.
                // So `$a = $b = 1` nests to the right, and `$a = 1 + 2` assigns the sum, while `$a
                // = 1 and 2` assigns 1 and then ands the result.
                Next();
                // A plain `=` followed by either ampersand kind is a by-reference assignment.
                // Compound operators never take this path, so `+=&` does not form one.
                if (assignOp == Operations.AssignValue && (Kind == Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG || Kind == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG))
                {
                    Next();
                    var refValue = ParseExpression(PrecAssign);
                    return _factory.Assignment(SpanFrom(start), expr, refValue, Operations.AssignRef);
                }

                // Only a plain `=` whose left side is an array literal turns it into a
                // destructuring list; compound assignments keep the array node. The items are
                // copied into a new List first because ConvertNestedLists replaces entries of the
                // list it is given.
                if (assignOp == Operations.AssignValue && expr is ArrayEx array && array.Operation == Operations.Array)
                {
                    // [$a, 'k' => $b] = ...
                    expr = _factory.List(array.Span, ConvertNestedLists(new List<ArrayItem>(array.Items)), array.IsShortSyntax);
                }

                var value = ParseExpression(PrecAssign);
                return _factory.Assignment(SpanFrom(start), expr, value, assignOp);
            }

            return expr;
        }

        /// <summary>Checks the expression is a variable, a field or an item, else reports it.</summary>
        LangElement Writable(LangElement expr)
        {
            // Any variable-like construct is accepted except function calls, `new` expressions and
            // array literals. On rejection the error is reported and SyntaxErrorException is
            // thrown, so a caller never receives a rejected expression.
            if (expr is VarLikeConstructUse && !(expr is FunctionCall) && !(expr is NewEx) && !(expr is ArrayEx))
            {
                return expr;
            }

            ReportError(expr.Span, "cannot use the expression as a variable");
            throw new SyntaxErrorException();
        }

        LangElement Unary(int start, Operations op, int prec)
        {
            // The power passed in decides how many following binary operators the operand absorbs
            // before the unary node is built around it.
            var operand = ParseExpression(prec);
            return _factory.UnaryOperation(SpanFrom(start), op, operand);
        }

        /// <summary>Closures after attributes: <c>#[A] function () {}</c>, <c>#[A] fn () =&gt; 1</c>.</summary>
        LangElement ParseExpressionWithAttributes(int start, List<LangElement> attributes)
        {
            // static is accepted here without looking at the token after it. ParseLambda then
            // consumes static and treats the next token as function or fn.
            if (Kind == Tokens.T_FUNCTION || Kind == Tokens.T_FN || Kind == Tokens.T_STATIC)
            {
                return ParseLambda(start, attributes);
            }

            // After attributes, anything but a closure start is reported as unexpected, naming the
            // keywords that would have been accepted.
            throw Unexpected("'function' or 'fn'");
        }

        /// <summary><c>[static] function (params) use (vars): type { }</c> and <c>[static] fn (params): type =&gt; expr</c>.</summary>
        LangElement ParseLambda(int start, List<LangElement> attributes)
        {
            // The heading starts at static/function/fn, while start may lie earlier, at the
            // attributes. The heading span runs from here to just after the return type.
            var headingStart = Current.Span.Start;
            bool isStatic = Accept(Tokens.T_STATIC);
            // The token after an optional static is consumed without checking it; only its kind is
            // used, with fn selecting the arrow form and anything else the block form.
            bool arrow = Next().Kind == Tokens.T_FN;
            // An ampersand right after function/fn marks a by-reference return; either ampersand
            // token kind is accepted.
            bool byRef = Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            var (parameters, paramsSpan) = ParseParameters(false);

            LangElement result;
            if (arrow)
            {
                // An arrow function's return type comes before `=>`, and its body is a single
                // expression parsed at PrecAssign, so `fn() => $a or $b` ends the body before
                // `or`.
                var returnType = ParseReturnType();
                var headingSpan = SpanFrom(headingStart);
                Expect(Tokens.T_DOUBLE_ARROW, "'=>'");
                // The depth counter is raised around the body and lowered in finally. If the body
                // throws, the counter is still restored, so includes parsed later are not marked
                // as nested.
                _conditionalDepth++;
                LangElement expr;
                try
                {
                    expr = ParseExpression(PrecAssign);
                }
                finally
                {
                    _conditionalDepth--;
                }

                result = _factory.ArrowFunc(SpanFrom(start), headingSpan, byRef, returnType, parameters, paramsSpan, expr);
            }
            else
            {
                FormalParam[] uses = null;
                // A block closure may list captured variables in `use (...)`, each an optional
                // ampersand plus a variable, stored as a parameter with IsReference set for the
                // ampersand form.
                if (Accept(Tokens.T_USE))
                {
                    Expect(Tokens.T_LPAREN, "'('");
                    var list = new List<FormalParam>();
                    while (Kind != Tokens.T_RPAREN)
                    {
                        var useStart = Current.Span.Start;
                        var flags = FormalParam.Flags.Default;
                        if (Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG))
                        {
                            flags |= FormalParam.Flags.IsReference;
                        }

                        var v = Expect(Tokens.T_VARIABLE, "variable");
                        list.Add(_factory.Parameter(SpanFrom(useStart), new VariableNameRef(v.Span, VarName(v)), null, flags, null));
                        // The loop ends at `)` or when no comma follows a variable. A trailing
                        // comma, as in `use ($a,)`, is accepted because the loop condition sees
                        // `)` right after it.
                        if (!Accept(Tokens.T_COMMA))
                        {
                            break;
                        }
                    }

                    Expect(Tokens.T_RPAREN, "')'");
                    uses = list.ToArray();
                }

                var returnType = ParseReturnType();
                var headingSpan = SpanFrom(headingStart);
                // The block body is parsed under the same raised depth as an arrow body, with the
                // same finally restore.
                _conditionalDepth++;
                BlockStmt body;
                try
                {
                    body = ParseBlock();
                }
                finally
                {
                    _conditionalDepth--;
                }

                result = _factory.Lambda(SpanFrom(start), headingSpan, byRef, returnType, parameters, paramsSpan, uses, body);
            }

            // Modifiers, attributes and the doc comment are set only when the factory returns a
            // LambdaFunctionExpr. The doc comment is looked up at the heading token, whose index
            // FindTokenAt recovers from its start offset.
            if (result is LambdaFunctionExpr lambda)
            {
                if (isStatic)
                {
                    lambda.Modifiers |= PhpMemberAttributes.Static;
                }

                SetAttributes(lambda, attributes);
                SetDocComment(lambda, TakeDocComment(FindTokenAt(headingStart)));
            }

            return result;
        }

        /// <summary>
        /// Searches backwards from the current token for one starting exactly at the given offset.
        /// If none matches, the current index is returned, so the search never yields an index
        /// outside the tokens already read.
        /// </summary>
        int FindTokenAt(int position)
        {
            for (int i = _pos; i >= 0; i--)
            {
                if (_tokens[i].Span.Start == position)
                {
                    return i;
                }
            }

            return _pos;
        }

        LangElement ParsePrimary()
        {
            var start = Current.Span.Start;
            // The token is kept before Next advances, so the literal and name branches can still
            // use its span, text and lexer value afterwards.
            var t = Current;

            switch (t.Kind)
            {
                case Tokens.T_VARIABLE:
                case Tokens.T_DOLLAR:
                    return ParseSimpleVariable();

                case Tokens.T_LNUMBER:
                    Next();
                    // Number literals take their value from the lexer and keep the source text
                    // alongside it.
                    return _factory.Literal(t.Span, t.Value.Long, t.Text.AsSpan());

                case Tokens.T_DNUMBER:
                    Next();
                    return _factory.Literal(t.Span, t.Value.Double, t.Text.AsSpan());

                case Tokens.T_CONSTANT_ENCAPSED_STRING:
                    Next();
                    // A quoted string takes the lexer's decoded value when present; otherwise
                    // UnquoteSimple strips the outer quotes from the raw text.
                    return _factory.Literal(t.Span, (object)(t.Value.String ?? UnquoteSimple(t.Text)), t.Text.AsSpan());

                case Tokens.T_DOUBLE_QUOTES:
                    return ParseInterpolated(Tokens.T_DOUBLE_QUOTES, Tokens.T_DOUBLE_QUOTES);

                case Tokens.T_START_HEREDOC:
                    return ParseInterpolated(Tokens.T_START_HEREDOC, Tokens.T_END_HEREDOC);

                case Tokens.T_BACKQUOTE:
                    {
                        // Backquote content is parsed like a double-quoted string and then wrapped
                        // in a shell node spanning the quotes.
                        var command = ParseInterpolated(Tokens.T_BACKQUOTE, Tokens.T_BACKQUOTE);
                        return _factory.Shell(SpanFrom(start), command);
                    }

                case Tokens.T_LPAREN:
                    {
                        Next();
                        var e = ParseExpression();
                        Expect(Tokens.T_RPAREN, "')'");
                        // Parentheses are kept as an EncapsedExpression tagged with T_LPAREN
                        // instead of being dropped. The caller's ParsePostfix can then dereference
                        // the group, as in `($a)[0]`.
                        return _factory.EncapsedExpression(SpanFrom(start), e, Tokens.T_LPAREN);
                    }

                case Tokens.T_LBRACKET:
                    {
                        Next();
                        var items = ParseArrayItems(Tokens.T_RBRACKET);
                        Expect(Tokens.T_RBRACKET, "']'");
                        // `[...]` is always read as an array literal here. ParseUnary turns it
                        // into a destructuring list only when a plain `=` follows.
                        return _factory.NewArray(SpanFrom(start), items, true);
                    }

                // array counts as an array literal only when `(` follows. Otherwise the token
                // falls through to the name handling further down.
                case Tokens.T_ARRAY when Peek() == Tokens.T_LPAREN:
                    {
                        Next();
                        Next();
                        var items = ParseArrayItems(Tokens.T_RPAREN);
                        Expect(Tokens.T_RPAREN, "')'");
                        return _factory.NewArray(SpanFrom(start), items, false);
                    }

                case Tokens.T_LIST:
                    // list(...) can only be a destructuring target, so it is parsed as one
                    // directly.
                    return ParseListTarget();

                case Tokens.T_ISSET:
                    {
                        Next();
                        Expect(Tokens.T_LPAREN, "'('");
                        var vars = new List<LangElement>();
                        while (Kind != Tokens.T_RPAREN)
                        {
                            // Each isset argument is a full expression that must pass Writable. A
                            // trailing comma is allowed, and `isset()` with nothing inside yields
                            // a node with an empty list.
                            vars.Add(Writable(ParseExpression()));
                            if (!Accept(Tokens.T_COMMA))
                            {
                                break;
                            }
                        }

                        Expect(Tokens.T_RPAREN, "')'");
                        return _factory.Isset(SpanFrom(start), vars);
                    }

                case Tokens.T_EMPTY:
                    {
                        Next();
                        var (e, _) = ParseParenthesized();
                        return _factory.Empty(SpanFrom(start), e);
                    }

                case Tokens.T_EVAL:
                    {
                        Next();
                        var (e, _) = ParseParenthesized();
                        return _factory.Eval(SpanFrom(start), e);
                    }

                case Tokens.T_EXIT:
                    {
                        Next();
                        LangElement status = null;
                        // exit and die are accepted with no parentheses, with empty ones, or with
                        // one expression; the first two forms both give a null status.
                        if (Accept(Tokens.T_LPAREN))
                        {
                            if (Kind != Tokens.T_RPAREN)
                            {
                                status = ParseExpression();
                            }

                            Expect(Tokens.T_RPAREN, "')'");
                        }

                        return _factory.Exit(SpanFrom(start), status);
                    }

                case Tokens.T_NEW:
                    return ParseNew();

                // match starts a match expression only when `(` follows; otherwise the word falls
                // to the name handling below.
                case Tokens.T_MATCH when Peek() == Tokens.T_LPAREN:
                    return ParseMatch();

                // Magic constants become pseudo-constant nodes typed by token kind, each spanning
                // just its own token.
                case Tokens.T_LINE: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Line);
                case Tokens.T_FILE: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.File);
                case Tokens.T_DIR: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Dir);
                case Tokens.T_CLASS_C: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Class);
                case Tokens.T_TRAIT_C: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Trait);
                case Tokens.T_METHOD_C: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Method);
                case Tokens.T_FUNC_C: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Function);
                case Tokens.T_NS_C: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Namespace);
                case Tokens.T_PROPERTY_C: Next(); return _factory.PseudoConstUse(t.Span, PseudoConstUse.Types.Property);

                case Tokens.T_STATIC:
                    {
                        Next();
                        if (Kind != Tokens.T_DOUBLE_COLON)
                        {
                            // In primary position, static is valid only before `::`. The cursor is
                            // stepped back onto static before the error is built, so the error
                            // refers to that token.
                            _pos--;
                            throw Unexpected(null);
                        }

                        return _factory.ReservedTypeReference(t.Span, ReservedTypeRef.ReservedType.@static);
                    }
            }

            // Besides names, the keywords null, true, false, array, match, enum and readonly are
            // accepted here as names for calls, class references or constants.
            if (IsName(t.Kind) || t.Kind == Tokens.T_NULL || t.Kind == Tokens.T_TRUE || t.Kind == Tokens.T_FALSE
                || t.Kind == Tokens.T_ARRAY || t.Kind == Tokens.T_MATCH || t.Kind == Tokens.T_ENUM || t.Kind == Tokens.T_READONLY)
            {
                Next();
                // A name followed by `(` is a function call resolved against function aliases,
                // except null, true and false, which are never called.
                if (Kind == Tokens.T_LPAREN && t.Kind != Tokens.T_NULL && t.Kind != Tokens.T_TRUE && t.Kind != Tokens.T_FALSE)
                {
                    // function call
                    var written = ReadName(t);
                    var name = ResolveFunctionOrConstant(written, t.Span, AliasKind.Function);
                    var signature = ParseArguments();
                    return _factory.Call(SpanFrom(start), name, signature, null);
                }

                // A name before `::` is returned as a class type reference; ParsePostfix then
                // reads the static member.
                if (Kind == Tokens.T_DOUBLE_COLON)
                {
                    // class name; the member is read by ParsePostfix
                    return ClassTypeReference(t);
                }

                // constant
                var constName = ReadName(t);
                // `&&` binds tighter than `||`, so a name qualifies if it is a single unqualified
                // segment, or a single segment written fully qualified. Thus `true`, `TRUE` and
                // `\true` become literals, but `A\true` stays a constant use.
                if (constName.IsSimpleName && !constName.IsFullyQualifiedName || t.Kind == Tokens.T_NAME_FULLY_QUALIFIED && constName.IsSimpleName)
                {
                    var n = constName.Name.Value;
                    if (string.Equals(n, "true", StringComparison.OrdinalIgnoreCase)) return _factory.Literal(t.Span, (object)true, t.Text.AsSpan());
                    if (string.Equals(n, "false", StringComparison.OrdinalIgnoreCase)) return _factory.Literal(t.Span, (object)false, t.Text.AsSpan());
                    if (string.Equals(n, "null", StringComparison.OrdinalIgnoreCase)) return _factory.Literal(t.Span, (object)null, t.Text.AsSpan());
                }

                // Every other name, including `true` written with a namespace, becomes a constant
                // use resolved against constant aliases.
                return _factory.ConstUse(t.Span, ResolveFunctionOrConstant(constName, t.Span, AliasKind.Constant));
            }

            throw Unexpected(null);
        }

        /// <summary>Removes the quotes of a literal when the lexer gives no value.</summary>
        static string UnquoteSimple(string text)
        {
            // The quotes are stripped only when the text has at least two characters and starts
            // and ends with the same quote character. `'abc'` becomes `abc`, and a single `'` is
            // returned unchanged; no escapes are processed.
            if (text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0])
            {
                return text.Substring(1, text.Length - 2);
            }

            return text;
        }

        /// <summary>Dereferences: <c>[i]</c>, <c>-&gt;m</c>, <c>?-&gt;m</c>, <c>::m</c>, <c>(args)</c>, <c>++</c>, <c>--</c>.</summary>
        LangElement ParsePostfix(LangElement expr, int start, bool allowCalls = true)
        {
            // Each pass wraps expr in one more dereference, and every node spans from the caller's
            // start, so `$a->b[0]` covers the whole chain. The loop returns at the first token
            // that is not a postfix operator.
            for (; ; )
            {
                switch (Kind)
                {
                    case Tokens.T_LBRACKET:
                        {
                            Next();
                            LangElement index = null;
                            // An empty `[]`, as in `$a[] = 1`, gives a null index.
                            if (Kind != Tokens.T_RBRACKET)
                            {
                                index = ParseExpression();
                            }

                            Expect(Tokens.T_RBRACKET, "']'");
                            expr = _factory.ArrayItem(SpanFrom(start), false, expr, index);
                            break;
                        }

                    // The brace offset is taken only after variable-like expressions that are not
                    // calls, `new` or array literals, so a `{` after those is left for the caller.
                    // The true argument marks the brace form.
                    case Tokens.T_LBRACE when expr is VarLikeConstructUse && !(expr is FunctionCall) && !(expr is NewEx) && !(expr is ArrayEx):
                        {
                            // old $s{0} offset syntax
                            Next();
                            var index = ParseExpression();
                            Expect(Tokens.T_RBRACE, "'}'");
                            expr = _factory.ArrayItem(SpanFrom(start), true, expr, index);
                            break;
                        }

                    case Tokens.T_OBJECT_OPERATOR:
                    case Tokens.T_NULLSAFE_OBJECT_OPERATOR:
                        {
                            // Next returns the operator token, and its kind tells `?->` from `->`;
                            // ParseMember flags the resulting node when it is nullsafe.
                            bool nullsafe = Next().Kind == Tokens.T_NULLSAFE_OBJECT_OPERATOR;
                            expr = ParseMember(expr, start, nullsafe, allowCalls);
                            break;
                        }

                    case Tokens.T_DOUBLE_COLON:
                        {
                            Next();
                            // A left side that is already a type reference, from a name or static,
                            // is used as is. Any other expression, as in `$obj::CONST`, is wrapped
                            // into an expression type reference.
                            var tref = expr as TypeRef ?? _factory.TypeReference(expr.Span, expr);
                            expr = ParseStaticMember(tref, start, allowCalls);
                            break;
                        }

                    // A call on an arbitrary expression, such as `$f()` or `$a['k']()`, is only
                    // built when calls are allowed, so class-name contexts leave `(` for
                    // constructor arguments.
                    case Tokens.T_LPAREN when allowCalls:
                        {
                            var signature = ParseArguments();
                            expr = _factory.Call(SpanFrom(start), expr, signature, (LangElement)null);
                            break;
                        }

                    // Postfix ++/-- ends the chain at once by returning. Writable is called only
                    // for its check, which throws when the operand cannot be written.
                    case Tokens.T_INC when allowCalls:
                    case Tokens.T_DEC when allowCalls:
                        {
                            Writable(expr);
                            bool inc = Next().Kind == Tokens.T_INC;
                            return _factory.IncrementDecrement(SpanFrom(start), expr, inc, true);
                        }

                    default:
                        // A class type reference must be followed by `::`. Reaching here with one
                        // still pending means the member is absent, which is reported as expecting
                        // `::`.
                        if (expr is TypeRef)
                        {
                            throw Unexpected("'::'");
                        }

                        return expr;
                }
            }
        }

        /// <summary>After <c>-&gt;</c>: <c>name</c>, <c>$var</c>, <c>{expr}</c>; followed by <c>(args)</c> for a method call.</summary>
        LangElement ParseMember(LangElement obj, int start, bool nullsafe, bool allowCalls)
        {
            // A named member becomes a method call when `(` follows and calls are allowed,
            // otherwise a property access. The method name is built from the raw token text, with
            // no alias resolution.
            if (IsIdentifier(Current))
            {
                var name = Next();
                if (Kind == Tokens.T_LPAREN && allowCalls)
                {
                    var signature = ParseArguments();
                    var qname = new TranslatedQualifiedName(new QualifiedName(new Name(name.Text)), name.Span);
                    var call = _factory.Call(SpanFrom(start), qname, signature, obj);
                    SetNullsafe(call, nullsafe);
                    return call;
                }

                var field = _factory.Variable(SpanFrom(start), name.Text, obj, false);
                SetNullsafe(field, nullsafe);
                return field;
            }

            LangElement nameExpr;
            // Dynamic member names: `->{expr}` takes any expression, and `->$b` or `->$$b` takes a
            // simple variable. Anything else is an error.
            if (Kind == Tokens.T_LBRACE)
            {
                Next();
                nameExpr = ParseExpression();
                Expect(Tokens.T_RBRACE, "'}'");
            }
            else if (Kind == Tokens.T_VARIABLE || Kind == Tokens.T_DOLLAR)
            {
                nameExpr = ParseSimpleVariable();
            }
            else
            {
                throw Unexpected("identifier");
            }

            LangElement result;
            if (Kind == Tokens.T_LPAREN && allowCalls)
            {
                var args = ParseArguments();
                result = _factory.Call(SpanFrom(start), nameExpr, args, obj);
            }
            else
            {
                result = _factory.Variable(SpanFrom(start), nameExpr, obj);
            }

            SetNullsafe(result, nullsafe);
            return result;
        }

        static void SetNullsafe(LangElement element, bool nullsafe)
        {
            // Only variable-like nodes carry the nullsafe flag, so other node kinds are left
            // untouched.
            if (nullsafe && element is VarLikeConstructUse v)
            {
                v.IsNullSafeObjectOperation = true;
            }
        }

        /// <summary>After <c>::</c>: <c>$field</c>, <c>CONST</c>, <c>class</c>, <c>method(args)</c>, <c>{expr}</c>.</summary>
        LangElement ParseStaticMember(TypeRef tref, int start, bool allowCalls)
        {
            // `A::$f` is a static property. When `(` follows, the variable instead names the
            // method to call.
            if (Kind == Tokens.T_VARIABLE)
            {
                var v = Next();
                if (Kind == Tokens.T_LPAREN && allowCalls)
                {
                    // A::$f() calls the method named by $f
                    var nameVar = _factory.Variable(v.Span, VarName(v), null, true);
                    var args = ParseArguments();
                    return _factory.Call(SpanFrom(start), nameVar, args, tref);
                }

                return _factory.StaticVariable(SpanFrom(start), tref, new VariableName(VarName(v)), v.Span);
            }

            // `A::$$b` and `A::${expr}` name the static property through a variable or an
            // expression.
            if (Kind == Tokens.T_DOLLAR)
            {
                Next();
                LangElement nameExpr;
                if (Accept(Tokens.T_LBRACE))
                {
                    nameExpr = ParseExpression();
                    Expect(Tokens.T_RBRACE, "'}'");
                }
                else
                {
                    nameExpr = ParseSimpleVariable();
                }

                return _factory.StaticVariable(SpanFrom(start), tref, nameExpr);
            }

            // `A::{expr}` names a member through an expression: a call when `(` follows and calls
            // are allowed, otherwise a class constant with a computed name.
            if (Kind == Tokens.T_LBRACE)
            {
                Next();
                var nameExpr = ParseExpression();
                Expect(Tokens.T_RBRACE, "'}'");
                if (Kind == Tokens.T_LPAREN && allowCalls)
                {
                    var args = ParseArguments();
                    return _factory.Call(SpanFrom(start), nameExpr, args, tref);
                }

                return _factory.ClassConstUse(SpanFrom(start), tref, nameExpr);
            }

            // A plain identifier after `::` is a static method call when `(` follows, otherwise a
            // class constant.
            if (IsIdentifier(Current))
            {
                var name = Next();
                if (Kind == Tokens.T_LPAREN && allowCalls)
                {
                    var args = ParseArguments();
                    return _factory.Call(SpanFrom(start), new Name(name.Text), name.Span, args, tref);
                }

                return _factory.ClassConstUse(SpanFrom(start), tref, new Name(name.Text), name.Span);
            }

            throw Unexpected("identifier or variable");
        }

        /// <summary><c>(args)</c>, with named arguments, spread and the first-class callable <c>(...)</c>.</summary>
        CallSignature ParseArguments()
        {
            // `(...)` with nothing else is the first-class callable form, marked by the third
            // constructor argument and carrying no arguments. Peek for `)` keeps `f(...$args)` on
            // the spread path below.
            var start = Expect(Tokens.T_LPAREN, "'('").Span.Start;
            if (Kind == Tokens.T_ELLIPSIS && Peek() == Tokens.T_RPAREN)
            {
                Next();
                Next();
                return new CallSignature(EmptyArray<ActualParam>.Instance, SpanFrom(start), true);
            }

            var args = new List<ActualParam>();
            while (Kind != Tokens.T_RPAREN)
            {
                var argStart = Current.Span.Start;
                VariableNameRef? name = null;
                // An identifier directly followed by `:` is an argument name, so `f(a: 1)` is
                // named. `f(A ? b : c)` is unaffected, because `?` follows the identifier there.
                if (IsIdentifier(Current) && Peek() == Tokens.T_COLON)
                {
                    var n = Next();
                    Next();
                    name = new VariableNameRef(n.Span, n.Text);
                }

                var flags = ActualParam.Flags.Default;
                // A leading `...` marks the argument for unpacking; the code accepts it after a
                // name as well.
                if (Accept(Tokens.T_ELLIPSIS))
                {
                    flags |= ActualParam.Flags.IsUnpack;
                }

                var value = ParseExpression();
                args.Add(_factory.ActualParameter(SpanFrom(argStart), value, flags, name));
                // Arguments continue only after a comma, and a trailing comma before `)` is
                // accepted by the loop condition.
                if (!Accept(Tokens.T_COMMA))
                {
                    break;
                }
            }

            Expect(Tokens.T_RPAREN, "')'");
            return new CallSignature(args, SpanFrom(start));
        }

        /// <summary>Items of <c>[...]</c> or <c>array(...)</c>.</summary>
        List<ArrayItem> ParseArrayItems(Tokens end)
        {
            var items = new List<ArrayItem>();
            // The loop stops at the end token or EOF without consuming it; the caller must Expect
            // the closer.
            while (Kind != end && Kind != Tokens.EOF)
            {
                // A comma where an item should start records a null hole. So `[1,,2]` gives [1,
                // null, 2] and `[, $b]` gives [null, $b], while a trailing comma in `[1,]` adds no
                // hole because the loop then sees the end token.
                if (Kind == Tokens.T_COMMA)
                {
                    // skipped position, list([, $b])
                    Next();
                    items.Add(null);
                    continue;
                }

                items.Add(ParseArrayItem());
                if (!Accept(Tokens.T_COMMA))
                {
                    break;
                }
            }

            return items;
        }

        ArrayItem ParseArrayItem()
        {
            var start = Current.Span.Start;
            // `...expr` is a spread item with no key.
            if (Accept(Tokens.T_ELLIPSIS))
            {
                var spread = ParseExpression();
                return _factory.ArrayItemSpread(SpanFrom(start), spread);
            }

            // A by-reference item without a key reads its target with ParseUnary instead of
            // ParseExpression, so no binary operator is absorbed into the reference target.
            if (Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG))
            {
                var refValue = ParseUnary();
                return _factory.ArrayItemRef(SpanFrom(start), null, refValue);
            }

            // A nested list(...) is read as a destructuring target at once. Any other item starts
            // as an expression, which becomes the key if `=>` follows.
            var first = Kind == Tokens.T_LIST ? ParseListTarget() : ParseExpression();
            if (Accept(Tokens.T_DOUBLE_ARROW))
            {
                if (Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG))
                {
                    var refValue = ParseUnary();
                    return _factory.ArrayItemRef(SpanFrom(start), first, refValue);
                }

                var value = Kind == Tokens.T_LIST ? ParseListTarget() : ParseExpression();
                return _factory.ArrayItemValue(SpanFrom(start), first, value);
            }

            // Without `=>` the single expression is the value and the key is null.
            return _factory.ArrayItemValue(SpanFrom(start), null, first);
        }

        /// <summary><c>list(...)</c> or <c>[...]</c> as the target of a destructuring.</summary>
        LangElement ParseListTarget()
        {
            var start = Current.Span.Start;
            // Handles both list(...) and the short `[...]` form, reading items with the same
            // routine and marking which syntax was used.
            if (Accept(Tokens.T_LIST))
            {
                Expect(Tokens.T_LPAREN, "'('");
                var items = ParseArrayItems(Tokens.T_RPAREN);
                Expect(Tokens.T_RPAREN, "')'");
                return _factory.List(SpanFrom(start), ConvertNestedLists(items), false);
            }

            Expect(Tokens.T_LBRACKET, "'['");
            var shortItems = ParseArrayItems(Tokens.T_RBRACKET);
            Expect(Tokens.T_RBRACKET, "']'");
            return _factory.List(SpanFrom(start), ConvertNestedLists(shortItems), true);
        }

        /// <summary>Nested arrays in a destructuring target are lists too.</summary>
        List<ArrayItem> ConvertNestedLists(List<ArrayItem> items)
        {
            // Replaces, in place, every item whose value is an array literal with a list node. The
            // item's index, by-ref flag and short-syntax flag are kept, and nested arrays are
            // converted recursively on a copy of their items. Null holes are skipped. For `[[$a,
            // $b], $c] = $x` the first item's value becomes a list.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item != null && item.Value is ArrayEx nested && nested.Operation == Operations.Array)
                {
                    var list = _factory.List(nested.Span, ConvertNestedLists(new List<ArrayItem>(nested.Items)), nested.IsShortSyntax);
                    items[i] = item.IsByRef
                        ? _factory.ArrayItemRef(item.Span, item.Index, list)
                        : _factory.ArrayItemValue(item.Span, item.Index, list);
                }
            }

            return items;
        }

        /// <summary><c>new A(args)</c>, <c>new class(args) { }</c>, <c>new $x</c>.</summary>
        LangElement ParseNew()
        {
            var start = Next().Span.Start; // new
            CallSignature signature;
            TypeRef tref;

            // `&&` binds tighter than `||`, so readonly, final and abstract only start an
            // anonymous class when class follows. `new class` and `new #[...]` always do.
            if (Kind == Tokens.T_CLASS || Kind == Tokens.T_ATTRIBUTE || (Kind == Tokens.T_READONLY || Kind == Tokens.T_FINAL || Kind == Tokens.T_ABSTRACT) && Peek() == Tokens.T_CLASS)
            {
                var attributes = Kind == Tokens.T_ATTRIBUTE ? ParseAttributes() : null;
                // ParseAnonymousClass returns the class as a type reference and hands back its
                // constructor arguments through the out parameter.
                tref = ParseAnonymousClass(start, attributes, out signature);
                return _factory.New(SpanFrom(start), tref, signature.Parameters, signature.Span);
            }

            tref = ParseClassNameReference();
            // Without parentheses the argument list is empty and its span is Span.Invalid. Later
            // code uses that validity to tell whether parentheses were written.
            signature = Kind == Tokens.T_LPAREN ? ParseArguments() : new CallSignature(EmptyArray<ActualParam>.Instance, Span.Invalid);
            var newEx = _factory.New(SpanFrom(start), tref, signature.Parameters, signature.Span);

            // PHP 8.4: new A()->m()
            if (signature.Span.IsValid && (Kind == Tokens.T_OBJECT_OPERATOR || Kind == Tokens.T_NULLSAFE_OBJECT_OPERATOR || Kind == Tokens.T_DOUBLE_COLON || Kind == Tokens.T_LBRACKET))
            {
                // Dereferencing straight after `new` is continued only when argument parentheses
                // were written, so `new A->b` is not chained. A following `(` is not in the
                // accepted set, so `new A()()` stops here.
                return ParsePostfix(newEx, start);
            }

            return newEx;
        }

        /// <summary><c>match (value) { a, b =&gt; x, default =&gt; y }</c></summary>
        LangElement ParseMatch()
        {
            // Arms are separated by commas. A default arm has null conditions, and an optional
            // comma right after default is skipped. `match ($x) {}` yields no arms.
            var start = Next().Span.Start; // match
            var (value, _) = ParseParenthesized();
            Expect(Tokens.T_LBRACE, "'{'");
            var arms = new List<MatchArm>();
            while (Kind != Tokens.T_RBRACE && Kind != Tokens.EOF)
            {
                var armStart = Current.Span.Start;
                List<LangElement> conditions = null;
                if (Kind == Tokens.T_DEFAULT)
                {
                    Next();
                    Accept(Tokens.T_COMMA);
                }
                else
                {
                    conditions = new List<LangElement>();
                    do
                    {
                        // A `=>` right after a comma ends the condition list, so `a, b, => x`
                        // accepts the trailing comma.
                        if (Kind == Tokens.T_DOUBLE_ARROW)
                        {
                            break; // trailing comma
                        }

                        conditions.Add(ParseExpression());
                    }
                    while (Accept(Tokens.T_COMMA));
                }

                Expect(Tokens.T_DOUBLE_ARROW, "'=>'");
                var result = ParseExpression();
                arms.Add(_factory.MatchArm(SpanFrom(armStart), conditions, result));
                // Arms continue only after a comma, and a trailing comma before `}` is accepted by
                // the loop condition.
                if (!Accept(Tokens.T_COMMA))
                {
                    break;
                }
            }

            Expect(Tokens.T_RBRACE, "'}'");
            return _factory.Match(SpanFrom(start), value, arms);
        }

        /// <summary>
        /// <c>"a $b {$c}"</c>, heredoc, or backquotes: the pieces concatenated, or a single string literal
        /// when there is no variable.
        /// </summary>
        LangElement ParseInterpolated(Tokens open, Tokens close)
        {
            // The opener is consumed first; parts are then collected until the matching closer or
            // EOF.
            var openToken = Next();
            var start = openToken.Span.Start;
            var parts = new List<LangElement>();
            while (Kind != close && Kind != Tokens.EOF)
            {
                var partStart = Current.Span.Start;
                switch (Kind)
                {
                    case Tokens.T_ENCAPSED_AND_WHITESPACE:
                        {
                            var t = Next();
                            // Literal text takes the lexer's decoded value when present, otherwise
                            // the raw text.
                            parts.Add(_factory.Literal(t.Span, (object)(t.Value.String ?? t.Text), t.Text.AsSpan()));
                            break;
                        }

                    case Tokens.T_VARIABLE:
                        {
                            var v = Next();
                            LangElement variable = _factory.Variable(v.Span, VarName(v), null, true);
                            // A simple variable may carry one index. The index is another
                            // variable, a possibly negative number, or any other token used as a
                            // string key, as in `"$a[key]"`.
                            if (Kind == Tokens.T_LBRACKET)
                            {
                                // "$a[0]", "$a[key]", "$a[$i]"
                                Next();
                                LangElement index;
                                var it = Current;
                                if (it.Kind == Tokens.T_VARIABLE)
                                {
                                    Next();
                                    index = _factory.Variable(it.Span, VarName(it), null, true);
                                }
                                else if (it.Kind == Tokens.T_MINUS && Peek() == Tokens.T_NUM_STRING)
                                {
                                    Next();
                                    var num = Next();
                                    // `"$a[-3]"` arrives as a minus token and the digits, giving
                                    // the long -3 spanning from the minus. Digits that do not fit
                                    // a long stay a string, kept with their minus sign.
                                    index = long.TryParse("-" + num.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var neg)
                                        ? _factory.Literal(SpanFrom(it.Span.Start), neg, ("-" + num.Text).AsSpan())
                                        : _factory.Literal(SpanFrom(it.Span.Start), (object)("-" + num.Text), ("-" + num.Text).AsSpan());
                                }
                                else if (it.Kind == Tokens.T_NUM_STRING)
                                {
                                    Next();
                                    index = long.TryParse(it.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                                        ? _factory.Literal(it.Span, l, it.Text.AsSpan())
                                        : _factory.Literal(it.Span, (object)it.Text, it.Text.AsSpan());
                                }
                                else
                                {
                                    // Any other single token becomes a string key from its text,
                                    // with no further parsing.
                                    var key = Next();
                                    index = _factory.Literal(key.Span, (object)key.Text, key.Text.AsSpan());
                                }

                                Expect(Tokens.T_RBRACKET, "']'");
                                variable = _factory.ArrayItem(SpanFrom(partStart), false, variable, index);
                            }
                            else if ((Kind == Tokens.T_OBJECT_OPERATOR || Kind == Tokens.T_NULLSAFE_OBJECT_OPERATOR) && IsIdentifier(PeekToken()))
                            {
                                bool nullsafe = Next().Kind == Tokens.T_NULLSAFE_OBJECT_OPERATOR;
                                var name = Next();
                                variable = _factory.Variable(SpanFrom(partStart), name.Text, variable, false);
                                SetNullsafe(variable, nullsafe);
                            }

                            parts.Add(variable);
                            break;
                        }

                    case Tokens.T_CURLY_OPEN:
                        {
                            Next();
                            // `{$expr}` allows any expression and is kept as an EncapsedExpression
                            // tagged T_CURLY_OPEN.
                            var e = ParseExpression();
                            Expect(Tokens.T_RBRACE, "'}'");
                            parts.Add(_factory.EncapsedExpression(SpanFrom(partStart), e, Tokens.T_CURLY_OPEN));
                            break;
                        }

                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                        {
                            Next();
                            LangElement e;
                            // `${name}` and `${name[expr]}` name a variable directly; any other
                            // `${expr}` form names the variable through the expression's value.
                            if (Kind == Tokens.T_STRING_VARNAME)
                            {
                                var n = Next();
                                e = _factory.Variable(n.Span, n.Text, null, false);
                                if (Accept(Tokens.T_LBRACKET))
                                {
                                    var index = ParseExpression();
                                    Expect(Tokens.T_RBRACKET, "']'");
                                    e = _factory.ArrayItem(SpanFrom(n.Span.Start), false, e, index);
                                }
                            }
                            else
                            {
                                var nameExpr = ParseExpression();
                                e = _factory.Variable(SpanFrom(partStart), nameExpr, null);
                            }

                            Expect(Tokens.T_RBRACE, "'}'");
                            parts.Add(_factory.EncapsedExpression(SpanFrom(partStart), e, Tokens.T_DOLLAR_OPEN_CURLY_BRACES));
                            break;
                        }

                    default:
                        throw Unexpected("string content");
                }
            }

            // The closer must match the opener. For quotes and backquotes, the expected text in
            // the message is built by casting the token kind to a char.
            var closeToken = Expect(close, close == Tokens.T_END_HEREDOC ? "end of heredoc" : $"'{(char)close}'");
            var span = SpanFrom(start);
            // The content span runs from the opener's end to the closer's start; Math.Max keeps
            // its end no smaller than its start.
            var contentSpan = Span.FromBounds(openToken.Span.End, Math.Max(openToken.Span.End, closeToken.Span.Start));

            LangElement content;
            // An empty string becomes an empty literal. Heredocs use the span between their
            // labels, and other forms use the whole span.
            if (parts.Count == 0)
            {
                content = _factory.Literal(open == Tokens.T_START_HEREDOC ? contentSpan : span, (object)string.Empty, default);
            }
            else if (parts.Count == 1 && parts[0] is StringLiteral single)
            {
                content = _factory.Literal(open == Tokens.T_START_HEREDOC ? contentSpan : span, (object)single.Value, default);
            }
            else
            {
                // Mixed parts become a concatenation. Backquotes use the whole span, and double
                // quotes and heredocs use the content span.
                content = _factory.Concat(open == Tokens.T_BACKQUOTE ? span : contentSpan, parts);
            }

            // heredocs keep their labels; a double-quoted string keeps its quotes when it has
            // interpolated parts (a plain one is a literal)
            if (open == Tokens.T_START_HEREDOC || open == Tokens.T_DOUBLE_QUOTES && !(content is StringLiteral))
            {
                var encapsed = _factory.StringEncapsedExpression(span, content, open);
                // Labels are set only when the factory returns a StringEncapsedExpression. The
                // opening label drops its trailing line break, and the closing label is trimmed on
                // both sides.
                if (encapsed is EncapsedExpression.StringEncapsedExpression labels)
                {
                    labels.OpenLabel = openToken.Text.TrimEnd('\r', '\n');
                    labels.CloseLabel = closeToken.Text.Trim();
                }

                return encapsed;
            }

            // Backquote content and plain double-quoted literals return without the wrapper;
            // ParsePrimary wraps backquote content in a shell node.
            return content;
        }

        #endregion
    }
}
