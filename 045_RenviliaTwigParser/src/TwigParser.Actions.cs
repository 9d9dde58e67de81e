/*
 * Builds the Twig syntax tree one grammar reduction at a time. The shift-reduce base parser calls
 * DoAction with the number of the rule it has just reduced. Each case reads that rule's symbol
 * values from the value stack, combines them through the parser's node-building helpers, and
 * stores the result in yyval for the enclosing rule. Values travel upward in typed fields of
 * SemanticValueType (NodeList, Node, Expr, ExprList, String, StringList, NamedParamList and
 * others), so a case must read the same field that the rule producing that symbol wrote. Some
 * cases yield no value and only change parser state (escape settings, saved variables, blocks,
 * macros, templates), and later cases undo or consume that state, so those pairs must stay
 * matched.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;

namespace Renvilia.Twig.Parser
{
#pragma warning disable RCS1181, RCS1161

    /// <summary>
    /// Twig parser.
    /// </summary>
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        /// <summary>
        /// Runs the semantic action for rule number action. Numbers with no case in this switch,
        /// such as 69 and 70, do nothing here and leave yyval as the base parser set it.
        /// </summary>
        protected override void DoAction(int action)
        {
            // Depth counts down from the top of the value stack, so depth 1 is the last symbol of
            // the rule being reduced and depth n is the nth from the end. In a five-symbol rule,
            // ValueAt(5) is the first symbol and ValueAt(1) the last. Every index in the cases
            // below therefore depends on the exact symbol count of its rule, and adding a symbol
            // to a rule shifts every index to its left.
            SemanticValueType ValueAt(int depth) => value_stack.array[value_stack.top - depth].yyval;
            // Uses the same depth scheme as ValueAt but returns the span recorded for that one
            // symbol. It is used where a node needs the location of a single part rather than
            // yypos, which covers the whole rule.
            Span PositionAt(int depth) => value_stack.array[value_stack.top - depth].yypos;

            switch (action)
            {
                case 2:
                    {
                        // Passes the full statement list at depth 1 to DoDisplayBlock and stores
                        // the result as the body of _template. This is the only case in the switch
                        // that writes _template.Body.
                        _template.Body = DoDisplayBlock(yypos, ValueAt(1).NodeList);
                    }
                    break;

                case 3:
                    {
                        // Appends one statement Node to the running NodeList, so a sequence of
                        // statements grows a single list from left to right, starting from the
                        // empty list made in case 14.
                        yyval.NodeList = AddStatement(ValueAt(2).NodeList, ValueAt(1).Node);
                    }
                    break;

                case 4:
                    {
                        // An extends statement joins the same running list, but through AddExtends
                        // instead of AddStatement.
                        yyval.NodeList = AddExtends(ValueAt(2).NodeList, ValueAt(1).Node);
                    }
                    break;

                case 5:
                    {
                        // Cases 5 to 13 merge a whole NodeList into the running list with
                        // AddStatements. The block rules below (for, if, set, macro, with and
                        // others) yield lists rather than a single Node, so they cannot use
                        // AddStatement.
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 6:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 7:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 8:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 9:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 10:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 11:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 12:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 13:
                    {
                        yyval.NodeList = AddStatements(ValueAt(2).NodeList, ValueAt(1).NodeList);
                    }
                    break;

                case 14:
                    {
                        // Makes the empty, non-null starting list that cases 3 to 13 append to.
                        // Because of it, a sequence with no statements still reaches its parent as
                        // an empty list.
                        yyval.NodeList = new List<LangElement>();
                    }
                    break;

                case 15:
                    {
                        // Yields no value. It only calls BackupVariables, which pairs with the
                        // PopBackupVarable call that each of the for-loop cases 16 to 19 makes
                        // after building its loop.
                        BackupVariables();
                    }
                    break;

                case 16:
                    {
                        // For loop with neither condition nor else. The first span covers symbols
                        // 11 through 6 from the end, and the second covers the last three. The
                        // loop names are at depth 9, the iterated expression at depth 7 and the
                        // body at depth 4. The two nulls stand for the absent condition and the
                        // absent else body.
                        yyval.NodeList = ForBlock(Span.Combine(PositionAt(11), PositionAt(6)), Span.Combine(PositionAt(3), PositionAt(1)), ValueAt(9).StringList, ValueAt(7).Expr, null, ValueAt(4).NodeList, null);

                        // remove local variables
                        PopBackupVarable();
                        // Runs in all four for-loop cases, directly after PopBackupVarable, so
                        // each loop variant clears both kinds of saved state in the same order.
                        PopBlockReference();
                    }
                    break;

                case 17:
                    {
                        // Same as case 16 with a condition expression added at depth 6 and passed
                        // as the fifth argument. The extra symbols push the earlier indexes up by
                        // two: names move from 9 to 11 and the source from 7 to 9.
                        yyval.NodeList = ForBlock(Span.Combine(PositionAt(13), PositionAt(7)), Span.Combine(PositionAt(3), PositionAt(1)), ValueAt(11).StringList, ValueAt(9).Expr, ValueAt(6).Expr, ValueAt(4).NodeList, null);

                        // remove local variables
                        PopBackupVarable();
                        PopBlockReference();
                    }
                    break;

                case 18:
                    {
                        // Loop with an else body. The main body moves to depth 8 and the else body
                        // at depth 4 becomes the last argument, while the condition stays null.
                        yyval.NodeList = ForBlock(Span.Combine(PositionAt(15), PositionAt(10)), Span.Combine(PositionAt(3), PositionAt(1)), ValueAt(13).StringList, ValueAt(11).Expr, null, ValueAt(8).NodeList, ValueAt(4).NodeList);

                        // remove local variables
                        PopBackupVarable();
                        PopBlockReference();
                    }
                    break;

                case 19:
                    {
                        // Loop with both a condition at depth 10 and an else body at depth 4. This
                        // is the longest variant, so its first span starts at depth 17.
                        yyval.NodeList = ForBlock(Span.Combine(PositionAt(17), PositionAt(11)), Span.Combine(PositionAt(3), PositionAt(1)), ValueAt(15).StringList, ValueAt(13).Expr, ValueAt(10).Expr, ValueAt(8).NodeList, ValueAt(4).NodeList);

                        // remove local variables
                        PopBackupVarable();
                        PopBlockReference();
                    }
                    break;

                case 20:
                    {
                        // Keeps one elseif branch as a pair of its condition at depth 4 and its
                        // body at depth 2, until IfBlock receives the whole chain.
                        yyval.ElseIf = new Tuple<Expression, List<LangElement>>(ValueAt(4).Expr, ValueAt(2).NodeList);
                    }
                    break;

                case 21:
                    {
                        // Starts the elseif chain with a single branch. Case 22 then appends later
                        // branches, keeping them in source order.
                        yyval.ElseIfList = new List<Tuple<Expression, List<LangElement>>> { ValueAt(1).ElseIf };
                    }
                    break;

                case 22:
                    {
                        yyval.ElseIfList = AddToList(ValueAt(2).ElseIfList, ValueAt(1).ElseIf);
                    }
                    break;

                case 23:
                    {
                        // Plain if: condition at depth 6 and body at depth 4, with null for both
                        // the elseif list and the else body.
                        yyval.NodeList = IfBlock(yypos, ValueAt(6).Expr, ValueAt(4).NodeList, null, null);
                    }
                    break;

                case 24:
                    {
                        // If with else: the condition and main body move to depths 10 and 8, and
                        // the else body at depth 4 is the last argument.
                        yyval.NodeList = IfBlock(yypos, ValueAt(10).Expr, ValueAt(8).NodeList, null, ValueAt(4).NodeList);
                    }
                    break;

                case 25:
                    {
                        // If with elseif branches: the list built by cases 21 and 22 is at depth 3
                        // and is passed as the fourth argument.
                        yyval.NodeList = IfBlock(yypos, ValueAt(7).Expr, ValueAt(5).NodeList, ValueAt(3).ElseIfList, null);
                    }
                    break;

                case 26:
                    {
                        // If with elseif branches and an else body. All four parts are passed,
                        // with the list at depth 7 and the else body at depth 4.
                        yyval.NodeList = IfBlock(yypos, ValueAt(11).Expr, ValueAt(9).NodeList, ValueAt(7).ElseIfList, ValueAt(4).NodeList);
                    }
                    break;

                case 27:
                    {
                        // Yields no value. It builds a TwigTemplate named "index" from the current
                        // _template, its file path, the scanner and _lines, and registers it
                        // through AddTemplate.
                        AddTemplate(new TwigTemplate("index", _template, _template.FilePath, Scanner, _lines, null));
                    }
                    break;

                case 28:
                    {
                        // Embed receives the template expression at depth 7. It gets both the body
                        // list at depth 4 and that symbol's own span, so the embedded body keeps
                        // its location separately from yypos.
                        yyval.NodeList = Embed(yypos, ValueAt(7).Expr, PositionAt(4), ValueAt(4).NodeList);
                    }
                    break;

                case 29:
                    {
                        // The spaceless body at depth 4 is passed with the span of the whole rule.
                        yyval.NodeList = SpacelessBlock(yypos, ValueAt(4).NodeList);
                    }
                    break;

                case 30:
                    {
                        // Cases 30, 32, 34 and 36 yield no value and only call AddEscape: with the
                        // name at depth 1 here, null in case 32, the literal "1" in case 34 and
                        // _defaultEscapeLanguage in case 36. The matching cases 31, 33, 35 and 37
                        // each call RemoveEscape once.
                        AddEscape(ValueAt(1).String);
                    }
                    break;

                case 31:
                    {
                        // The block's result is just its body at depth 4, passed through
                        // unchanged.
                        yyval.NodeList = ValueAt(4).NodeList;
                        // Undoes the AddEscape from case 30. Cases 33, 35 and 37 do the same for
                        // cases 32, 34 and 36, so the number of AddEscape and RemoveEscape calls
                        // stays equal.
                        RemoveEscape();
                    }
                    break;

                case 32:
                    {
                        // Passes null as the setting, unlike case 30, which passes a name from the
                        // source.
                        AddEscape(null);
                    }
                    break;

                case 33:
                    {
                        yyval.NodeList = ValueAt(4).NodeList;
                        RemoveEscape();
                    }
                    break;

                case 34:
                    {
                        // Passes the fixed string "1" as the setting instead of a name from the
                        // source.
                        AddEscape("1");
                    }
                    break;

                case 35:
                    {
                        yyval.NodeList = ValueAt(4).NodeList;
                        RemoveEscape();
                    }
                    break;

                case 36:
                    {
                        // Uses the parser's _defaultEscapeLanguage field as the setting.
                        AddEscape(_defaultEscapeLanguage);
                    }
                    break;

                case 37:
                    {
                        yyval.NodeList = ValueAt(4).NodeList;
                        RemoveEscape();
                    }
                    break;

                case 38:
                    {
                        // Starts a list of filter names with one entry. Case 39 appends the name
                        // after each separator at depth 2.
                        yyval.StringList = new List<string> { ValueAt(1).String };
                    }
                    break;

                case 39:
                    {
                        yyval.StringList = AddToList(ValueAt(3).StringList, ValueAt(1).String);
                    }
                    break;

                case 40:
                    {
                        // Filter block: the name list at depth 6 and the body at depth 4, both
                        // passed to FilterBlock with the whole rule span.
                        yyval.NodeList = FilterBlock(yypos, ValueAt(6).StringList, ValueAt(4).NodeList);
                    }
                    break;

                case 41:
                    {
                        // With block that has no expression: only the body at depth 4 is passed.
                        yyval.NodeList = BasicWithBlock(yypos, ValueAt(4).NodeList);
                    }
                    break;

                case 42:
                    {
                        // With block with an expression at depth 6. The false flag separates it
                        // from case 43.
                        yyval.NodeList = WithBlock(yypos, ValueAt(6).Expr, ValueAt(4).NodeList, false);
                    }
                    break;

                case 43:
                    {
                        // Same as case 42, but the rule has one more symbol, so the expression
                        // sits at depth 7 and true is passed as the last argument.
                        yyval.NodeList = WithBlock(yypos, ValueAt(7).Expr, ValueAt(4).NodeList, true);
                    }
                    break;

                case 44:
                    {
                        // A multi-name list starts with two entries, the names at depths 3 and 1.
                        // For example, a, b yields ["a", "b"]. Case 45 appends further names.
                        yyval.StringList = new List<string> { ValueAt(3).String, ValueAt(1).String };
                    }
                    break;

                case 45:
                    {
                        yyval.StringList = AddToList(ValueAt(3).StringList, ValueAt(1).String);
                    }
                    break;

                case 46:
                    {
                        // A multi-value list likewise starts with two expressions, at depths 3 and
                        // 1, before case 47 appends more.
                        yyval.ExprList = new List<Expression> { ValueAt(3).Expr, ValueAt(1).Expr };
                    }
                    break;

                case 47:
                    {
                        yyval.ExprList = AddToList(ValueAt(3).ExprList, ValueAt(1).Expr);
                    }
                    break;

                case 48:
                    {
                        // Set in block form: the target name at depth 6 and the captured body at
                        // depth 4 go to SetComplex.
                        yyval.NodeList = SetComplex(yypos, ValueAt(6).String, ValueAt(4).NodeList);
                    }
                    break;

                case 49:
                    {
                        // A single assignment with name at depth 4 and value at depth 2. SingleSet
                        // returns one node, so it is wrapped in a one-item list and joins the
                        // statement list like the other block rules.
                        yyval.NodeList = new List<LangElement> { SingleSet(yypos, ValueAt(4).String, ValueAt(2).Expr) };
                    }
                    break;

                case 50:
                    {
                        // Multiple assignment: the name list at depth 4 and the expression list at
                        // depth 2 go to Set together.
                        yyval.NodeList = Set(yypos, ValueAt(4).StringList, ValueAt(2).ExprList);
                    }
                    break;

                case 51:
                    {
                        // A macro parameter without a default is stored with a null expression.
                        // Case 52 stores the name at depth 3 with its default at depth 1.
                        yyval.NamedParam = new Tuple<string, Expression>(ValueAt(1).String, null);
                    }
                    break;

                case 52:
                    {
                        yyval.NamedParam = new Tuple<string, Expression>(ValueAt(3).String, ValueAt(1).Expr);
                    }
                    break;

                case 53:
                    {
                        // Macro parameter lists start with one entry, are extended by case 54, and
                        // are unwrapped from surrounding symbols by case 55.
                        yyval.NamedParamList = new List<Tuple<string, Expression>> { ValueAt(1).NamedParam };
                    }
                    break;

                case 54:
                    {
                        yyval.NamedParamList = AddToList(ValueAt(3).NamedParamList, ValueAt(1).NamedParam);
                    }
                    break;

                case 55:
                    {
                        yyval.NamedParamList = ValueAt(2).NamedParamList;
                    }
                    break;

                case 56:
                    {
                        // Registers the macro through AddMacro. It passes the name at depth 9, a
                        // span over symbols 11 through 5, the parameter list with its own span at
                        // depth 7, and the body at depth 4.
                        AddMacro(yypos, ValueAt(9).String, Span.Combine(PositionAt(11), PositionAt(5)), ValueAt(7).NamedParamList, PositionAt(7), ValueAt(4).NodeList);
                        // The macro definition yields an empty NodeList, so nothing is added to
                        // the enclosing statement list where the macro is defined.
                        yyval.NodeList = new List<LangElement>();
                    }
                    break;

                case 57:
                    {
                        // Macro without parameters: null stands for the list and Span.Invalid for
                        // its position, and each index drops by one compared with case 56.
                        AddMacro(yypos, ValueAt(8).String, Span.Combine(PositionAt(10), PositionAt(5)), null, Span.Invalid, ValueAt(4).NodeList);
                        yyval.NodeList = new List<LangElement>();
                    }
                    break;

                case 58:
                    {
                        // Cases 58 and 59 have one more symbol between header and body than cases
                        // 56 and 57, so every index there is one larger.
                        AddMacro(yypos, ValueAt(10).String, Span.Combine(PositionAt(12), PositionAt(6)), ValueAt(8).NamedParamList, PositionAt(8), ValueAt(5).NodeList);
                        yyval.NodeList = new List<LangElement>();
                    }
                    break;

                case 59:
                    {
                        AddMacro(yypos, ValueAt(9).String, Span.Combine(PositionAt(11), PositionAt(6)), null, Span.Invalid, ValueAt(5).NodeList);
                        yyval.NodeList = new List<LangElement>();
                    }
                    break;

                case 60:
                    {
                        // Raw text is built with PositionAt(1), the span of its own token, and the
                        // new node is passed to AddDebugInfo.
                        yyval.Node = InlineHtml(PositionAt(1), ValueAt(1).String);
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 61:
                    {
                        // Cases 61, 62 and 65 pass the statement through without a debug-info
                        // call. Cases 63, 64 and 66 to 68 also call AddDebugInfo on it.
                        yyval.Node = ValueAt(1).Node;
                    }
                    break;

                case 62:
                    {
                        yyval.Node = ValueAt(1).Node;
                    }
                    break;

                case 63:
                    {
                        yyval.Node = ValueAt(1).Node;
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 64:
                    {
                        yyval.Node = ValueAt(1).Node;
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 65:
                    {
                        yyval.Node = ValueAt(1).Node;
                    }
                    break;

                case 66:
                    {
                        yyval.Node = ValueAt(1).Node;
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 67:
                    {
                        yyval.Node = ValueAt(1).Node;
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 68:
                    {
                        yyval.Node = ValueAt(1).Node;
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 71:
                    {
                        // Yields no value. It calls BackupBlock with the block name at depth 1,
                        // before case 72 builds the block.
                        BackupBlock(ValueAt(1).String);
                    }
                    break;

                case 72:
                    {
                        // NewBlock takes the name at depth 5 with that symbol's own span, and the
                        // body at depth 2.
                        yyval.Node = NewBlock(yypos, ValueAt(5).String, PositionAt(5), ValueAt(2).NodeList);
                        // Unlike most cases, this one passes yypos to AddDebugInfo explicitly
                        // along with the node.
                        AddDebugInfo(yyval.Node, yypos);
                    }
                    break;

                case 73:
                    {
                        // The expression to print is at depth 2 and goes through EscapedExpression
                        // before its debug info is recorded.
                        yyval.Node = EscapedExpression(yypos, ValueAt(2).Expr);
                        AddDebugInfo(yyval.Node);
                    }
                    break;

                case 74:
                    {
                        // Cases 74 to 76 read one, two or three names and fill the unused parts
                        // with string.Empty. GetLine(yypos) + 1 is passed as the last argument.
                        AddTrait(yypos, ValueAt(2).String, string.Empty, string.Empty, GetLine(yypos) + 1);
                    }
                    break;

                case 75:
                    {
                        AddTrait(yypos, ValueAt(4).String, ValueAt(2).String, string.Empty, GetLine(yypos) + 1);
                    }
                    break;

                case 76:
                    {
                        AddTrait(yypos, ValueAt(6).String, ValueAt(4).String, ValueAt(2).String, GetLine(yypos) + 1);
                    }
                    break;

                case 77:
                    {
                        // Extends returns a single Node, which case 4 then adds to the statement
                        // list through AddExtends.
                        yyval.Node = Extends(yypos, ValueAt(2).Expr);
                    }
                    break;

                case 78:
                    {
                        // Records the block named at depth 3, with the expression at depth 2,
                        // through AddBlock, passing -1 as the last argument.
                        AddBlock(yypos, ValueAt(3).String, ValueAt(2).Expr, -1);
                        // Replaces the tag in place with a statement that displays the block. The
                        // literal's value is the bare name and its source text is the name in
                        // single quotes, so a block named header gives the value header and the
                        // text 'header'.
                        yyval.Node = _factory.ExpressionStmt(yypos, DisplayBlock(yypos, Literal(yypos, ValueAt(3).String, $"'{ValueAt(3).String}'")));
                    }
                    break;

                case 79:
                    {
                        // Displays several blocks at once. The expression list at depth 3 is
                        // converted to an array for DisplayBlock.
                        yyval.Node = _factory.ExpressionStmt(yypos, DisplayBlock(yypos, ListUtils.CastToArray<Expression>(ValueAt(3).ExprList)));
                    }
                    break;

                case 80:
                    {
                        // The text at depth 2 is built with its own span rather than yypos.
                        yyval.Node = InlineHtml(PositionAt(2), ValueAt(2).String);
                        // The debug span is built from the end offset of the symbol at depth 1 and
                        // a length of 0. If that symbol ends at offset 14, the span starts at 14
                        // and is empty.
                        AddDebugInfo(yyval.Node, new Span(PositionAt(1).End, 0));
                    }
                    break;

                case 81:
                    {
                        // Import takes the source expression at depth 4 and the name at depth 2.
                        yyval.Node = Import(yypos, ValueAt(4).Expr, ValueAt(2).String);
                    }
                    break;

                case 82:
                    {
                        // A plain import name is paired with a null alias. Case 83 pairs the name
                        // at depth 3 with the alias at depth 1.
                        yyval.NamePair = new Tuple<string, string>(ValueAt(1).String, null);
                    }
                    break;

                case 83:
                    {
                        yyval.NamePair = new Tuple<string, string>(ValueAt(3).String, ValueAt(1).String);
                    }
                    break;

                case 84:
                    {
                        // Name-pair lists start with one pair, grow in case 85 and are unwrapped
                        // in case 86.
                        yyval.NamePairList = new List<Tuple<string, string>> { ValueAt(1).NamePair };
                    }
                    break;

                case 85:
                    {
                        yyval.NamePairList = AddToList(ValueAt(3).NamePairList, ValueAt(1).NamePair);
                    }
                    break;

                case 86:
                    {
                        yyval.NamePairList = ValueAt(2).NamePairList;
                    }
                    break;

                case 87:
                    {
                        // From takes the source expression at depth 4 and the name pairs at depth
                        // 2, plus GetLine(yypos) + 1 as the line.
                        yyval.Node = From(yypos, ValueAt(4).Expr, ValueAt(2).NamePairList, GetLine(yypos) + 1);
                    }
                    break;

                case 88:
                    {
                        // Cases 88 to 95 differ only in two boolean arguments and an optional
                        // second expression. Cases 89, 91, 93 and 95 pass true as the first flag,
                        // and cases 90, 91, 94 and 95 pass true as the second.
                        yyval.Node = Include(yypos, ValueAt(2).Expr, null, false, false);
                    }
                    break;

                case 89:
                    {
                        yyval.Node = Include(yypos, ValueAt(4).Expr, null, true, false);
                    }
                    break;

                case 90:
                    {
                        yyval.Node = Include(yypos, ValueAt(3).Expr, null, false, true);
                    }
                    break;

                case 91:
                    {
                        yyval.Node = Include(yypos, ValueAt(5).Expr, null, true, true);
                    }
                    break;

                case 92:
                    {
                        // Include with a second expression at depth 2, passed as the third
                        // argument.
                        yyval.Node = Include(yypos, ValueAt(4).Expr, ValueAt(2).Expr, false, false);
                        // Debug info is recorded for the second expression, not for the include
                        // node.
                        AddDebugInfo(ValueAt(2).Expr);
                    }
                    break;

                case 93:
                    {
                        yyval.Node = Include(yypos, ValueAt(6).Expr, ValueAt(2).Expr, true, false);
                        AddDebugInfo(ValueAt(2).Expr);
                    }
                    break;

                case 94:
                    {
                        // The extra symbol of this rule moves the second expression to depth 3 and
                        // the included expression to depth 5.
                        yyval.Node = Include(yypos, ValueAt(5).Expr, ValueAt(3).Expr, false, true);
                        AddDebugInfo(ValueAt(3).Expr);
                    }
                    break;

                case 95:
                    {
                        yyval.Node = Include(yypos, ValueAt(7).Expr, ValueAt(3).Expr, true, true);
                        AddDebugInfo(ValueAt(3).Expr);
                    }
                    break;

                case 96:
                    {
                        // The loop variable list always starts with LoopVariable ahead of the
                        // names, so a loop over item yields [LoopVariable, "item"]. LastVariables
                        // receives the list right away.
                        yyval.StringList = new List<string> { LoopVariable, ValueAt(1).String };
                        LastVariables(yyval.StringList);
                    }
                    break;

                case 97:
                    {
                        // The assignment inside the call stores the appended list in yyval before
                        // LastVariables sees it. After k, v the list is [LoopVariable, "k", "v"].
                        LastVariables(yyval.StringList = AddToList(ValueAt(3).StringList, ValueAt(1).String));
                    }
                    break;

                case 98:
                    {
                        // Argument expression lists start with one item, grow in case 99 and are
                        // unwrapped in case 100. Together with cases 46 and 47, every ExprList
                        // built in this switch starts with at least one item.
                        yyval.ExprList = new List<Expression> { ValueAt(1).Expr };
                    }
                    break;

                case 99:
                    {
                        yyval.ExprList = AddToList(ValueAt(3).ExprList, ValueAt(1).Expr);
                    }
                    break;

                case 100:
                    {
                        yyval.ExprList = ValueAt(2).ExprList;
                    }
                    break;

                case 101:
                    {
                        // An array item without a key passes null as the key. Case 102 passes the
                        // key at depth 3 and the value at depth 1.
                        yyval.Item = Item(yypos, null, ValueAt(1).Expr);
                    }
                    break;

                case 102:
                    {
                        yyval.Item = Item(yypos, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 103:
                    {
                        // Item lists start with one entry, grow in case 104 and are unwrapped in
                        // case 105.
                        yyval.ItemList = new List<ArrayItem> { ValueAt(1).Item };
                    }
                    break;

                case 104:
                    {
                        yyval.ItemList = AddToList(ValueAt(3).ItemList, ValueAt(1).Item);
                    }
                    break;

                case 105:
                    {
                        yyval.ItemList = ValueAt(2).ItemList;
                    }
                    break;

                case 106:
                    {
                        // System.Array is spelled out because Array on its own refers to the
                        // parser's Array method called on this same line. The empty array produces
                        // a literal with no items.
                        yyval.Expr = Array(yypos, System.Array.Empty<ArrayItem>());
                    }
                    break;

                case 107:
                    {
                        // A non-empty item list at depth 2 is converted to an array for Array.
                        yyval.Expr = Array(yypos, ListUtils.CastToArray<ArrayItem>(ValueAt(2).ItemList));
                    }
                    break;

                case 108:
                    {
                        // Uses the Array overload that takes the expression list directly.
                        yyval.Expr = Array(yypos, ValueAt(2).ExprList);
                    }
                    break;

                case 109:
                    {
                        yyval.Expr = Array(yypos, System.Array.Empty<ArrayItem>());
                    }
                    break;

                case 110:
                    {
                        // A positional argument is stored with string.Empty as its name. This is
                        // the same shape case 121 uses when it inserts the filtered value.
                        yyval.NamedParam = new Tuple<string, Expression>(string.Empty, ValueAt(1).Expr);
                    }
                    break;

                case 111:
                    {
                        // A named argument keeps its name at depth 3 and its value at depth 1.
                        yyval.NamedParam = new Tuple<string, Expression>(ValueAt(3).String, ValueAt(1).Expr);
                    }
                    break;

                case 112:
                    {
                        // Call argument lists start with one argument, grow in case 113 and are
                        // unwrapped in case 114.
                        yyval.NamedParamList = new List<Tuple<string, Expression>> { ValueAt(1).NamedParam };
                    }
                    break;

                case 113:
                    {
                        yyval.NamedParamList = AddToList(ValueAt(3).NamedParamList, ValueAt(1).NamedParam);
                    }
                    break;

                case 114:
                    {
                        yyval.NamedParamList = ValueAt(2).NamedParamList;
                    }
                    break;

                case 115:
                    {
                        yyval.Expr = ValueAt(1).Expr;
                    }
                    break;

                case 116:
                    {
                        yyval.Expr = TernaryOpertions(yypos, ValueAt(4).Expr, ValueAt(4).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 117:
                    {
                        // Builds an empty string literal with no span and source text of two
                        // double quotes.
                        var expr = Literal(Span.Invalid, "", "\"\"");
                        // The literal is marked with NotEscape in the same way as the other
                        // literals in this switch.
                        NotEscape(expr);
                        // The operand at depth 3 comes first and depth 1 second, and the empty
                        // literal becomes the third operand.
                        yyval.Expr = TernaryOpertions(yypos, ValueAt(3).Expr, ValueAt(1).Expr, expr);
                    }
                    break;

                case 118:
                    {
                        yyval.Expr = TernaryOpertions(yypos, ValueAt(5).Expr, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 119:
                    {
                        // Filter takes the filter name first (depth 1) and the filtered value
                        // second (depth 3), the reverse of their order in the rule.
                        yyval.Expr = Filter(yypos, ValueAt(1).String, ValueAt(3).Expr);
                    }
                    break;

                case 120:
                    {
                        // Same as case 119 with two extra symbols, so the name is at depth 3 and
                        // the value at depth 5.
                        yyval.Expr = Filter(yypos, ValueAt(3).String, ValueAt(5).Expr);
                    }
                    break;

                case 121:
                    {
                        // Mutates the argument list in place, inserting the filtered value at
                        // index 0 with an empty name. Arguments [("", 1), ("k", 2)] on value x
                        // become [("", x), ("", 1), ("k", 2)] before FormatParameters sees them.
                        ValueAt(2).NamedParamList.Insert(0, new Tuple<string, Expression>(string.Empty, ValueAt(6).Expr));
                        // The filter name at depth 4 is converted once by ConvertFilterName and
                        // used by FormatParameters to shape the list built above.
                        yyval.Expr = Filter(yypos, ValueAt(4).String, FormatParameters(ConvertFilterName(yypos, ValueAt(4).String), ValueAt(2).NamedParamList));
                    }
                    break;

                case 122:
                    {
                        // Standalone filter without arguments: the name at depth 3 and null for
                        // the parameters.
                        yyval.Expr = StandaloneFilter(yypos, ValueAt(3).String, null);
                    }
                    break;

                case 123:
                    {
                        // Here the name goes through ConvertFunctionName rather than
                        // ConvertFilterName before the arguments are formatted.
                        yyval.Expr = StandaloneFilter(yypos, ValueAt(4).String, FormatParameters(ConvertFunctionName(yypos, ValueAt(4).String), ValueAt(2).NamedParamList));
                    }
                    break;

                case 124:
                    {
                        // Binary cases take the left operand at depth 3 and the right at depth 1,
                        // with the operator symbol between them at depth 2.
                        yyval.Expr = BinaryOperation(yypos, Operations.Pow, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 125:
                    {
                        // Cases 125 to 128 use dedicated helpers instead of BinaryOperation, but
                        // keep the same left and right depths.
                        yyval.Expr = RoundDivOperation(yypos, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 126:
                    {
                        yyval.Expr = RangeOperation(yypos, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 127:
                    {
                        yyval.Expr = CoalesceOperation(yypos, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 128:
                    {
                        yyval.Expr = InFilter(yypos, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 129:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.LessThanOrEqual, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 130:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.GreaterThanOrEqual, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 131:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.NotEqual, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 132:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Equal, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 133:
                    {
                        // Matches keeps the left-then-right depth order of the other binary cases.
                        yyval.Expr = Matches(yypos, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 134:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Or, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 135:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.BitXor, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 136:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.BitAnd, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 137:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.BitOr, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 138:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.And, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 139:
                    {
                        // EndsStartsWith serves both tests, and the last flag picks one: true
                        // here, false in case 140.
                        yyval.Expr = EndsStartsWith(yypos, ValueAt(3).Expr, ValueAt(1).Expr, true);
                    }
                    break;

                case 140:
                    {
                        yyval.Expr = EndsStartsWith(yypos, ValueAt(3).Expr, ValueAt(1).Expr, false);
                    }
                    break;

                case 141:
                    {
                        // The negated membership test wraps the InFilter node from case 128 in
                        // Negation rather than using its own helper.
                        yyval.Expr = Negation(yypos, InFilter(yypos, ValueAt(3).Expr, ValueAt(1).Expr));
                    }
                    break;

                case 142:
                    {
                        // The Identical operands are passed as depth 1 then depth 3, the reverse
                        // of the other binary cases.
                        yyval.Expr = BinaryOperation(yypos, Operations.Identical, ValueAt(1).Expr, ValueAt(3).Expr);
                    }
                    break;

                case 143:
                    {
                        yyval.Expr = Negation(yypos, BinaryOperation(yypos, Operations.Identical, ValueAt(1).Expr, ValueAt(3).Expr));
                    }
                    break;

                case 144:
                    {
                        // The null test is built as an Identical comparison between a null literal
                        // and the value at depth 3.
                        yyval.Expr = BinaryOperation(yypos, Operations.Identical, Literal(yypos, null, "null"), ValueAt(3).Expr);
                    }
                    break;

                case 145:
                    {
                        yyval.Expr = Negation(yypos, BinaryOperation(yypos, Operations.Identical, Literal(yypos, null, "null"), ValueAt(3).Expr));
                    }
                    break;

                case 146:
                    {
                        // OddEven serves both tests, with true here and in case 147 and false in
                        // cases 148 and 149. The negated cases wrap the same node in Negation.
                        yyval.Expr = OddEven(yypos, ValueAt(3).Expr, true);
                    }
                    break;

                case 147:
                    {
                        yyval.Expr = Negation(yypos, OddEven(yypos, ValueAt(3).Expr, true));
                    }
                    break;

                case 148:
                    {
                        yyval.Expr = OddEven(yypos, ValueAt(3).Expr, false);
                    }
                    break;

                case 149:
                    {
                        yyval.Expr = Negation(yypos, OddEven(yypos, ValueAt(3).Expr, false));
                    }
                    break;

                case 150:
                    {
                        // SetProperty<bool>(false) is applied to the node that becomes yyval.Expr.
                        yyval.Expr = Defined(yypos, ValueAt(3).Expr);
                        yyval.Expr.SetProperty<bool>(false);
                    }
                    break;

                case 151:
                    {
                        // !defined
                        yyval.Expr = Negation(yypos, Defined(yypos, ValueAt(3).Expr));
                        // In the negated forms the property is set on the Negation node, not on
                        // the inner Defined node.
                        yyval.Expr.SetProperty<bool>(false);
                    }
                    break;

                case 152:
                    {
                        // BlockDefined receives the whole expression list at depth 4. The negated
                        // form in case 153 again sets the property on the outer node.
                        yyval.Expr = BlockDefined(yypos, ValueAt(4).ExprList);
                        yyval.Expr.SetProperty<bool>(false);
                    }
                    break;

                case 153:
                    {
                        yyval.Expr = Negation(yypos, BlockDefined(yypos, ValueAt(4).ExprList));
                        yyval.Expr.SetProperty<bool>(false);
                    }
                    break;

                case 154:
                    {
                        // Only the first argument in the list is used. Index 0 exists because the
                        // list-building cases begin every ExprList with an item.
                        yyval.Expr = BinaryOperation(yypos, Operations.Identical, ValueAt(7).Expr, ValueAt(2).ExprList[0]);
                    }
                    break;

                case 155:
                    {
                        yyval.Expr = Negation(yypos, BinaryOperation(yypos, Operations.Identical, ValueAt(7).Expr, ValueAt(2).ExprList[0]));
                    }
                    break;

                case 156:
                    {
                        // DivisibleBy takes the tested value at depth 7 and the first argument at
                        // depth 2, and case 157 negates it.
                        yyval.Expr = DivisibleBy(yypos, ValueAt(7).Expr, ValueAt(2).ExprList[0]);
                    }
                    break;

                case 157:
                    {
                        yyval.Expr = Negation(yypos, DivisibleBy(yypos, ValueAt(7).Expr, ValueAt(2).ExprList[0]));
                    }
                    break;

                case 158:
                    {
                        // The second argument is optional: a two-item list passes its second item,
                        // and a one-item list passes null.
                        yyval.Expr = Constant(yypos, ValueAt(6).Expr, ValueAt(2).ExprList[0], ValueAt(2).ExprList.Count > 1 ? ValueAt(2).ExprList[1] : null);
                    }
                    break;

                case 159:
                    {
                        yyval.Expr = Negation(yypos, Constant(yypos, ValueAt(6).Expr, ValueAt(2).ExprList[0], ValueAt(2).ExprList.Count > 1 ? ValueAt(2).ExprList[1] : null));
                    }
                    break;

                case 160:
                    {
                        // Cases 160 to 163 each wrap a single operand at depth 3, with the negated
                        // forms using Negation.
                        yyval.Expr = Empty(yypos, ValueAt(3).Expr);
                    }
                    break;

                case 161:
                    {
                        yyval.Expr = Negation(yypos, Empty(yypos, ValueAt(3).Expr));
                    }
                    break;

                case 162:
                    {
                        yyval.Expr = Iterable(yypos, ValueAt(3).Expr);
                    }
                    break;

                case 163:
                    {
                        yyval.Expr = Negation(yypos, Iterable(yypos, ValueAt(3).Expr));
                    }
                    break;

                case 164:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.LessThan, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 165:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.GreaterThan, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 166:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Concat, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 167:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Sub, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 168:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Add, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 169:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Mod, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 170:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Div, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 171:
                    {
                        yyval.Expr = BinaryOperation(yypos, Operations.Mul, ValueAt(3).Expr, ValueAt(1).Expr);
                    }
                    break;

                case 172:
                    {
                        // Unary cases 172 to 174 read their operand at depth 1, directly after the
                        // operator.
                        yyval.Expr = UnaryOperation(yypos, Operations.Minus, ValueAt(1).Expr);
                    }
                    break;

                case 173:
                    {
                        yyval.Expr = UnaryOperation(yypos, Operations.Plus, ValueAt(1).Expr);
                    }
                    break;

                case 174:
                    {
                        yyval.Expr = UnaryOperation(yypos, Operations.LogicNegation, ValueAt(1).Expr);
                    }
                    break;

                case 175:
                    {
                        // Method call without arguments: the object at depth 5, the name at depth
                        // 3 and null arguments, marked AttributeType.method.
                        yyval.Expr = Subscript(yypos, ValueAt(5).Expr, ValueAt(3).String, null, AttributeType.method, false, false);
                    }
                    break;

                case 176:
                    {
                        // Method call with arguments: the list at depth 2 shifts the object to
                        // depth 6 and the name to depth 4.
                        yyval.Expr = Subscript(yypos, ValueAt(6).Expr, ValueAt(4).String, ValueAt(2).ExprList, AttributeType.method, false, false);
                    }
                    break;

                case 177:
                    {
                        // Attribute access by name, marked AttributeType.none.
                        yyval.Expr = Subscript(yypos, ValueAt(3).Expr, ValueAt(1).String, null, AttributeType.none, false, false);
                    }
                    break;

                case 178:
                    {
                        // A numeric attribute is cast from double to int, which truncates toward
                        // zero, so 2.9 becomes 2.
                        yyval.Expr = Subscript(yypos, ValueAt(3).Expr, (int)ValueAt(1).Double, null, AttributeType.none, false, false);
                    }
                    break;

                case 179:
                    {
                        // Bracket access passes the index expression at depth 2 and is marked
                        // AttributeType.array.
                        yyval.Expr = Subscript(yypos, ValueAt(4).Expr, ValueAt(2).Expr, null, AttributeType.array, false, false);
                    }
                    break;

                case 180:
                    {
                        yyval.Expr = ValueAt(1).Expr;
                    }
                    break;

                case 181:
                    {
                        // Wraps the inner expression at depth 2 as parenthesised with T_LPAREN.
                        // The result is cast back to Expression so it fits the Expr field.
                        yyval.Expr = (Expression)_factory.EncapsedExpression(yypos, ValueAt(2).Expr, Tokens.T_LPAREN);
                    }
                    break;

                case 182:
                    {
                        // Slice syntax becomes a call to the slice filter with three positional
                        // arguments: the value at depth 6, the start at depth 4 and the length at
                        // depth 2.
                        yyval.Expr = Filter(yypos, "slice", FormatParameters(ConvertFilterName(yypos, "slice"), new List<Tuple<string, Expression>>
                            {
                                new Tuple<string, Expression>(string.Empty, ValueAt(6).Expr),
                                new Tuple<string, Expression>(string.Empty, ValueAt(4).Expr),
                                new Tuple<string, Expression>(string.Empty, ValueAt(2).Expr)
                            }));
                    }
                    break;

                case 183:
                    {
                        // With no length given, a null literal placed at the depth-2 symbol stands
                        // in as the third argument.
                        yyval.Expr = Filter(yypos, "slice", FormatParameters(ConvertFilterName(yypos, "slice"), new List<Tuple<string, Expression>>
                            {
                                new Tuple<string, Expression>(string.Empty, ValueAt(5).Expr),
                                new Tuple<string, Expression>(string.Empty, ValueAt(3).Expr),
                                new Tuple<string, Expression>(string.Empty, Literal(PositionAt(2), null, "null"))
                            }));
                    }
                    break;

                case 184:
                    {
                        // With no start given, a literal 0 placed at the depth-3 symbol stands in
                        // as the second argument.
                        yyval.Expr = Filter(yypos, "slice", FormatParameters(ConvertFilterName(yypos, "slice"), new List<Tuple<string, Expression>>
                            {
                                new Tuple<string, Expression>(string.Empty, ValueAt(5).Expr),
                                new Tuple<string, Expression>(string.Empty, Literal(PositionAt(3), 0, "0")),
                                new Tuple<string, Expression>(string.Empty, ValueAt(2).Expr)
                            }));
                    }
                    break;

                case 185:
                    {
                        yyval.Expr = ValueAt(1).Expr;
                    }
                    break;

                case 186:
                    {
                        yyval.Expr = ValueAt(1).Expr;
                    }
                    break;

                case 187:
                    {
                        // Cases 187 to 195 pass a string through unchanged, so several token kinds
                        // can serve where a name is expected.
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 188:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 189:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 190:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 191:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 192:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 193:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 194:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 195:
                    {
                        yyval.String = ValueAt(1).String;
                    }
                    break;

                case 196:
                    {
                        // Cases 196 to 203 each build a name node and record its debug info. The
                        // reserved names in cases 204 to 206 do not call AddDebugInfo.
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 197:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 198:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 199:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 200:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 201:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 202:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 203:
                    {
                        yyval.Expr = Name(yypos, ValueAt(1).String);
                        AddDebugInfo(yyval.Expr);
                    }
                    break;

                case 204:
                    {
                        yyval.Expr = ReservedName(yypos, ValueAt(1).String);
                    }
                    break;

                case 205:
                    {
                        yyval.Expr = ReservedName(yypos, ValueAt(1).String);
                    }
                    break;

                case 206:
                    {
                        yyval.Expr = ReservedName(yypos, ValueAt(1).String);
                    }
                    break;

                case 207:
                    {
                        // The true, false and null literals pair a runtime value with its source
                        // text and are marked NotEscape.
                        yyval.Expr = Literal(yypos, true, "true");
                        NotEscape(yyval.Expr);
                    }
                    break;

                case 208:
                    {
                        yyval.Expr = Literal(yypos, false, "false");
                        NotEscape(yyval.Expr);
                    }
                    break;

                case 209:
                    {
                        yyval.Expr = Literal(yypos, null, "null");
                        NotEscape(yyval.Expr);
                    }
                    break;

                case 210:
                    {
                        // Formats with the invariant culture so the text always uses a dot as the
                        // decimal separator, for example 1.5 rather than 1,5.
                        yyval.Expr = Literal(yypos, ValueAt(1).Double, ValueAt(1).Double.ToString(CultureInfo.InvariantCulture));
                        NotEscape(yyval.Expr);
                    }
                    break;

                case 211:
                    {
                        yyval.Expr = ValueAt(1).Expr;
                    }
                    break;

                case 212:
                    {
                        yyval.Expr = ValueAt(1).Expr;
                    }
                    break;

                case 213:
                    {
                        // String literals go through StringLiteral and are also marked NotEscape.
                        yyval.Expr = StringLiteral(yypos, ValueAt(1).String);
                        NotEscape(yyval.Expr);
                    }
                    break;

                case 214:
                    {
                        // Interpolate receives the expressions at depths 4 and 2 and null for the
                        // optional string. Case 215 passes the string at depth 1.
                        yyval.Expr = Interpolate(yypos, ValueAt(4).Expr, ValueAt(2).Expr, null);
                    }
                    break;

                case 215:
                    {
                        yyval.Expr = Interpolate(yypos, ValueAt(5).Expr, ValueAt(3).Expr, ValueAt(1).String);
                    }
                    break;

                case 216:
                    {
                        // Produces a null literal marked NotEscape, the same node that case 209
                        // builds.
                        yyval.Expr = Literal(yypos, null, "null");
                        NotEscape(yyval.Expr);
                    }
                    break;
            }
        }
    }

#pragma warning restore RCS1181, RCS1161
}
