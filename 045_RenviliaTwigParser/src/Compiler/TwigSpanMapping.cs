/*
 * Records which region of generated text corresponds to which syntax tree span, keyed by the tree
 * span's start offset. Lookups in either direction scan every stored pair.
 */
using Renvilia.PHP.Text;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.Twig.Parser.Compiler
{
    public class TwigSpanMapping
    {
        private Dictionary<int, KeyValuePair<Span, Span>> _spanMap = new Dictionary<int, KeyValuePair<Span, Span>>(); // K: AST Span, V: Text Span

        public IEnumerable<KeyValuePair<PHP.Text.Span, Span>> SpanMap => _spanMap.Values;

        public void AddSpan(Span astSpan, Span textSpan)
        {
            // Pairs with an invalid span on either side are dropped without notice.
            if (astSpan.IsValid && textSpan.IsValid)
            {
                // A second span at the same start widens the stored entry instead of adding
                // another one. For example, a stored tree span (10, length 5) with text 100–120,
                // plus a new tree span (10, length 8) with text 95–110, gives tree span (10,
                // length 8) and text 95–120.
                if (_spanMap.TryGetValue(astSpan.Start, out var span))
                {
                    astSpan = new Span(astSpan.Start, System.Math.Max(astSpan.Length, span.Key.Length));
                    textSpan = Span.FromBounds(System.Math.Min(textSpan.Start, span.Value.Start), System.Math.Max(textSpan.End, span.Value.End));
                }

                _spanMap[astSpan.Start] = new KeyValuePair<Span, Span>(astSpan, textSpan);
            }
        }

        public IEnumerable<KeyValuePair<Span, Span>> MapTextToAst(int position)
        {
            return SpanMap.Where(p => p.Value.Contains(position));
        }

        public IEnumerable<KeyValuePair<Span, Span>> MapAstToText(int position)
        {
            return SpanMap.Where(p => p.Key.Contains(position));
        }
    }
}
