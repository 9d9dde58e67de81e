using System;
using System.Collections.Generic;
using Renvilia.Text.Compression;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Common type for various data of a node, e.g. its summary.
    /// </summary>
    public abstract class LibraryNodeText
    {
        /// <summary>
        /// Gets a value indicating the set of data this object represents.
        /// </summary>
        protected enum TextKind
        {
            Summary,
            Return,
            Param,
            SeeAlso,
            Throws,
        }

        /// <summary>
        /// Gets resolved text.
        /// </summary>
        public abstract string Text { get; }

        /// <summary>
        /// Gets the <see cref="TextKind"/> of this object.
        /// </summary>
        protected abstract TextKind Kind { get; }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        public static LibraryNodeText CreateSummary(string text, LibraryNodeText next, bool compress = false)
        {
            // return Next as-is if text is null or empty
            if (string.IsNullOrEmpty(text))
            {
                // Skipping empty text leaves no node, so a Resolve helper returns null rather than
                // an empty string for a kind that was only given empty text.
                return next;
            }

            // Every Create method prepends, so the list reads in reverse order of creation and the
            // Resolve helpers return the most recently added text of a kind.
            return new SummaryText(text, next, compress);
        }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        /// <param name="getter">Text getter. Getter may return <c>null</c> or <c>string.Empty</c>. Cannot be <c>null</c>.</param>
        public static LibraryNodeText CreateSummary(Func<string> getter, LibraryNodeText next)
        {
            // return Next as-is
            if (getter != null)
            {
                // A null getter is skipped here, so the ArgumentNullException in SummaryTextFunc
                // is never raised from this path; the getter's result is not checked, and a null
                // or empty value it returns is passed on by ResolveSummary as is.
                next = new SummaryTextFunc(getter, next);
            }

            return next;
        }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        public static LibraryNodeText CreateReturn(string text, LibraryNodeText next, bool compress = false)
        {
            // return Next as-is if text is null or empty
            if (string.IsNullOrEmpty(text))
            {
                return next;
            }

            return new ReturnText(text, next, compress);
        }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        public static LibraryNodeText CreateSeeAlso(string text, LibraryNodeText next, bool compress = false)
        {
            // return Next as-is if text is null or empty
            if (string.IsNullOrEmpty(text))
            {
                return next;
            }

            return new SeeAlsoText(text, next, compress);
        }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        /// <param name="getter">Text getter. Getter may return <c>null</c> or <c>string.Empty</c>. Cannot be <c>null</c>.</param>
        public static LibraryNodeText CreateReturn(Func<string> getter, LibraryNodeText next)
        {
            // return Next as-is
            if (getter != null)
            {
                // Same rule as the summary getter overload: a null getter adds no node.
                next = new ReturnTextFunc(getter, next);
            }

            return next;
        }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        public static LibraryNodeText CreateParam(string text, int pindex, LibraryNodeText next, bool compress = false)
        {
            // return Next as-is if text is null or empty
            if (string.IsNullOrEmpty(text))
            {
                return next;
            }

            return new ParamText(text, pindex, next, compress);
        }

        /// <summary>
        /// Creates the new item inside the list.
        /// </summary>
        public static LibraryNodeText CreateThrows(string exception, string text, LibraryNodeText next, bool compress = false)
        {
            // return Next as-is if exception is null or empty
            if (string.IsNullOrEmpty(exception))
            {
                return next;
            }

            // Only the exception name must be non-empty; a null description is stored as an empty
            // string so the pair returned by ResolveThrows never carries a null Text.
            return new ThrowsText(exception, text ?? string.Empty, next, compress);
        }

        /// <summary>
        /// Base for every node built from a fixed string; the text is held as a CompressedString
        /// and produced again on each read of Text.
        /// </summary>
        abstract class CompressedLibraryNodeText : LibraryNodeText
        {
            readonly CompressedString _string;

            public override string Text => _string.ToString();

            public CompressedLibraryNodeText(string text, LibraryNodeText next, bool compress = false)
                : base(next)
            {
                // The second argument is the negation of compress, so compress = false (the
                // default) passes true and compress = true passes false; keep the inversion if
                // either side changes.
                _string = CompressedString.Create(text, !compress);
            }
        }

        class SummaryText : CompressedLibraryNodeText
        {
            protected override TextKind Kind => TextKind.Summary;

            public SummaryText(string text, LibraryNodeText next, bool compress = false)
                : base(text, next, compress)
            {
            }
        }

        /// <summary>
        /// Summary node whose text is fetched lazily from a delegate instead of being stored.
        /// </summary>
        class SummaryTextFunc : LibraryNodeText
        {
            readonly Func<string> _getter;

            protected override TextKind Kind => TextKind.Summary;

            /// <summary>
            /// The getter runs on every read of Text; nothing is cached.
            /// </summary>
            public override string Text => _getter();

            public SummaryTextFunc(Func<string> getter, LibraryNodeText next)
                : base(next)
            {
                _getter = getter ?? throw new ArgumentNullException(nameof(getter));
            }
        }

        class ReturnTextFunc : LibraryNodeText
        {
            readonly Func<string> _getter;

            protected override TextKind Kind => TextKind.Return;

            public override string Text => _getter();

            public ReturnTextFunc(Func<string> getter, LibraryNodeText next)
                :base(next)
            {
                _getter = getter ?? throw new ArgumentNullException(nameof(getter));
            }
        }

        class ReturnText : CompressedLibraryNodeText
        {
            protected override TextKind Kind => TextKind.Return;

            public ReturnText(string text, LibraryNodeText next, bool compress = false)
                : base(text, next, compress)
            {
            }
        }

        class ParamText : CompressedLibraryNodeText
        {
            protected override TextKind Kind => TextKind.Param;

            /// <summary>
            /// Overrides the base value of -1 so ResolveParamSummary can match this node against
            /// the requested parameter index.
            /// </summary>
            public override int ParamIndex { get; }

            public ParamText(string text, int pindex, LibraryNodeText next, bool compress = false)
                : base(text, next, compress)
            {
                ParamIndex = pindex;
            }
        }

        class ThrowsText : CompressedLibraryNodeText
        {
            protected override TextKind Kind => TextKind.Throws;

            public string Exception { get; }

            public ThrowsText(string exception, string text, LibraryNodeText next, bool compress = false)
                : base(text, next, compress)
            {
                Exception = exception;
            }
        }

        class SeeAlsoText : CompressedLibraryNodeText
        {
            protected override TextKind Kind => TextKind.SeeAlso;
            public SeeAlsoText(string text, LibraryNodeText next, bool compress = false)
                : base(text, next, compress)
            {

            }
        }

        /// <summary>
        /// Resolves the summary.
        /// </summary>
        public string ResolveSummary()
        {
            // Walks from this node to the end of the list and returns the first Summary found, or
            // null when there is none.
            for (var x = this; x != null; x = x.Next)
            {
                if (x.Kind == TextKind.Summary)
                {
                    return x.Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the return summary.
        /// </summary>
        public string ResolveReturnSummary()
        {
            for (var x = this; x != null; x = x.Next)
            {
                if (x.Kind == TextKind.Return)
                {
                    return x.Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the see also summary.
        /// </summary>
        public string ResolveSeeAlso()
        {
            for (var x = this; x != null; x = x.Next)
            {
                if (x.Kind == TextKind.SeeAlso)
                {
                    return x.Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the exceptions.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ResolveThrows()
        {
            // Lazy iterator: the list is walked and Text is resolved only while the caller
            // enumerates.
            for (var x = this; x != null; x = x.Next)
            {
                // Unlike the other helpers, this one yields every Throws node rather than the
                // first, in list order, which is newest first.
                if (x.Kind == TextKind.Throws && x is ThrowsText throws_)
                {
                    yield return new KeyValuePair<string, string>(throws_.Exception, throws_.Text);
                }
            }
        }

        /// <summary>
        /// Resolves the param summary.
        /// </summary>
        public string ResolveParamSummary(int pindex)
        {
            for (var x = this; x != null; x = x.Next)
            {
                // Nodes other than ParamText report ParamIndex -1, so the Kind check together with
                // the index keeps a search for -1 from matching other nodes.
                if (x.Kind == TextKind.Param && x.ParamIndex == pindex)
                {
                    return x.Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets index of the parameter the text is connected to. Otherwise <c>-1</c>.
        /// </summary>
        public virtual int ParamIndex => -1;

        /// <summary>
        /// Gets the next text summary if any.
        /// </summary>
        public LibraryNodeText Next { get; }

        /// <summary>
        /// Next may be null, which marks the end of the list.
        /// </summary>
        protected LibraryNodeText(LibraryNodeText next)
        {
            Next = next;
        }
    }
}
