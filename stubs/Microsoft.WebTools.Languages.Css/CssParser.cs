// Stand-in: a small CSS parser in place of the web tools' one; builds the tree items the parts use.
using System.Collections.Generic;
using Microsoft.WebTools.Languages.Css.Tokens;
using Microsoft.WebTools.Languages.Css.TreeItems;
using Microsoft.WebTools.Languages.Css.TreeItems.AtDirectives;
using Microsoft.WebTools.Languages.Css.TreeItems.Comments;
using Microsoft.WebTools.Languages.Css.TreeItems.Selectors;
using Microsoft.WebTools.Languages.Css.Utilities;

namespace Microsoft.WebTools.Languages.Css.Parser
{
    public class CssParser : ICssParser
    {
        private List<CssToken> _tokens;
        private string _text;
        private int _pos;

        public StyleSheet Parse(string text, bool insertComments)
        {
            _text = text ?? string.Empty;
            _tokens = Tokenize(_text);
            _pos = 0;
            var sheet = new StyleSheet(new StringTextProvider(_text));
            while (_pos < _tokens.Count)
            {
                ParseItem item = ParseStatement(topLevel: true, insertComments);
                if (item != null)
                {
                    sheet.Children.Add(item);
                    if (item is RuleSet ruleSet && !(item is AtDirective))
                    {
                        sheet.RuleSets.Add(ruleSet);
                    }
                }
            }
            return sheet;
        }

        private CssToken Peek(int offset = 0) => _pos + offset < _tokens.Count ? _tokens[_pos + offset] : null;

        private TokenItem Take() => new TokenItem(_tokens[_pos++]);

        /// <summary>A comment, at-directive, rule set or (inside blocks) declaration.</summary>
        private ParseItem ParseStatement(bool topLevel, bool insertComments)
        {
            CssToken token = Peek();
            switch (token.TokenType)
            {
                case CssTokenType.BlockComment:
                    var comment = new CommentTokenItem();
                    comment.Children.Add(Take());
                    return insertComments ? comment : null;
                case CssTokenType.AtKeyword:
                    var directive = new AtDirective();
                    while (Peek() != null && Peek().TokenType != CssTokenType.Semicolon && Peek().TokenType != CssTokenType.OpenCurlyBrace
                        && Peek().TokenType != CssTokenType.CloseCurlyBrace)
                    {
                        directive.Children.Add(Take());
                    }
                    if (Peek() != null && Peek().TokenType == CssTokenType.Semicolon)
                    {
                        directive.Children.Add(Take());
                    }
                    else if (Peek() != null && Peek().TokenType == CssTokenType.OpenCurlyBrace)
                    {
                        directive.Children.Add(ParseBlock(insertComments));
                    }
                    return directive;
                case CssTokenType.CloseCurlyBrace:
                case CssTokenType.OpenCurlyBrace when topLevel:
                    // A brace with nothing before it: keep the text as it is.
                    var unknown = new UnknownBlock();
                    if (token.TokenType == CssTokenType.OpenCurlyBrace)
                    {
                        unknown.Children.Add(ParseBlock(insertComments));
                    }
                    else
                    {
                        unknown.Children.Add(Take());
                    }
                    return unknown;
            }
            if (!topLevel && !IsRuleSetAhead())
            {
                return ParseDeclaration();
            }
            return ParseRuleSet(insertComments);
        }

        /// <summary>Whether a '{' comes before the next ';' or '}'.</summary>
        private bool IsRuleSetAhead()
        {
            for (int i = _pos; i < _tokens.Count; i++)
            {
                switch (_tokens[i].TokenType)
                {
                    case CssTokenType.OpenCurlyBrace:
                        return true;
                    case CssTokenType.Semicolon:
                    case CssTokenType.CloseCurlyBrace:
                        return false;
                }
            }
            return false;
        }

        private RuleSet ParseRuleSet(bool insertComments)
        {
            var ruleSet = new RuleSet();
            Selector selector = null;
            while (Peek() != null && Peek().TokenType != CssTokenType.OpenCurlyBrace && Peek().TokenType != CssTokenType.CloseCurlyBrace)
            {
                if (selector == null)
                {
                    selector = new Selector();
                    ruleSet.Children.Add(selector);
                }
                CssToken token = Peek();
                if (token.TokenType == CssTokenType.Identifier && IsElementName(token))
                {
                    var name = new ItemName();
                    name.Children.Add(Take());
                    selector.Children.Add(name);
                }
                else
                {
                    // Tokens and element names go straight into the Selector, and this stub never
                    // builds SimpleSelector items. The web tools' parser, by contrast, groups a
                    // selector's parts into simple selectors.
                    selector.Children.Add(Take());
                }
                if (token.TokenType == CssTokenType.Comma)
                {
                    selector = null;
                }
            }
            if (Peek() != null && Peek().TokenType == CssTokenType.OpenCurlyBrace)
            {
                ruleSet.Children.Add(ParseBlock(insertComments));
            }
            return ruleSet;
        }

