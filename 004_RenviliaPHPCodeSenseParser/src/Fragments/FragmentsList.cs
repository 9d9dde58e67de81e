using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System.Linq;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.Collections;

namespace Renvilia.PHP.CodeSense.Parser.Fragments {

	public class FragmentsList : IDisposable {
		private readonly TokensBuffer _tokens;
		/// <summary>
		/// Count of leading tokens already scanned into fragments; only tokens below it are covered
		/// by the list.
		/// </summary>
		int _tokensCached;
		readonly List<CodeFragment> _fragments = new List<CodeFragment>();
		bool _dirty = true;

		public FragmentsList(TokensBuffer/*!*/tokens) {
			if (tokens == null) {
				throw new ArgumentNullException(nameof(tokens));
			}

			this._tokens = tokens;
			this._tokens.TokensCacheChanged += _tokens_TokensCacheChanged;
		}

		private void _tokens_TokensCacheChanged(object sender, TokensCacheChangeEventArgs e) {
			// Changes at or beyond the scanned prefix need no action; they are picked up by the
			// next Parse.
			if (e.TokensCachedCount >= _tokensCached) {
				// changes the portion of code that will be parsed in future
				return;
			}

			lock (_fragments) {
				_dirty = true;	// ensures every changed fragment is removed

				// remove all destructed fragments:
				for (int fi = 0; fi < _fragments.Count; fi++) {
					var f = _fragments[fi];
					if (f.IsDestructiveChange(e.TokensCachedCount)) {
						// truncate tokens
						_fragments.RemoveRange(fi, _fragments.Count - fi);
						// Scanning restarts no later than the start of the removed fragment, so
						// that fragment gets parsed again from its first token.
						_tokensCached = Math.Min(e.TokensCachedCount, f.TokenFrom);
						return;
					}
				}

				// tokens after last parsed fragment were changed
				_tokensCached = Math.Min(e.TokensCachedCount, _tokensCached);
			}
		}

		void DismissDirty() {
			if (_dirty) {
				_dirty = false;
				DismissDirtyNoCheck();
			}
		}

		void DismissDirtyNoCheck() {
			lock (_fragments) {
				// find the last N fragments that are affected by changes (start tokens are changed)
				for (int tindex = _tokensCached - 1; tindex >= 0; tindex--) {
					var t = _tokens[tindex];

					if (!(t.Category == TokenCategory.LineComment || t.Category == TokenCategory.BlockComment || t.Category == TokenCategory.InlineHtml
						|| t.Token == Tokens.T_START_HEREDOC || t.Token == Tokens.T_END_HEREDOC || t.Category == TokenCategory.WhiteSpace)) {
						break;
					}

					while (_fragments.Count > 0 && _fragments[_fragments.Count - 1].IsDestructiveChange(tindex)) {
						var f = _fragments[_fragments.Count - 1];
						_fragments.RemoveAt(_fragments.Count - 1);
						tindex = f.TokenFrom;
					}

					_tokensCached = tindex;
				}
			}
		}

		#region Parser

		/// <summary>
		/// T_START_HEREDOC
		/// tindex points to the next one
		/// </summary>
		HereDocFragment ParseHereDoc(TokenInfo tstart, ref int tindex) {
			var tokens = _tokens;

			var text = tokens.GetText(tstart.Span).TrimEnd();
			// Skips "<<<", or "b<<<" for the binary prefix, leaving the label.
			text = text.Substring(text[0] == 'b' ? 4 : 3).TrimStart(); // skip 'b<<<'

			var type = (text[0] == '\'' || text[0] == '\"') ? HereDocType.NowDoc : HereDocType.HereDoc;
			if (type == HereDocType.NowDoc) text = text.Substring(1, text.Length - 2); // strip '' or ""

			var tfrom = tindex - 1;

			for (int i = tindex; ; i++) {
				var t = tokens[i];
				if (t.Token == Tokens.T_END_HEREDOC) {
					tindex = i + 1;
					// Runs from the start marker to the closing marker inclusive; TextSpan is the
					// body between them.
					return new HereDocFragment(tfrom, i - tfrom + 1, Span.Combine(tstart.Span, t.Span), text, tstart.Span, Span.FromBounds(tstart.Span.End, t.Span.Start), type);
				}
				// An unterminated heredoc ends at the token before EOF.
				if (t.Token == Tokens.EOF) {
					var end = tokens[i - 1];
					tindex = i;
					return new HereDocFragment(tfrom, i - tfrom + 1, Span.Combine(tstart.Span, end.Span), text, tstart.Span, Span.FromBounds(tstart.Span.End, end.Span.End), type);
				}
			}
		}

		InlineHtmlFragment ParseInlineHtml(TokenInfo tstart, ref int tindex) {
			var tokens = _tokens;

			var last = tstart;
			var tfrom = tindex - 1;

			for (int i = tindex; ; i++) {
				var t = tokens[i];

				if (t.Token != Tokens.T_INLINE_HTML) {
					// Counts only the consecutive T_INLINE_HTML tokens; tindex is left at the
					// first other token.
					return new InlineHtmlFragment(tfrom, i - tfrom, Span.Combine(tstart.Span, last.Span));
				}

				last = t;
				tindex++;
			}
		}

