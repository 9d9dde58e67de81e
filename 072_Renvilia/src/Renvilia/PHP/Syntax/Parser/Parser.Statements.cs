/*
 * Turns PHP tokens into statement nodes for a recursive-descent parser, building each node through
 * the factory and reading tokens from the current position. ParseStatementInto is the entry for
 * one statement: it takes any doc comment in front of it, dispatches on the current token kind in
 * ParseStatement, and on a SyntaxErrorException hands the statement's start position to Recover so
 * parsing can go on. ParseStatementsUntil repeats that until a terminator or EOF, and blocks,
 * alternative-syntax colon blocks, switch cases and control bodies all reuse it. A shared
 * _conditionalDepth counter is raised around control bodies, try statements and switch cases and
 * lowered in finally clauses, and global constants record whether it was non-zero. A doc comment
 * that no declaration claims becomes a standalone PHPDoc statement.
 */
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    partial class Parser
    {
        #region Statements

        /// <summary>
        /// Parses one statement into <paramref name="statements"/>; on a syntax error skips to the
        /// next <c>;</c> or <c>}</c> and adds nothing.
        /// </summary>
        void ParseStatementInto(List<Statement> statements)
        {
            // Saved before anything is consumed so that Recover gets the position where the failed
            // statement began, not the position where the exception was thrown.
            var startPos = _pos;
            try
            {
                // The doc comment is read before the statement so that declarations (functions,
                // types, constants) can attach it; ParseStatement reports through docTaken whether
                // it did.
                var doc = TakeDocComment(_pos);
                var stmt = ParseStatement(doc, out bool docTaken);
                // An unclaimed doc comment is added ahead of its statement, which keeps the source
                // order of comment, then statement.
                if (doc != null && !docTaken)
                {
                    statements.Add((Statement)_factory.PHPDoc(doc.Span, doc));
                }

                // ParseStatement returns null for a close tag and for __halt_compiler, so those
                // add nothing to the list.
                if (stmt != null)
                {
                    statements.Add(stmt);
                }
            }
            catch (SyntaxErrorException)
            {
                // Both adds happen only after ParseStatement returns, so a failed statement leaves
                // neither its doc comment nor a partial node in the list.
                Recover(startPos);
            }
        }

        /// <summary>Statements up to one of the <paramref name="terminators"/>.</summary>
        List<Statement> ParseStatementsUntil(params Tokens[] terminators)
        {
            var statements = new List<Statement>();
            // EOF also ends the loop, so an unclosed block stops at the end of input. The
            // terminator itself is not consumed here; callers expect it themselves.
            while (Kind != Tokens.EOF && System.Array.IndexOf(terminators, Kind) < 0)
            {
                ParseStatementInto(statements);
            }

            // A doc comment that sits just before the terminator has no statement after it and
            // would otherwise be lost.
            AddTrailingDocComment(statements);
            return statements;
        }

        /// <summary>A doc comment at the end of a block documents no statement; it is kept as a <see cref="PHPDocStmt"/>.</summary>
        void AddTrailingDocComment(List<Statement> statements)
        {
            var doc = TakeDocComment(_pos);
            if (doc != null)
            {
                statements.Add((Statement)_factory.PHPDoc(doc.Span, doc));
            }
        }

        /// <summary><c>{ statements }</c></summary>
        BlockStmt ParseBlock()
        {
            // The span starts at the opening brace, so the block covers both braces.
            var start = Expect(Tokens.T_LBRACE, "'{'").Span.Start;
            var statements = ParseStatementsUntil(Tokens.T_RBRACE);
            ExpectClosingBrace();
            return (BlockStmt)_factory.Block(SpanFrom(start), statements);
        }

        /// <summary>A statement in a conditional context (body of a control statement).</summary>
        Statement ParseInnerStatement()
        {
            // While the depth is non-zero, constants declared in the body are marked conditional.
            // The finally clause restores the depth even when parsing throws.
            _conditionalDepth++;
            try
            {
                var list = new List<Statement>();
                var start = Current.Span.Start;
                var startPos = _pos;
                ParseStatementInto(list);
                // A single statement is returned unwrapped, so `if ($a) echo 1;` gets the echo
                // statement itself as its body.
                if (list.Count == 1)
                {
                    return list[0];
                }

                // A zero count means the statement was a close tag or recovery after an error. If
                // tokens were consumed, the empty statement spans them; otherwise it is
                // zero-length at the start.
                if (list.Count == 0)
                {
                    return (Statement)_factory.EmptyStmt(_pos != startPos ? SpanFrom(start) : new Span(start, 0));
                }

                // Two entries come from an unclaimed doc comment followed by its statement; both
                // are wrapped in one block so that the caller gets a single body.
                return (Statement)_factory.Block(SpanFrom(start), list);
            }
            finally
            {
                _conditionalDepth--;
            }
        }

        /// <summary>Body of an alternative syntax block, <c>: statements endxxx;</c>.</summary>
        Statement ParseColonBlock(Tokens endToken, params Tokens[] terminators)
        {
            // The span starts at the end of the colon, not at its start.
            var start = Expect(Tokens.T_COLON, "':'").Span.End;
            _conditionalDepth++;
            List<Statement> statements;
            try
            {
                // The caller picks the terminators; an if branch stops at elseif, else or endif,
                // while ParseEndBlock passes only its end keyword.
                statements = ParseStatementsUntil(terminators);
            }
            finally
            {
                _conditionalDepth--;
            }

            // the block ends where its closing keyword (endxxx, else, elseif) starts
            return (Statement)_factory.ColonBlock(Span.FromBounds(start, System.Math.Max(start, Current.Span.Start)), statements, endToken);
        }

        /// <summary>
        /// docTaken is set to true only in the cases that hand doc to a declaration parser (const,
        /// named function, type declaration). start is recorded before any token is consumed, so
        /// SpanFrom(start) covers the whole statement.
        /// </summary>
        Statement ParseStatement(IDocBlock doc, out bool docTaken)
        {
            docTaken = false;
            var start = Current.Span.Start;

            switch (Kind)
            {
                // A close tag ends the statement without producing a node.
                case Tokens.T_CLOSE_TAG:
                    Next();
                    return null;

                case Tokens.T_INLINE_HTML:
                    {
                        var t = Next();
                        // Uses the token's decoded string value when it has one, otherwise its raw
                        // text.
                        return (Statement)_factory.InlineHtml(t.Span, t.Value.String ?? t.Text);
                    }

                // `<?=` is handled like echo: one or more comma-separated expressions, then a
                // statement end.
                case Tokens.T_OPEN_TAG_WITH_ECHO:
                case Tokens.T_ECHO:
                    {
                        Next();
                        var args = new List<LangElement>();
                        do
                        {
                            args.Add(ParseExpression());
                        }
                        while (Accept(Tokens.T_COMMA));
                        ExpectSemicolon();
                        return (Statement)_factory.Echo(SpanFrom(start), args);
                    }

                case Tokens.T_LBRACE:
                    return ParseBlock();

                // A lone `;` becomes an empty statement covering just that token.
                case Tokens.T_SEMI:
                    Next();
                    return (Statement)_factory.EmptyStmt(SpanFrom(start));

                case Tokens.T_IF:
                    return ParseIf();

                case Tokens.T_WHILE:
                    {
                        // The keyword span is set on the node after the factory call, because the
                        // call does not take it. The `is` test skips this when the factory returns
                        // another node type.
                        var whileSpan = Next().Span;
                        var (cond, condSpan) = ParseParenthesized();
                        // A colon after the condition selects the alternative form `while (...):
                        // ... endwhile;`.
                        var body = Kind == Tokens.T_COLON
                            ? ParseEndBlock(Tokens.T_ENDWHILE)
                            : ParseInnerStatement();
                        var whileStmt = _factory.While(SpanFrom(start), cond, condSpan, body);
                        if (whileStmt is WhileStmt w) w.WhileSpan = whileSpan;
                        return (Statement)whileStmt;
                    }

                // The body comes first and the while keyword after it; that keyword's span is
                // stored on the node in the same way as for while.
                case Tokens.T_DO:
                    {
                        Next();
                        var body = ParseInnerStatement();
                        var whileSpan = Expect(Tokens.T_WHILE, "'while'").Span;
                        var (cond, condSpan) = ParseParenthesized();
                        ExpectSemicolon();
                        var doStmt = _factory.Do(SpanFrom(start), body, cond, condSpan);
                        if (doStmt is WhileStmt w) w.WhileSpan = whileSpan;
                        return (Statement)doStmt;
                    }

                case Tokens.T_FOR:
                    return ParseFor();

                case Tokens.T_FOREACH:
                    return ParseForeach();

                case Tokens.T_SWITCH:
                    return ParseSwitch();

                case Tokens.T_BREAK:
                case Tokens.T_CONTINUE:
                case Tokens.T_RETURN:
                    {
                        // The jump kind is read from the current token before Next consumes the
                        // keyword.
                        var type = Kind == Tokens.T_BREAK ? JumpStmt.Types.Break : Kind == Tokens.T_CONTINUE ? JumpStmt.Types.Continue : JumpStmt.Types.Return;
                        Next();
                        LangElement expr = null;
                        // The operand is optional. `return;` and `break;` leave expr null, as does
                        // a jump directly before `?>` or the end of input.
                        if (Kind != Tokens.T_SEMI && Kind != Tokens.T_CLOSE_TAG && Kind != Tokens.EOF)
                        {
                            expr = ParseExpression();
                        }

                        ExpectSemicolon();
                        return (Statement)_factory.Jump(SpanFrom(start), type, expr);
                    }

                case Tokens.T_GLOBAL:
                    {
                        Next();
                        var vars = new List<LangElement>();
                        do
                        {
                            vars.Add(ParseSimpleVariable());
                        }
                        while (Accept(Tokens.T_COMMA));
                        ExpectSemicolon();
                        return (Statement)_factory.Global(SpanFrom(start), vars);
                    }

                // static starts this statement only when a variable follows, so `static::make();`
                // falls through to the expression statement in the default case.
                case Tokens.T_STATIC when Peek() == Tokens.T_VARIABLE:
                    {
                        Next();
                        var vars = new List<LangElement>();
                        do
                        {
                            var v = Expect(Tokens.T_VARIABLE, "variable");
                            LangElement init = null;
                            // The initializer is optional: `static $n;` keeps init null, while
                            // `static $n = 0;` parses the expression after `=`.
                            if (Accept(Tokens.T_EQ))
                            {
                                init = ParseExpression();
                            }

                            // Each declaration's span starts at its own variable token, not at the
                            // static keyword.
                            vars.Add(_factory.StaticVarDecl(SpanFrom(v.Span.Start), new VariableName(VarName(v)), init));
                        }
                        while (Accept(Tokens.T_COMMA));
                        ExpectSemicolon();
                        return (Statement)_factory.Static(SpanFrom(start), vars);
                    }

                case Tokens.T_UNSET:
                    {
                        Next();
                        Expect(Tokens.T_LPAREN, "'('");
                        var vars = new List<LangElement>();
                        // `unset()` gives an empty list. After a comma the loop re-checks for `)`,
                        // so `unset($a,)` ends after one item.
                        while (Kind != Tokens.T_RPAREN)
                        {
                            vars.Add(Writable(ParseExpression()));
                            if (!Accept(Tokens.T_COMMA))
                            {
                                break;
                            }
                        }

                        Expect(Tokens.T_RPAREN, "')'");
                        ExpectSemicolon();
                        return (Statement)_factory.Unset(SpanFrom(start), vars);
                    }

                case Tokens.T_TRY:
                    return ParseTry();

                case Tokens.T_DECLARE:
                    return ParseDeclare();

                case Tokens.T_GOTO:
                    {
                        Next();
                        var label = ExpectIdentifier();
                        ExpectSemicolon();
                        return (Statement)_factory.Goto(SpanFrom(start), label.Text, label.Span);
                    }

                // A name directly followed by a colon is a label such as `retry:`; matching it
                // here keeps it out of the default expression case.
                case Tokens.T_STRING when Peek() == Tokens.T_COLON:
                    {
                        var label = Next();
                        Next();
                        return (Statement)_factory.Label(SpanFrom(start), label.Text, label.Span);
                    }

                case Tokens.T_CONST:
                    docTaken = true;
                    return ParseGlobalConstants(doc);

                case Tokens.T_USE:
                    return ParseUse();

                // function declares a named function only when a name that is not `(` follows,
                // directly or after `&`. `function (` and `function &(` are closures and reach the
                // default case.
                case Tokens.T_FUNCTION when IsIdentifier(PeekToken()) && Peek() != Tokens.T_LPAREN
                                          || Peek() == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG && IsIdentifier(PeekToken(2)) && Peek(2) != Tokens.T_LPAREN:
                    docTaken = true;
                    return ParseFunctionDecl(start, doc, null);

                case Tokens.T_ABSTRACT:
                case Tokens.T_FINAL:
                case Tokens.T_CLASS:
                case Tokens.T_INTERFACE:
                case Tokens.T_TRAIT:
                case Tokens.T_ENUM:
                // readonly starts a type declaration only when class, abstract or final follows
                // it; otherwise it falls to the other cases.
                case Tokens.T_READONLY when Peek() == Tokens.T_CLASS || Peek() == Tokens.T_ABSTRACT || Peek() == Tokens.T_FINAL:
                    docTaken = true;
                    return ParseTypeDecl(start, doc, null);

                // enum is matched as a contextual word only when a name follows it, as in `enum
                // Suit`.
                case Tokens.T_STRING when IsContextual("enum") && Peek() == Tokens.T_STRING:
                    docTaken = true;
                    return ParseTypeDecl(start, doc, null);

                case Tokens.T_ATTRIBUTE:
                    {
                        // Once the attributes are read, the next tokens decide between a function
                        // declaration, a type declaration and an expression whose closure carries
                        // the attributes.
                        var attributes = ParseAttributes();
                        if (Kind == Tokens.T_FUNCTION && IsIdentifier(PeekToken()) && Peek() != Tokens.T_LPAREN
                            || Kind == Tokens.T_FUNCTION && Peek() == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG && Peek(2) == Tokens.T_STRING)
                        {
                            docTaken = true;
                            return ParseFunctionDecl(start, doc, attributes);
                        }

                        if (Kind == Tokens.T_ABSTRACT || Kind == Tokens.T_FINAL || Kind == Tokens.T_CLASS || Kind == Tokens.T_INTERFACE || Kind == Tokens.T_TRAIT || Kind == Tokens.T_ENUM || Kind == Tokens.T_READONLY || IsContextual("enum"))
                        {
                            docTaken = true;
                            return ParseTypeDecl(start, doc, attributes);
                        }

                        // attributes of a closure in an expression statement
                        var expr = ParseExpressionWithAttributes(start, attributes);
                        ExpectSemicolon();
                        return (Statement)_factory.ExpressionStmt(SpanFrom(start), expr);
                    }

                // All remaining tokens up to EOF are skipped and no node is returned, so nothing
                // after `__halt_compiler` is parsed.
                case Tokens.T_HALT_COMPILER:
                    while (Kind != Tokens.EOF) Next();
                    return null;

                default:
                    {
                        // Any other token starts an expression statement that must end with a
                        // statement terminator.
                        var expr = ParseExpression();
                        ExpectSemicolon();
                        return (Statement)_factory.ExpressionStmt(SpanFrom(start), expr);
                    }
            }
        }

        /// <summary>
        /// Uses the token's decoded value, or else its text with every leading `$` removed, so
        /// `$count` gives `count`.
        /// </summary>
        static string VarName(Token t) => t.Value.String ?? t.Text.TrimStart('$');

        /// <summary><c>$x</c>, <c>$$x</c>, <c>${expr}</c>.</summary>
        LangElement ParseSimpleVariable()
        {
            var start = Current.Span.Start;
            // A plain `$x` becomes a direct variable named by VarName.
            if (Kind == Tokens.T_VARIABLE)
            {
                var t = Next();
                return _factory.Variable(t.Span, VarName(t), null, true);
            }

            // `$$x` recurses once per extra dollar, so `$$$x` nests two indirect variables around
            // `$x`. `${expr}` takes any expression between the braces as the name.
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

                return _factory.Variable(SpanFrom(start), nameExpr, null);
            }

            // Any other token cannot start a simple variable, so an exception is thrown for
            // ParseStatementInto to recover from.
            throw Unexpected("variable");
        }

        (LangElement, Span) ParseParenthesized()
        {
            // The returned span covers both parentheses, measured from the `(`.
            var start = Expect(Tokens.T_LPAREN, "'('").Span.Start;
            var expr = ParseExpression();
            Expect(Tokens.T_RPAREN, "')'");
            return (expr, SpanFrom(start));
        }

        /// <summary><c>: statements endxxx;</c></summary>
        Statement ParseEndBlock(Tokens endToken)
        {
            // The end keyword is both the block's terminator and the token expected next; it is
            // required, then a statement end.
            var block = ParseColonBlock(endToken, endToken);
            // The message is built from the token name by dropping its first two characters and
            // lowercasing the rest, so T_ENDWHILE gives 'endwhile'.
            Expect(endToken, $"'{endToken.ToString().Substring(2).ToLowerInvariant()}'");
            ExpectSemicolon();
            return block;
        }

        Statement ParseIf()
        {
            var start = Next().Span.Start; // if
            var (cond, condSpan) = ParseParenthesized();

            if (Kind == Tokens.T_COLON)
            {
                // if (): ... elseif (): ... else: ... endif;
                var branches = new List<(int start, LangElement cond, Span condSpan, Statement body)>();
                // The first colon block stops at elseif, else or endif, whichever comes first.
                var body = ParseColonBlock(Tokens.T_ENDIF, Tokens.T_ELSEIF, Tokens.T_ELSE, Tokens.T_ENDIF);
                branches.Add((start, cond, condSpan, body));
                // `else if` is treated like elseif, which lets a colon-form chain continue.
                while (Kind == Tokens.T_ELSEIF || Kind == Tokens.T_ELSE && Peek() == Tokens.T_IF)
                {
                    var branchStart = Current.Span.Start;
                    // Next returns the consumed token. If that token was else, the if after it is
                    // consumed as well before the condition.
                    if (Next().Kind == Tokens.T_ELSE) Next();
                    var (c, cs) = ParseParenthesized();
                    branches.Add((branchStart, c, cs, ParseColonBlock(Tokens.T_ENDIF, Tokens.T_ELSEIF, Tokens.T_ELSE, Tokens.T_ENDIF)));
                }

                if (Kind == Tokens.T_ELSE)
                {
                    var branchStart = Next().Span.Start;
                    // The else body stops only at endif. Its null condition and Span.Invalid mark
                    // it as the final else for BuildIf.
                    branches.Add((branchStart, null, Span.Invalid, ParseColonBlock(Tokens.T_ENDIF, Tokens.T_ENDIF)));
                }

                Expect(Tokens.T_ENDIF, "'endif'");
                ExpectSemicolon();
                // Every branch in the colon form ends at the end of the `endif;` statement.
                return BuildIf(branches, SpanFrom(start).End);
            }
            else
            {
                var branches = new List<(int start, LangElement cond, Span condSpan, Statement body)>();
                // In the brace form each body is a single inner statement, which can be a block.
                branches.Add((start, cond, condSpan, ParseInnerStatement()));
                for (; ; )
                {
                    if (Kind == Tokens.T_ELSEIF || Kind == Tokens.T_ELSE && Peek() == Tokens.T_IF)
                    {
                        var branchStart = Current.Span.Start;
                        if (Next().Kind == Tokens.T_ELSE) Next();
                        var (c, cs) = ParseParenthesized();
                        branches.Add((branchStart, c, cs, ParseInnerStatement()));
                    }
                    else if (Kind == Tokens.T_ELSE)
                    {
                        var branchStart = Next().Span.Start;
                        branches.Add((branchStart, null, Span.Invalid, ParseInnerStatement()));
                        break;
                    }
                    else
                    {
                        break;
                    }
                }

                // PrevEnd is the end of the last consumed token, which is the end of the final
                // branch's body.
                return BuildIf(branches, PrevEnd);
            }
        }

        /// <summary>Builds the if statement from its last branch backwards, as the factory takes the else part.</summary>
        Statement BuildIf(List<(int start, LangElement cond, Span condSpan, Statement body)> branches, int end)
        {
            // For if/elseif/else, the else body becomes elseOpt first. The elseif is built around
            // it, and the if wraps that; every branch spans from its own start to the shared end.
            LangElement elseOpt = null;
            int last = branches.Count - 1;
            if (branches[last].cond == null)
            {
                elseOpt = branches[last].body;
                last--;
            }

            for (int i = last; i >= 0; i--)
            {
                var b = branches[i];
                elseOpt = _factory.If(Span.FromBounds(b.start, end), b.cond, b.condSpan, b.body, elseOpt);
            }

            // the else branch starts at its keyword, as the other branches do
            if (branches[branches.Count - 1].cond == null && elseOpt is IfStmt ifStmt && ifStmt.Conditions[ifStmt.Conditions.Count - 1] is { Condition: null } elseBranch)
            {
                // This runs only when the outermost result is an IfStmt whose last condition entry
                // has a null Condition. That entry's span is moved back to the else keyword
                // recorded in branches.
                elseBranch.Span = Span.FromBounds(branches[branches.Count - 1].start, elseBranch.Span.End);
            }

            return (Statement)elseOpt;
        }

        Statement ParseFor()
        {
            var start = Next().Span.Start; // for
            Expect(Tokens.T_LPAREN, "'('");
            // Each of the three clauses may be empty, so `for (;;)` yields three empty lists.
            var init = ParseExpressionList(Tokens.T_SEMI);
            Expect(Tokens.T_SEMI, "';'");
            // The condition span is measured over the middle clause only, from its first token.
            var condStart = Current.Span.Start;
            var cond = ParseExpressionList(Tokens.T_SEMI);
            var condSpan = SpanFrom(condStart);
            Expect(Tokens.T_SEMI, "';'");
            var action = ParseExpressionList(Tokens.T_RPAREN);
            Expect(Tokens.T_RPAREN, "')'");
            var body = Kind == Tokens.T_COLON ? ParseEndBlock(Tokens.T_ENDFOR) : ParseInnerStatement();
            return (Statement)_factory.For(SpanFrom(start), init, cond, action, condSpan, body);
        }

        List<LangElement> ParseExpressionList(Tokens terminator)
        {
            var list = new List<LangElement>();
            // The list is empty when the terminator comes first; otherwise it holds at least one
            // expression, separated by commas.
            if (Kind != terminator)
            {
                do
                {
                    list.Add(ParseExpression());
                }
                while (Accept(Tokens.T_COMMA));
            }

            return list;
        }

        Statement ParseForeach()
        {
            var start = Next().Span.Start; // foreach
            Expect(Tokens.T_LPAREN, "'('");
            var enumeree = ParseExpression();
            Expect(Tokens.T_AS, "'as'");
            // The first target is the value unless `=>` follows, in which case it becomes the key.
            // `foreach ($a as $k => &$v)` gives key `$k` and the by-reference value `$v`.
            var first = ParseForeachVariable();
            ForeachVar key = null, value = first;
            if (Accept(Tokens.T_DOUBLE_ARROW))
            {
                key = first;
                value = ParseForeachVariable();
            }

            Expect(Tokens.T_RPAREN, "')'");
            var body = Kind == Tokens.T_COLON ? ParseEndBlock(Tokens.T_ENDFOREACH) : ParseInnerStatement();
            return (Statement)_factory.Foreach(SpanFrom(start), enumeree, key, value, body);
        }

        ForeachVar ParseForeachVariable()
        {
            var start = Current.Span.Start;
            // Either ampersand token kind marks the target as by-reference.
            bool alias = Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG);
            LangElement target;
            // `list(` and `[` start a destructuring target; any other token is parsed as a unary
            // expression.
            if (Kind == Tokens.T_LIST || Kind == Tokens.T_LBRACKET)
            {
                target = ParseListTarget();
            }
            else
            {
                target = ParseUnary();
            }

            return _factory.ForeachVariable(SpanFrom(start), target, alias);
        }

        Statement ParseSwitch()
        {
            var start = Next().Span.Start; // switch
            var (value, valueSpan) = ParseParenthesized();
            // The colon form must end with endswitch and a semicolon, the brace form with `}`.
            bool colon = Kind == Tokens.T_COLON;
            if (colon) Next(); else Expect(Tokens.T_LBRACE, "'{'");
            // One optional semicolon straight after the opening is skipped.
            Accept(Tokens.T_SEMI);

            var items = new List<LangElement>();
            var end = colon ? Tokens.T_ENDSWITCH : Tokens.T_RBRACE;
            while (Kind != end && Kind != Tokens.EOF)
            {
                var itemStart = Current.Span.Start;
                LangElement caseValue = null;
                if (Accept(Tokens.T_CASE))
                {
                    caseValue = ParseExpression();
                }
                else if (!Accept(Tokens.T_DEFAULT))
                {
                    throw Unexpected("'case', 'default' or '}'");
                }

                // A case label may end with `:` or with `;`.
                if (!Accept(Tokens.T_COLON) && !Accept(Tokens.T_SEMI))
                {
                    throw Unexpected("':'");
                }

                // The case body begins at the end of the label's separator.
                var bodyStart = PrevEnd;
                _conditionalDepth++;
                List<Statement> statements;
                try
                {
                    // A case body runs until the next case, default or the switch end, with the
                    // depth raised for declarations inside it.
                    statements = ParseStatementsUntil(Tokens.T_CASE, Tokens.T_DEFAULT, end);
                }
                finally
                {
                    _conditionalDepth--;
                }

                var block = _factory.Block(SpanFrom(bodyStart), statements);
                items.Add(_factory.Case(SpanFrom(itemStart), caseValue, block));
            }

            var endSpan = Expect(end, colon ? "'endswitch'" : "'}'").Span;
            if (colon) ExpectSemicolon();
            var switchStmt = _factory.Switch(SpanFrom(start), value, items);
            // The parenthesis span and closing token are set on the node after the factory call,
            // and only if the node is a SwitchStmt.
            if (switchStmt is SwitchStmt s)
            {
                s.ParenthesesSpan = valueSpan;
                s.ClosingToken = end;
                s.ClosingTokenSpan = endSpan;
            }
            return (Statement)switchStmt;
        }

        Statement ParseTry()
        {
            var start = Next().Span.Start; // try
            // The depth stays raised for the try body, every catch and the finally block.
            _conditionalDepth++;
            try
            {
                var body = ParseBlock();
                var catches = new List<LangElement>();
                while (Kind == Tokens.T_CATCH)
                {
                    var catchStart = Next().Span.Start;
                    Expect(Tokens.T_LPAREN, "'('");
                    var typeStart = Current.Span.Start;
                    var types = new List<TypeRef>();
                    // `catch (A | B $e)` collects two names into one combined type reference; a
                    // single name is used directly.
                    do
                    {
                        types.Add(ClassTypeReference(ExpectName()));
                    }
                    while (Accept(Tokens.T_PIPE));
                    var type = types.Count == 1 ? types[0] : _factory.TypeReference(SpanFrom(typeStart), types);

                    DirectVarUse variable = null;
                    // The catch variable is optional, so `catch (E)` leaves it null.
                    if (Kind == Tokens.T_VARIABLE)
                    {
                        var v = Next();
                        variable = (DirectVarUse)_factory.Variable(v.Span, VarName(v), null, true);
                    }

                    Expect(Tokens.T_RPAREN, "')'");
                    var block = ParseBlock();
                    catches.Add(_factory.Catch(SpanFrom(catchStart), type, variable, block));
                }

                LangElement finallyItem = null;
                if (Kind == Tokens.T_FINALLY)
                {
                    var finallyStart = Next().Span.Start;
                    var block = ParseBlock();
                    finallyItem = _factory.Finally(SpanFrom(finallyStart), block);
                }

                // A try needs at least one catch or a finally; a bare `try { }` is rejected.
                if (catches.Count == 0 && finallyItem == null)
                {
                    throw Unexpected("'catch' or 'finally'");
                }

                return (Statement)_factory.TryCatch(SpanFrom(start), body, catches, finallyItem);
            }
            finally
            {
                _conditionalDepth--;
            }
        }

        Token ExpectName()
        {
            // Accepts `static` as well as ordinary names.
            if (!IsName(Kind) && Kind != Tokens.T_STATIC)
            {
                throw Unexpected("name");
            }

            return Next();
        }

        Statement ParseDeclare()
        {
            var start = Next().Span.Start; // declare
            Expect(Tokens.T_LPAREN, "'('");
            var decls = new List<LangElement>();
            do
            {
                var name = ExpectIdentifier();
                Expect(Tokens.T_EQ, "'='");
                var value = ParseExpression();
                // Directives such as `ticks=1` are built as constant declarations marked
                // non-conditional and, unlike const statements, are not added to
                // _namespaceMembers.
                decls.Add(_factory.GlobalConstDecl(SpanFrom(name.Span.Start), false, new VariableNameRef(name.Span, name.Text), value));
            }
            while (Accept(Tokens.T_COMMA));
            Expect(Tokens.T_RPAREN, "')'");

            LangElement statement;
            // There are three body forms: the colon form ending with enddeclare, a bare `;` or
            // `?>` that becomes an empty statement over that token, and a single inner statement.
            if (Kind == Tokens.T_COLON)
            {
                statement = ParseEndBlock(Tokens.T_ENDDECLARE);
            }
            else if (Kind == Tokens.T_SEMI || Kind == Tokens.T_CLOSE_TAG)
            {
                var semi = Next();
                statement = _factory.EmptyStmt(semi.Span);
            }
            else
            {
                statement = ParseInnerStatement();
            }

            return (Statement)_factory.Declare(SpanFrom(start), decls, statement);
        }

        Statement ParseGlobalConstants(IDocBlock doc)
        {
            var start = Next().Span.Start; // const
            var list = new List<LangElement>();
            do
            {
                var name = ExpectIdentifier();
                Expect(Tokens.T_EQ, "'='");
                var value = ParseExpression();
                // The conditional flag is true inside any control body, so `if ($x) { const A = 1;
                // }` marks A as conditional.
                var c = (GlobalConstantDecl)_factory.GlobalConstDecl(SpanFrom(name.Span.Start), _conditionalDepth != 0, new VariableNameRef(name.Span, name.Text), value);
                // Each constant is also recorded in _namespaceMembers, not just in the statement's
                // list.
                _namespaceMembers.Add(c);
                list.Add(c);
            }
            while (Accept(Tokens.T_COMMA));
            ExpectSemicolon();

            var decl = (Statement)_factory.DeclList(SpanFrom(start), PhpMemberAttributes.None, list, null);
            // One doc comment is attached to the whole declaration list, not to each constant.
            SetDocComment(decl, doc);
            return decl;
        }

        #endregion
    }
}
