/*
 * Describes areas of source text that the fragments list carves out of the token stream, each
 * counted in tokens and located by a text span: heredoc and nowdoc blocks, runs of inline HTML,
 * groups of consecutive line comments, and region markers. Each fragment decides through
 * IsDestructiveChange whether a change at a given token index must discard it. LineCommentInfo
 * classifies one line comment by its marker and by whether its first word is region or endregion.
 */
using Renvilia.PHP.Text;
using System;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Parser.Fragments {
	/// <summary>
	/// Compact source code area.
	/// </summary>
	public class CodeFragment : PropertyCollectionClass
	{
		/// <summary>
		/// Token index of the first token.
		/// </summary>
		public int TokenFrom { get; }

		/// <summary>
		/// The count of tokens.
		/// </summary>
		public int TokensCount { get; }

		/// <summary>
		/// Inclusive last index: TokenFrom 10 with TokensCount 3 covers tokens 10, 11 and 12, so
		/// TokenTo is 12.
		/// </summary>
		public int TokenTo => TokenFrom + TokensCount - 1;

		/// <summary><see cref="Span"/> of this fragment in source code text.</summary>
		public Span Span { get; private set; }

		public CodeFragment(int tfrom, int tcount, Span span) {
			this.TokenFrom = tfrom;
			this.TokensCount = tcount;
			this.Span = span;
		}

		/// <summary>
		/// Indicates that modification of token that have index <paramref name="tindex"/>
		/// has to invalidate this fragment.
		/// </summary>
		public virtual bool IsDestructiveChange(int tindex) {
			// A change at any index up to one past TokenTo counts, including every change before
			// the fragment; with tokens 10 to 12, indices 0 through 13 return true.
			return tindex <= TokenFrom + TokensCount;
		}

		#region Metadata

		public IPropertyCollection Properties => this;

		#endregion
	}

	/// <summary>
	/// Built from the start token up to the closing token, or to end of file when none follows;
	/// NameSpan is the opening token and TextSpan lies between the two tokens.
	/// </summary>
	public class HereDocFragment : CodeFragment {
		public readonly Span TextSpan;
		public readonly Span NameSpan;

		public readonly string Name;
		public readonly HereDocType Type;

		public HereDocFragment(int tfrom, int tcount, Span span, string name, Span nameSpan, Span textSpan, HereDocType type)
			: base(tfrom, tcount, span)
		{
			this.Name = name;
			this.NameSpan = nameSpan;
			this.TextSpan = textSpan;
			this.Type = type;
		}
	}

	/// <summary>
	/// NowDoc is chosen when the label after &lt;&lt;&lt; is quoted.
	/// </summary>
	public enum HereDocType
	{
		HereDoc,
		NowDoc
	}

	public class InlineHtmlFragment : CodeFragment {
		public InlineHtmlFragment(int tfrom, int tcount, Span span)
			: base(tfrom, tcount, span)
		{
		}
	}

	public class CommentGroupFragment : CodeFragment
    {
        public string FirstLine { get; private set; }

        public CommentGroupFragment(int tfrom, int tcount, Span span, string firstLineText)
			: base(tfrom, tcount, span)
        {
            FirstLine = firstLineText;
        }

		public override bool IsDestructiveChange(int tindex) {
			return tindex < TokenFrom + TokensCount + 4; // 4 tokens forward to detect '#region'
		}
	}

	public class RegionFragment : CodeFragment {
		readonly LineCommentInfo _info;

		public string RegionName => _info.RegionName;
		public bool IsRegionStart => (_info.Flags & LineCommentFlags.Region) != 0;
		public bool IsRegionEnd => (_info.Flags & LineCommentFlags.Endregion) != 0;

		internal RegionFragment(int tfrom, int tcount, Span span, LineCommentInfo info)
			: base(tfrom, tcount, span)
		{
			_info = info;
		}
	}

	#region Helper classes

	[Flags]
	enum LineCommentFlags
	{
		Comment = 0,
		DoubleSlash = 1,
		Hash = 2,
		Region = 4,
		Endregion = 8,
	}

	struct LineCommentInfo {
		public string Text { get; private set; }

		/// <summary>
		/// # or //
		/// </summary>
		public LineCommentFlags Flags { get; private set; }

		Span _pos;

		public string RegionName {
			get {
				if ((Flags & LineCommentFlags.Region) == 0) return null;
				return Text.Substring(_pos.End).Trim();
			}
		}

		public string Word => Text.Substring(_pos.Start, _pos.Length);

		public LineCommentInfo(string text) : this() {
			if (string.IsNullOrEmpty(text)) {
				throw new ArgumentException();
			}

			this.Text = text;
			this.Flags = LineCommentFlags.Comment;
			this.Flags |= text[0] == '/' ? LineCommentFlags.DoubleSlash : LineCommentFlags.Hash;
			// Example: for "// region Foo" the marker is '/', so scanning starts at 2, skips
			// spaces and further marker characters to 3, and reads letters to 9. The word "region"
			// sets Region, and RegionName is then "Foo".
			int i = (Flags & LineCommentFlags.DoubleSlash) != 0 ? 2 : 1;
			while (i < text.Length && (char.IsWhiteSpace(text, i) || text[i] == text[0])) i++;
			int j = i;
			while (j < text.Length && char.IsLetter(text, j)) j++;
			this._pos = Span.FromBounds(i, j);
			if (j > i) {
				var name = new ReadOnlySpan<char>(text.ToCharArray(), i, j - i);
				if (name.Equals(RegionStart.AsSpan(), StringComparison.Ordinal)) this.Flags |= LineCommentFlags.Region;
				else if (name.Equals(RegionEnd.AsSpan(), StringComparison.Ordinal)) this.Flags |= LineCommentFlags.Endregion;
			}
		}

		public const string RegionStart = "region";
		public const string RegionEnd = "endregion";
	}

	#endregion
}