		/// <summary>
		/// Parses all subsequent '//' comments as single comment group, or region comment.
		/// </summary>
		CodeFragment ParseLineComments(TokenInfo tstart, ref int tindex) {
			var line = tstart.Line;
			var tokens = _tokens;

			int fstart = tindex - 1;

			// assert current token is the very first token on the line

			for (int i = fstart - 1; i >= 0; i--) {
				var t = tokens[i];
				if (t.Line != line) break;
				if (t.Token != Tokens.T_WHITESPACE) return null;
			}


			// parse all subsequent comment on following lines, skip them

			string firstLine = tokens.GetText(tstart.Span).TrimEnd();
			var cflags = new LineCommentInfo(firstLine);
			if ((cflags.Flags & (LineCommentFlags.Region | LineCommentFlags.Endregion)) != 0) {
				// A region or endregion comment is a one-token fragment on its own and never joins
				// a group.
				return new RegionFragment(fstart, 1, new Span(tstart.Span.Start, firstLine.Length), cflags);
			}

			int i2 = fstart + 1;

			// last // token on the last line
			var ltoken = tstart;
			int ltokenindex = fstart;
			var ltokenspan_end = tstart.Span.Start + firstLine.Length;

			for (; ; i2++)
			{
				var t = tokens[i2];

				if (t.Category == TokenCategory.LineComment) {
					var t2flags = new LineCommentInfo(tokens.GetText(t.Span).TrimEnd());
					// Grouping stops at a comment of another kind, such as "#" after "//", or one
					// that is a region marker.
					if (t2flags.Flags != cflags.Flags) {
						break;
					}

					ltoken = t;
					ltokenindex = i2;
					ltokenspan_end = t.Span.Start + t2flags.Text.Length;
					continue;
				}

				// ignore whitespace after '//' comment
				if (t.Token == Tokens.T_WHITESPACE) continue;

				// fragment end
				break;
			}

			tindex = ltokenindex + 1;

			// A single comment line creates no fragment; tindex still moves past it.
			if (tstart.Line < ltoken.Line) {
				// create comment fragment
				return new CommentGroupFragment(fstart, ltokenindex - fstart + 1, Span.FromBounds(tstart.Span.Start, ltokenspan_end), firstLine);
			} else {
				return null; // only one comment line
			}
		}

		void Parse(int tokenTo) {
			var tokens = _tokens;
			var fragments = _fragments;

			// A negative tokenTo means parse through the last token.
			if (tokenTo < 0) tokenTo = tokens.Count - 1;

			// clear dirty area of the fragments list
			DismissDirty();

			if (tokenTo < _tokensCached) {
				// already parsed
				return;
			}

			lock (fragments) {
				var i = _tokensCached;

				for (; ; ) {
					var t = tokens[i++];

					if (t.Token == Tokens.T_START_HEREDOC) {
						fragments.Add(ParseHereDoc(t, ref i));
					} else if (t.Token == Tokens.T_INLINE_HTML) {
						fragments.Add(ParseInlineHtml(t, ref i));
					} else if (t.Category == TokenCategory.LineComment) {
						var ltr = ParseLineComments(t, ref i);
						if (ltr != null)
							fragments.Add(ltr);
					}

					// EOF, good to go
					if (t.Token == Tokens.EOF)
						break;

					// reached token {tokenTo}, stop here
					if (i > tokenTo)
						break;
				}

				// we have cached tokens from range [ 0, i ]
				_tokensCached = i;
			}
		}

		#endregion

		public T[] GetFragments<T>(int tfrom, int tto) where T : CodeFragment {
			// ensure that parsed fragments list contains all fragments up to token {tto}
			Parse(tto);

			// return all fragments that are in interval [ {tfrom}, {tto} ]
			List<T> lst = null;
			lock (_fragments) {
				// Relies on token order to stop at the first fragment starting after tto; a
				// fragment counts when any of its tokens lie within [tfrom, tto].
				foreach (T f in _fragments.OfType<T>()) {
					if (f.TokenFrom > tto) break;
					if (f.TokenTo >= tfrom) {
						if (lst == null) lst = new List<T>(1);
						lst.Add(f);
					}
				}
			}

			if (lst == null) return EmptyArray<T>.Instance;
			return lst.ToArray();
		}

		/// <summary>
		/// Gets list of all fragments.
		/// </summary>
		public T[] GetFragments<T>() where T : CodeFragment {
			// ensure that parsed fragments list contains all fragments up to token {tto}
			Parse(-1);

			lock (_fragments) {
				return _fragments.OfType<T>().ToArray();
			}
		}

		/// <summary>
		/// Gets list of all fragments intersecting with given <paramref name="span"/>.
		/// </summary>
		public T[] GetFragments<T>(Span span) where T : CodeFragment {
			var trange = _tokens.FindTokenAt(span.End);

			// ensure that parsed fragments list contains all fragments up to token {tto}
			Parse(trange);

			ValueList<T> result = default(ValueList<T>);

			lock (_fragments) {
				foreach (var fragment in _fragments.OfType<T>()) {
					if (fragment.TokenFrom > trange) break;
					// Keeps fragments ending after span.Start; the tokens up to the one at
					// span.End bound the search.
					if (fragment.Span.End > span.Start) {
						result.Add(fragment);
					}
				}
			}

			return result.ToArray();
		}

		public void Dispose() {
			// unsubscribe
			_tokens.TokensCacheChanged -= _tokens_TokensCacheChanged;

			// clear
			_fragments.Clear();
			_tokensCached = 0;
		}
	}

}
