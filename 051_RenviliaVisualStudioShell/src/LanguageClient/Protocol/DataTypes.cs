using System;

namespace Renvilia.VisualStudio.Shell.LanguageClient.Protocol
{
    /// <summary>
    /// Serialization of <see cref="Text.Position"/>.
    /// </summary>
    public struct Position
    {
        /// <summary>
        /// Line and character are zero-based protocol positions; ToString gives "line:character",
        /// e.g. 3:7.
        /// </summary>
        public Position(int l, int c) { line = l; character = c; }

        public int line { get; set; }
        public int character { get; set; }

        public override string ToString() => $"{line}:{character}";
    }

    /// <summary>
    /// Serialization of <see cref="Text.Span"/>.
    /// </summary>
    public struct Range
    {
        public Range(Position start, Position end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// The length is added on the same line only; for example start 2:4 with length 5 gives end
        /// 2:9, so it must not cross a line break.
        /// </summary>
        public Range(Position start, int length) : this(start, new Position(start.line, start.character + length)) { }

        public Position start { get; set; }
        public Position end { get; set; }

        public override string ToString() => $"[{start}, {end}]";
    }

    internal class TextDocumentItem
    {
        public string uri { get; set; }
        public string languageId { get; set; }
        public int version { get; set; }
        public string text { get; set; }
    }

    internal class TextDocumentContentChangeEvent
    {
        public Range? range { get; set; }

        /// <summary>
        /// Length of the replaced range in characters, sent next to the range itself. Null (left
        /// out) when the range spans lines: the buffer no longer holds the replaced lines when the
        /// change is reported, so their length is unknown.
        /// </summary>
        public int? rangeLength { get; set; }

        public string text { get; set; }
    }

    internal class DidOpenTextDocumentParams
    {
        public TextDocumentItem textDocument { get; set; }
    }

    internal class DidCloseTextDocumentParams
    {
        public TextDocumentItem textDocument { get; set; }
    }

    internal class DidChangeTextDocumentParams
    {
        public TextDocumentItem textDocument { get; set; }
        public TextDocumentContentChangeEvent[] contentChanges { get; set; }
    }

    /// <summary>
    /// Values are written as the numbers 0, 1 and 2, so members must not be renumbered.
    /// </summary>
    public enum TextDocumentSyncKind
    {
        /// <summary>
        /// Documents should not be synced at all.
        /// </summary>
        None = 0,

        /// <summary>
        /// Documents are synced by always sending the full content
        /// of the document.
        /// </summary>
        Full = 1,

    /// <summary>
    /// Documents are synced by sending the full content on open.
    /// After that only incremental updates to the document are
    /// send.
    /// </summary>
    Incremental = 2,
    }
}