        /// <summary>An identifier not glued to '.', '#', ':', '-' or another name.</summary>
        private bool IsElementName(CssToken token)
        {
            if (token.Start == 0)
            {
                return true;
            }
            char before = _text[token.Start - 1];
            return char.IsWhiteSpace(before) || before == ',' || before == '>' || before == '+' || before == '~' || before == '}' || before == '/';
        }

        private RuleBlock ParseBlock(bool insertComments)
        {
            var block = new RuleBlock();
            block.Children.Add(Take());
            while (Peek() != null && Peek().TokenType != CssTokenType.CloseCurlyBrace)
            {
                if (Peek().TokenType == CssTokenType.Semicolon)
                {
                    block.Children.Add(Take());
                    continue;
                }
                ParseItem item = ParseStatement(topLevel: false, insertComments);
                if (item != null)
                {
                    block.Children.Add(item);
                }
            }
            if (Peek() != null)
            {
                block.Children.Add(Take());
            }
            return block;
        }

        private Declaration ParseDeclaration()
        {
            var declaration = new Declaration();
            int depth = 0;
            while (Peek() != null)
            {
                CssToken token = Peek();
                if (depth == 0 && (token.TokenType == CssTokenType.CloseCurlyBrace || token.TokenType == CssTokenType.OpenCurlyBrace))
                {
                    break;
                }
                TokenItem item = Take();
                declaration.Children.Add(item);
                switch (token.TokenType)
                {
                    case CssTokenType.OpenFunctionBrace:
                    case CssTokenType.OpenSquareBracket:
                        depth++;
                        break;
                    case CssTokenType.CloseBrace:
                    case CssTokenType.CloseSquareBracket:
                        depth = System.Math.Max(0, depth - 1);
                        break;
                    case CssTokenType.Identifier when declaration.PropertyName == null && declaration.Children.Count == 1:
                        declaration.PropertyName = item;
                        break;
                    case CssTokenType.Colon when declaration.Colon == null:
                        declaration.Colon = item;
                        break;
                    case CssTokenType.Bang:
                        declaration.Bang = item;
                        break;
                    case CssTokenType.Identifier when declaration.Bang != null && declaration.Important == null
                        && string.Equals(_text.Substring(token.Start, token.Length), "important", System.StringComparison.OrdinalIgnoreCase):
                        declaration.Important = item;
                        break;
                }
                if (depth == 0 && token.TokenType == CssTokenType.Semicolon)
                {
                    declaration.Semicolon = item;
                    break;
                }
            }
            return declaration;
        }

        private static List<CssToken> Tokenize(string text)
        {
            var tokens = new List<CssToken>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                CssTokenType type;
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                    type = CssTokenType.BlockComment;
                }
                else if (c == '"' || c == '\'')
                {
                    i++;
                    while (i < text.Length && text[i] != c && text[i] != '\n')
                    {
                        i += text[i] == '\\' ? 2 : 1;
                    }
                    i = System.Math.Min(text.Length, i + 1);
                    type = CssTokenType.QuotedLiteral;
                }
                else if (c == '@' || c == '#')
                {
                    i++;
                    while (i < text.Length && IsNameChar(text[i]))
                    {
                        i++;
                    }
                    type = c == '@' ? CssTokenType.AtKeyword : CssTokenType.HashName;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }
                    while (i < text.Length && (IsNameChar(text[i]) || text[i] == '%'))
                    {
                        i++;
                    }
                    type = CssTokenType.Number;
                }
                else if (IsNameChar(c))
                {
                    while (i < text.Length && IsNameChar(text[i]))
                    {
                        i += text[i] == '\\' ? 2 : 1;
                    }
                    i = System.Math.Min(text.Length, i);
                    type = CssTokenType.Identifier;
                }
                else
                {
                    i++;
                    switch (c)
                    {
                        case '{': type = CssTokenType.OpenCurlyBrace; break;
                        case '}': type = CssTokenType.CloseCurlyBrace; break;
                        case '(': type = CssTokenType.OpenFunctionBrace; break;
                        case ')': type = CssTokenType.CloseBrace; break;
                        case '[': type = CssTokenType.OpenSquareBracket; break;
                        case ']': type = CssTokenType.CloseSquareBracket; break;
                        case ':': type = CssTokenType.Colon; break;
                        case ';': type = CssTokenType.Semicolon; break;
                        case ',': type = CssTokenType.Comma; break;
                        case '!': type = CssTokenType.Bang; break;
                        default: type = CssTokenType.Symbol; break;
                    }
                }
                tokens.Add(new CssToken(type, start, i - start));
            }
            return tokens;
        }

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '\\' || c > 127;
    }
}
