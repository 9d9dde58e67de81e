/*
 * Answers line-break queries over a live editor text buffer. Every public member first calls
 * RefreshLineBreaks, which compares the cached snapshot with the buffer's current one and rebuilds
 * the line-break table from the full text only when they differ. The query is then delegated to
 * the cached table, directly or through TextUtils.
 */
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    /// Implements <see cref="ILineBreaks"/> interface above the <see cref="ITextBuffer"/>.
    /// </summary>
    public class BufferLineBreaks : ILineBreaks
    {
        private ITextBuffer/*!*/_buffer;
        private ILineBreaks/*!*/_lines;
        /// <summary>
        /// The snapshot that _lines was built from. It is compared by reference only.
        /// </summary>
        private ITextSnapshot _version;

        /// <summary>
        /// Builds the table at once, so _lines is not null before the first query.
        /// </summary>
        public BufferLineBreaks(ITextBuffer/*!*/buffer) { _buffer = buffer; RefreshLineBreaks(); }

        #region ILineBreaks members implementing by the refreshing

        public int Count
        {
            get
            {
                RefreshLineBreaks();
                return _lines.Count;
            }
        }

        public int TextLength
        {
            get
            {
                RefreshLineBreaks();
                return _lines.TextLength;
            }
        }

        public int EndOfLineBreak(int index)
        {
            RefreshLineBreaks();
            return _lines.EndOfLineBreak(index);
        }

        public void GetLineColumnFromPosition(int position, out int line, out int column)
        {
            RefreshLineBreaks();
            TextUtils.GetLineColumnFromPosition(_lines, position, out line, out column);
        }

        public int GetLineFromPosition(int position)
        {
            RefreshLineBreaks();
            return TextUtils.GetLineFromPosition(_lines, position);
        }

        public bool TryGetLineAtPosition(int position, out int line)
        {
            RefreshLineBreaks();
            return _lines.TryGetLineAtPosition(position, out line);
        }

        #endregion

        private void RefreshLineBreaks()
        {
            // Editor snapshots are immutable, and each edit produces a new one. A different
            // reference therefore means the text may have changed.
            if (!object.ReferenceEquals(_version, _buffer.CurrentSnapshot))
            {
                _version = _buffer.CurrentSnapshot;
                // Each change leads to a full rescan of the whole text on the next query, not an
                // incremental update.
                _lines = LineBreaks.Create(_buffer.CurrentSnapshot.GetText());
            }
        }
    }
}
