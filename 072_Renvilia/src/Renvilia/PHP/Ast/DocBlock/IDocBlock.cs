using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Ast.DocBlock
{
    /// <summary>
    /// A PHPDoc comment block attached to a declaration.
    /// </summary>
    public interface IDocBlock : ILangElement
    {
        /// <summary>Summary text of the block, empty when there is none.</summary>
        string Summary { get; }

        /// <summary>Whether the block has a summary.</summary>
        bool HasSummary();

        /// <summary>Whether the block has a summary, and the summary.</summary>
        bool HasSummary(out string summary);

        /// <summary>First entry (tag) of the block, linked to the following ones, or <c>null</c>.</summary>
        IDocEntry Entries { get; }

        /// <summary>Extent including the comment markers.</summary>
        Span Extent { get; set; }

        /// <summary>Enumerates the entries.</summary>
        DocBlockEntriesEnumerator<IDocEntry> GetEnumerator();
    }

    /// <summary>
    /// An entry (tag) of a PHPDoc block; entries form a linked list.
    /// </summary>
    public interface IDocEntry
    {
        /// <summary>Entry's span.</summary>
        Span Span { get; set; }

        /// <summary>The next entry, or <c>null</c>.</summary>
        IDocEntry Next { get; set; }
    }

    /// <summary>
    /// Enumerates the entries of a doc block linked list that are of type <typeparamref name="T"/>.
    /// </summary>
    public struct DocBlockEntriesEnumerator<T>
    {
        IDocEntry _next;
        T _current;

        public DocBlockEntriesEnumerator(IDocEntry first)
        {
            _next = first;
            _current = default;
        }

        public T Current => _current;

        public bool MoveNext()
        {
            while (_next != null)
            {
                var e = _next;
                _next = e.Next;
                if (e is T t)
                {
                    _current = t;
                    return true;
                }
            }

            _current = default;
            return false;
        }

        public DocBlockEntriesEnumerator<T> GetEnumerator() => this;
    }
}
