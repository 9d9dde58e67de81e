// Stand-in: the CSS parse tree of the web tools' CSS library; only the members that the parts use.
using System.Collections;
using System.Collections.Generic;
using Microsoft.WebTools.Languages.Css.Tokens;
using Microsoft.WebTools.Languages.Css.TreeItems;
using Microsoft.WebTools.Languages.Css.TreeItems.AtDirectives;
using Microsoft.WebTools.Languages.Css.Utilities;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Css.Parser
{
    /// <summary>An item of the parse tree.</summary>
    public abstract class ParseItem : ITextRange
    {
        public abstract int Start { get; }
        public abstract int AfterEnd { get; }
        public int End => AfterEnd;
        public int Length => AfterEnd - Start;

        public ComplexItem Parent { get; internal set; }

        public StyleSheet StyleSheet
        {
            get
            {
                ParseItem item = this;
                while (item.Parent != null)
                {
                    item = item.Parent;
                }
                return item as StyleSheet;
            }
        }

        public string Text
        {
            get
            {
                StyleSheet sheet = StyleSheet;
                return sheet == null || Length <= 0 ? string.Empty : sheet.TextProvider.GetText(Start, Length);
            }
        }

        public ParseItem PreviousSibling
        {
            get
            {
                int i = Parent == null ? -1 : Parent.Children.IndexOf(this);
                return i > 0 ? Parent.Children[i - 1] : null;
            }
        }

        public ParseItem NextSibling
        {
            get
            {
                int i = Parent == null ? -1 : Parent.Children.IndexOf(this);
                return i >= 0 && i + 1 < Parent.Children.Count ? Parent.Children[i + 1] : null;
            }
        }

        public bool ContainsRange(int start, int length) => Start <= start && start + length <= AfterEnd;
    }

    /// <summary>Children of an item, in order of position.</summary>
    public class ParseItemList : IReadOnlyList<ParseItem>
    {
        private readonly List<ParseItem> _items = new List<ParseItem>();
        private readonly ComplexItem _owner;

        internal ParseItemList(ComplexItem owner) => _owner = owner;

        public int Count => _items.Count;
        public ParseItem this[int index] => _items[index];
        public int IndexOf(ParseItem item) => _items.IndexOf(item);

        internal void Add(ParseItem item)
        {
            item.Parent = _owner;
            _items.Add(item);
        }

        /// <summary>Where an item starting at <paramref name="start"/> would go: after the children that start before it (and at it, unless <paramref name="beforeExisting"/>).</summary>
        public int FindInsertIndex(int start, bool beforeExisting)
        {
            int i = 0;
            while (i < _items.Count && (_items[i].Start < start || (!beforeExisting && _items[i].Start == start)))
            {
                i++;
            }
            return i;
        }

        public IEnumerator<ParseItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An item made of child items.</summary>
    public class ComplexItem : ParseItem
    {
        public ComplexItem() => Children = new ParseItemList(this);

        public ParseItemList Children { get; }

        public override int Start => Children.Count > 0 ? Children[0].Start : 0;
        public override int AfterEnd => Children.Count > 0 ? Children[Children.Count - 1].AfterEnd : Start;
    }

    /// <summary>A leaf item holding one token.</summary>
    public class TokenItem : ParseItem
    {
        public TokenItem(CssToken token) => Token = token;

        public CssToken Token { get; }
        public CssTokenType TokenType => Token.TokenType;
        public override int Start => Token.Start;
        public override int AfterEnd => Token.AfterEnd;
    }

    public interface ICssParser
    {
        StyleSheet Parse(string text, bool insertComments);
    }

    public class DefaultParserFactory
    {
        public ICssParser CreateParser() => new CssParser();
    }
}

namespace Microsoft.WebTools.Languages.Css.TreeItems
{
    using Microsoft.WebTools.Languages.Css.Parser;
    using Microsoft.WebTools.Languages.Css.TreeItems.Selectors;

    /// <summary>The root item: the whole text, a block without braces.</summary>
    public class StyleSheet : BlockItem
    {
        private readonly int _length;

        public StyleSheet(ITextProvider textProvider)
        {
            TextProvider = textProvider;
            _length = textProvider.Length;
        }

        public ITextProvider TextProvider { get; }
        public override int Start => 0;
        public override int AfterEnd => _length;

        internal SortedRangeList<RuleSet> RuleSets { get; } = new SortedRangeList<RuleSet>();
    }

    /// <summary>Selectors followed by a block.</summary>
    public class RuleSet : ComplexItem
    {
        public IReadOnlyList<Selector> Selectors
        {
            get
            {
                var list = new List<Selector>();
                foreach (ParseItem child in Children)
                {
                    if (child is Selector selector)
                    {
                        list.Add(selector);
                    }
                }
                return list;
            }
        }

        public RuleBlock Block
        {
            get
            {
                foreach (ParseItem child in Children)
                {
                    if (child is RuleBlock block)
                    {
                        return block;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>Items between braces, braces included.</summary>
    public class BlockItem : ComplexItem
    {
    }

    /// <summary>The block of a rule set: declarations, nested rules and at-directives.</summary>
    public class RuleBlock : BlockItem
    {
        public IReadOnlyList<Declaration> Declarations => Of<Declaration>();

        internal IReadOnlyList<AtDirective> Directives => Of<AtDirective>();

        private IReadOnlyList<T> Of<T>() where T : ParseItem
        {
            var list = new List<T>();
            foreach (ParseItem child in Children)
            {
                if (child is T item)
                {
                    list.Add(item);
                }
            }
            return list;
        }
    }

    /// <summary>property: values [!important] [;]</summary>
    public class Declaration : ComplexItem
    {
        public TokenItem PropertyName { get; internal set; }
        public TokenItem Colon { get; internal set; }
        public TokenItem Semicolon { get; internal set; }
        public TokenItem Important { get; internal set; }
        internal TokenItem Bang { get; set; }
    }

    /// <summary>A block the parser could not place.</summary>
    internal class UnknownBlock : ComplexItem
    {
    }
}

namespace Microsoft.WebTools.Languages.Css.TreeItems.Selectors
{
    using Microsoft.WebTools.Languages.Css.Parser;

    /// <summary>One selector of a rule set, with its trailing comma.</summary>
    public class Selector : ComplexItem
    {
    }

    /// <summary>Part of a selector between combinators.</summary>
    public class SimpleSelector : ComplexItem
    {
    }

    /// <summary>An element name in a selector.</summary>
    public class ItemName : ComplexItem
    {
    }
}

namespace Microsoft.WebTools.Languages.Css.TreeItems.AtDirectives
{
    using Microsoft.WebTools.Languages.Css.TreeItems;

    /// <summary>@keyword ... ; or @keyword ... { ... }</summary>
    public class AtDirective : RuleSet
    {
    }
}

namespace Microsoft.WebTools.Languages.Css.TreeItems.Comments
{
    using Microsoft.WebTools.Languages.Css.Parser;

    /// <summary>A comment.</summary>
    public class Comment : ComplexItem
    {
    }

    /// <summary>A /* */ comment; its token is <see cref="Comment"/>.</summary>
    internal class CommentTokenItem : Comment
    {
        internal TokenItem Comment => Children.Count > 0 ? Children[0] as TokenItem : null;
    }
}
