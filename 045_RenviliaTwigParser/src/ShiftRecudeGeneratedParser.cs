/*
 * Builds PHP syntax-tree pieces for a Twig template parser and supplies two token filters for its
 * lexer. The partial TwigParser methods share mutable parser state: `_template` holds the
 * parent-template load and display parts, `_nestedBlockPosition` with `_blockName` tracks the
 * block being parsed, and `_variables` with `_blockReferences` form parallel scope stacks.
 * BackupBlock must run before the matching NewBlock, and AddExtends builds the list shape that
 * DoDisplayBlock later detects. ClassificationLexer folds Twig token kinds into operator, keyword,
 * punctuation and text categories. CompliantTwigLexer hides comment, whitespace, line-marker and
 * string delimiter tokens from the parser while recording comments and line markers in side lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Errors;
using System.Runtime;
using Renvilia.PHP.Utilities;
using Renvilia.Twig.Parser.Ast;
using Renvilia.Twig.Parser.Errors;



namespace Renvilia.Twig.Parser
{
    #region TwigParser

    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        private enum AttributeType
        {
            method,
            array,
            any,
            none
        };

        #region Templates

        /// <summary>
        /// Changes the caller's list in place and returns that same list: it adds `ob_start` at the
        /// front and, at the end, echoes `trim(preg_replace('/&gt;\s+&lt;/', '&gt;&lt;',
        /// ob_get_clean()))`. Whitespace between a closing `&gt;` and the next `&lt;` in the
        /// buffered output is therefore removed; "a&lt;/b&gt;\n  &lt;i&gt;" becomes
        /// "a&lt;/b&gt;&lt;i&gt;".
        /// </summary>
        private List<LangElement> SpacelessBlock(Span position, List<LangElement> content)
        {
            var start = _factory.ExpressionStmt(position,Call(position, "ob_start"));
            // Only the opening `ob_start` statement gets debug info; the trailing echo is built
            // with Span.Invalid throughout.
            AddDebugInfo(start);
            content.Insert(0, start);
            content.Add(Echo(Span.Invalid, Call(Span.Invalid,
                "trim", null,
                Param(Span.Invalid, Call(Span.Invalid,
                    "preg_replace", null,
                    Param(Span.Invalid, Literal(Span.Invalid, "/>\\s+</", @"'/>\s+</'")),
                    Param(Span.Invalid, Literal(Span.Invalid, "><", "'><'")),
                    Param(Span.Invalid, Call(Span.Invalid,
                        "ob_get_clean"
                    ))
                ))
            )));
            return content;
        }

        /// <summary>
        /// Builds a `hasBlock` call where parameters[0] is the block name and parameters[1] is the
        /// template to load; the context variable is always passed as the third argument.
        /// </summary>
        private Expression BlockDefined(Span position, List<Expression> parameters)
        {

            // With fewer than two parameters, an error carrying the actual count is reported, and
            // the same call shape is still returned with null literals, so the parser keeps a
            // usable expression.
            if (parameters.Count < 2)
            {
                _errors.Error(position, Errors.Errors.BlockDefinedParameters, parameters.Count.ToString());
                return Call(position, "hasBlock",
                    LoadTemplate(position, Literal(Span.Invalid, null, "null"), GetLine(position) + 1),
                    Param(position, Literal(Span.Invalid,null, "null")),
                    Param(position, ContextVariable(position))
                );
            }

            return Call(position, "hasBlock",
                LoadTemplate(position, parameters[1], GetLine(position) + 1),
                Param(position, parameters[0]),
                Param(position, ContextVariable(position))
            );
        }

        /// <summary>
        /// A string-literal parent name is loaded once into `_template.LoadParent` and its blocks
        /// are displayed directly. Any other expression is loaded inside the display call itself,
        /// LoadParent is cleared, and the indirect block display is returned.
        /// </summary>
        private LangElement Extends(Span position, Expression name)
        {

            if (name is StringLiteral)
            {
                _template.LoadParent = LoadTemplate(position, name, GetLine(position) + 1);
                AddDebugInfo (_template.LoadParent);
                _template.DisplayParent = DisplayParentBody(position, name);
                return DisplayDirectParentBlocks(position);
            }

            _template.DisplayParent = DisplayParentBody(position,
                LoadTemplate(position, name, GetLine(position) + 1));
            _template.LoadParent = null;
            return DisplayIndirectParentBlocks(position);

        }

        /// <summary>
        /// Records the template span, then checks for the list shape made by AddExtends: null, the
        /// extends statement, null, possibly followed by more statements.
        /// </summary>
        private BlockStmt DoDisplayBlock(Span position, List<LangElement> content)
        {
            _template.Position = position;
            if (content.Count >= 3 && content[0] == null && content[2] == null && TwigAstUtils.IsExtends(content[1]))
            {
                // In an extending template only echo expression statements are kept, and the
                // extends result is moved to the end. For example, [null, ext, null, echoA,
                // otherStmt] becomes [echoA, ext].
                var newContent = content.Where(c =>
                        c != null && c is ExpressionStmt && (c as ExpressionStmt).Expression is BinaryEx &&
                        ((c as ExpressionStmt).Expression as BinaryEx).Operation == Operations.Echo)
                    .ToList();
                newContent.Add(content[1]);

                var node = _factory.Block(position, newContent);
                return (BlockStmt)node;
            }

            return (BlockStmt)_factory.Block(position, content);

        }
        #endregion

        #region Blocks

        /// <summary>
        /// Requires an earlier BackupBlock, whose pushed block count is read with Peek and then
        /// removed with Pop, so nested blocks are matched last-in, first-out.
        /// </summary>
        private LangElement NewBlock(Span span, string name, Span nameSpan, List<LangElement> content)
        {
            AddBlock(span,name,content, _nestedBlockPosition.Peek());
            _nestedBlockPosition.Pop();
            // The returned statement displays the block by name. The name is emitted as a
            // single-quoted literal, so "content" becomes the source text 'content'.
            var node =  _factory.ExpressionStmt(Span.Invalid, DisplayBlock(Span.Invalid, Literal(nameSpan, name, "'" + name + "'")));
            // Clearing the name marks that no block is open any more, matching the value set by
            // BackupBlock.
            _blockName = null;
            return node;
        }

        private List<LangElement> AddStatement(List<LangElement> list, LangElement statement)
        {
            // Every appended statement resets `_parentStack` to zero before delegating to
            // AddToList.
            _parentStack = 0;
            return AddToList(list, statement);
        }

        private List<LangElement> AddStatements(List<LangElement> list, List<LangElement> statements)
        {
            _parentStack = 0;

            // Debug info is attached only to the first statement of the group.
            AddDebugInfo(statements.FirstOrDefault());

            return AddToList(list, statements);
        }

        /// <summary>
        /// An extends tag must come first. If statements were already collected, an error is
        /// reported at the first one's span, and that earlier list is discarded.
        /// </summary>
        private List<LangElement> AddExtends(List<LangElement> list, LangElement extends)
        {
            AddDebugInfo(extends);
            _parentStack = 0;
            if (list.Count > 0)
            {
                _errors.Error(list.First().Span, Errors.Errors.InvalidExtendsBlock);
            }

            // The null entries around the extends statement are the marker that DoDisplayBlock
            // tests for.
            return new List<LangElement> {null, extends, null};
        }
        #endregion

        #region Variables

        /// <summary>
        /// Stores the names that the next BackupVariables call turns into a scope entry.
        /// </summary>
        private void LastVariables(List<string> variables)
        {
            _lastVariables = variables;
        }

        private void BackupVariables()
        {
            // Pushes a dictionary keyed by each stored name, with values from Zero. LastVariables
            // must have been called first; a null list or a duplicate name makes ToDictionary
            // throw.
            _variables.Add(_lastVariables.ToDictionary(Identity, Zero));
            // Each backup also pushes `false` onto `_blockReferences`. The two lists are popped by
            // separate methods, so callers must pop both to keep them aligned.
            _blockReferences.Add(false);
        }

        private void PopBackupVarable()
        {
            // Removes the most recent scope; calling it on an empty list throws
            // ArgumentOutOfRangeException.
            _variables.RemoveAt(_variables.Count - 1);
        }

        private void PopBlockReference()
        {
            _blockReferences.RemoveAt(_blockReferences.Count - 1);
        }
        #endregion

        /// <summary>
        /// Saves the block name and the current number of template blocks, which NewBlock later
        /// uses as the insertion index for this block's content.
        /// </summary>
        private void BackupBlock(string blockName)
        {
            _blockName = blockName;
            _nestedBlockPosition.Push(_template.Blocks.Count);
        }
    }

    #endregion

    #region ClassificationLexer

    /// <summary>
    /// Wraps another token provider and changes only the token numbers that GetNextToken returns;
    /// every other member delegates to that provider.
    /// </summary>
    public class ClassificationLexer : ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates>
    {
        private readonly ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates> _provider;

        public TwigLexerState<TwigLexer.LexicalStates> CompleteState => _provider.CompleteState;

        public TwigLexer.LexicalStates InitialState => _provider.InitialState;

        public SemanticValueType TokenValue
        {
            get { return _provider.TokenValue; }
            set { _provider.TokenValue = value; }
        }

        public Span TokenPosition => _provider.TokenPosition;

        public string TokenText => _provider.TokenText;

        public ReadOnlySpan<char> TokenTextSpan => _provider.TokenTextSpan;

        public PHP.Ast.DocBlock.IDocBlock DocComment { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public int GetNextToken()
        {
            var token = (TwigTokens)_provider.GetNextToken();
            // Each listed Twig token kind is reported as one of four coarse categories, while the
            // token's text, value and position still come from the wrapped provider.
            switch (token)
            {
                case TwigTokens.PERCENT_TYPE:
                case TwigTokens.MUL_TYPE:
                case TwigTokens.PLUS_TYPE:
                case TwigTokens.MINUS_TYPE:
                case TwigTokens.SLASH_TYPE:
                case TwigTokens.LT_TYPE:
                case TwigTokens.EQ_TYPE:
                case TwigTokens.GT_TYPE:
                case TwigTokens.TILDE_TYPE:
                case TwigTokens.POWER_TYPE:
                case TwigTokens.IS_TYPE:
                case TwigTokens.DIV_ROUND_TYPE:
                case TwigTokens.SEQUENCE_TYPE:
                case TwigTokens.IN_TYPE:
                case TwigTokens.COALESCE_TYPE:
                case TwigTokens.UNINUS:
                case TwigTokens.UNIPLUS:
                case TwigTokens.NEQ_TYPE:
                case TwigTokens.EQUAL_TYPE:
                case TwigTokens.OR_TYPE:
                case TwigTokens.MATCHES_TYPE:
                case TwigTokens.B_XOR_TYPE:
                case TwigTokens.B_AND_TYPE:
                case TwigTokens.B_OR_TYPE:
                case TwigTokens.NOT_TYPE:
                case TwigTokens.AND_TYPE:
                case TwigTokens.ENDS_WITH_END_TYPE:
                case TwigTokens.STARTS_WITH_TYPE:
                case TwigTokens.NOT_IN_TYPE:
                case TwigTokens.IS_NOT_TYPE:
                    // Arithmetic, comparison, logical, bitwise and test operators, including
                    // multi-word forms such as `not in` and `is not`, all map to the operator
                    // category.
                    return (int)Tokens.T_Operator;
                case TwigTokens.TRUE_TYPE:
                case TwigTokens.FALSE_TYPE:
                case TwigTokens.NONE_TYPE:
                case TwigTokens.NULL_TYPE:
                case TwigTokens.EVEN_TYPE:
                case TwigTokens.NEG:
                case TwigTokens.CONSTANT_TYPE:
                case TwigTokens.EMPTY_TYPE:
                case TwigTokens.DIVISIBLE_TYPE:
                case TwigTokens.BY_TYPE:
                case TwigTokens.SAME_TYPE:
                case TwigTokens.AS_TYPE:
                case TwigTokens.ITERABLE_TYPE:
                case TwigTokens.SELF_TYPE:
                case TwigTokens.CONTEXT_TYPE:
                case TwigTokens.CHARSET_TYPE:
                case TwigTokens.FOR_TYPE:
                case TwigTokens.IF_TYPE:
                case TwigTokens.EXTENDS_TYPE:
                case TwigTokens.INCLUDE_TYPE:
                case TwigTokens.BLOCK_TYPE:
                case TwigTokens.USE_TYPE:
                case TwigTokens.FILTER_TYPE:
                case TwigTokens.MACRO_TYPE:
                case TwigTokens.IMPORT_TYPE:
                case TwigTokens.FROM_TYPE:
                case TwigTokens.SET_TYPE:
                case TwigTokens.SPACELESS_TYPE:
                case TwigTokens.FLUSH_TYPE:
                case TwigTokens.DO_TYPE:
                case TwigTokens.EMBED_TYPE:
                case TwigTokens.WITH_TYPE:
                case TwigTokens.AUTOESCAPE_TYPE:
                case TwigTokens.ENDFOR_TYPE:
                case TwigTokens.ENDAUTOESCAPE_TYPE:
                case TwigTokens.ENDBLOCK_TYPE:
                case TwigTokens.ONLY_TYPE:
                case TwigTokens.IGNORE_TYPE:
                case TwigTokens.MISSING_TYPE:
                case TwigTokens.ENDFILTER_TYPE:
                case TwigTokens.ENDWITH_TYPE:
                case TwigTokens.ENDSET_TYPE:
                case TwigTokens.ENDIF_TYPE:
                case TwigTokens.ENDEMBED_TYPE:
                case TwigTokens.ELSE_TYPE:
                case TwigTokens.ELSEIF_TYPE:
                case TwigTokens.ENDMACRO_TYPE:
                case TwigTokens.ENDSPACELESS_TYPE:
                case TwigTokens.DEFINED_TYPE:
                    // Literal words such as true, false and null, test names, tag names and their
                    // end tags all count as keywords.
                    return (int) Tokens.T_Keyword;
                case TwigTokens.T_LPAREN:
                case TwigTokens.T_RPAREN:
                case TwigTokens.T_COMMA:
                case TwigTokens.T_DOT:
                case TwigTokens.T_COLON:
                case TwigTokens.T_QUESTION:
                case TwigTokens.T_LBRACKET:
                case TwigTokens.T_RBRACKET:
                case TwigTokens.T_LBRACE:
                case TwigTokens.T_PIPE:
                case TwigTokens.T_RBRACE:
                    return (int) Tokens.T_Punctuation;
                // Raw template text outside tags is classified as plain text.
                case TwigTokens.RAW_TYPE:
                    return (int) Tokens.T_Text;
                // Any token not listed is passed through with its own number.
                default:
                    return (int) token;
            }
        }

        public void Initialize(TextReader reader, TwigLexerState<TwigLexer.LexicalStates> state)
        {
            _provider.Initialize(reader, state);
        }

        public void ReportError(string[] expectedTokens)
        {
            _provider.ReportError(expectedTokens);
        }

        public ClassificationLexer(ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates> provider)
        {
            _provider = provider;
        }
    }

    /// <summary>
    /// Sits between the lexer and the parser and skips tokens the grammar does not consume, keeping
    /// comments and line markers for later use.
    /// </summary>
    public class CompliantTwigLexer : ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates>
    {
        private ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates> _provider;
        /// <summary>
        /// Both side lists are cleared on Initialize, so they describe only the input currently
        /// being read.
        /// </summary>
        private List<LineBlock> _lineBlocks = new List<LineBlock>();
        private List<CommentBlock> _commentBlocks = new List<CommentBlock>();

        public CompliantTwigLexer(ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates> provider)
        {
            _provider = provider;
        }

        public void Initialize(TextReader reader, TwigLexerState<TwigLexer.LexicalStates> state)
        {
            _lineBlocks.Clear();
            _commentBlocks.Clear();
            _provider.Initialize(reader, state);
        }

        public TwigLexerState<TwigLexer.LexicalStates> CompleteState { get => _provider.CompleteState; }
        public TwigLexer.LexicalStates InitialState { get => _provider.InitialState; }

        public List<LineBlock> LineBlocks => _lineBlocks;

        /// <summary>
        /// Records where a line marker token appeared and the long value it carried; Default pairs
        /// an invalid span with zero.
        /// </summary>
        public struct LineBlock
        {
            public static readonly LineBlock Default =
                new LineBlock(PHP.Text.Span.Invalid, 0);

            public readonly PHP.Text.Span Position;

            public readonly long Line;

            public LineBlock(Span position, long line)
            {
                Position = position;
                Line = line;
            }
        }
        public List<CommentBlock> CommentBlocks => _commentBlocks;

        /// <summary>
        /// Holds a template comment's span and the string value of its token.
        /// </summary>
        public struct CommentBlock
        {
            public readonly PHP.Text.Span Position;
            public readonly string Text;

            public CommentBlock(Span position, string text)
            {
                Position = position;
                Text = text;
            }
        }

        public SemanticValueType TokenValue { get => _provider.TokenValue; set => _provider.TokenValue = value; }
        public Span TokenPosition { get => _provider.TokenPosition; }
        public string TokenText { get => _provider.TokenText; }
        public ReadOnlySpan<char> TokenTextSpan { get => _provider.TokenTextSpan; }

        public PHP.Ast.DocBlock.IDocBlock DocComment { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public int GetNextToken()
        {
            TwigTokens token;
            // Keeps reading from the provider until a token outside the skipped kinds appears, so
            // one call may use up several underlying tokens.
            while (true)
            {
                token = (TwigTokens)_provider.GetNextToken();
                switch (token)
                {
                    case TwigTokens.COMMENT_TYPE:
                        // TokenPosition and TokenValue forward to the provider, so they describe
                        // the comment token just read.
                        _commentBlocks.Add(new CommentBlock(TokenPosition, TokenValue.String));
                        continue;
                    case TwigTokens.WHITESPACE_TYPE:
                        continue;
                    case TwigTokens.BLOCK_LINE_TYPE:
                        // The line number comes from the token's Long value, not from the span.
                        _lineBlocks.Add(new LineBlock(TokenPosition, TokenValue.Long));
                        continue;
                    // Comment and string delimiter tokens are dropped without being recorded; only
                    // the comment body and the line markers are kept.
                    case TwigTokens.COMMENT_START_TYPE:
                        continue;
                    case TwigTokens.COMMENT_END_TYPE:
                        continue;
                    case TwigTokens.STRING_START_TYPE:
                        continue;
                    case TwigTokens.STRING_END_TYPE:
                        continue;
                    default:
                        return (int)token;
                }
            }
        }

        public void ReportError(string[] expectedTokens)
        {
            _provider.ReportError(expectedTokens);
        }
    }
    #endregion
}
