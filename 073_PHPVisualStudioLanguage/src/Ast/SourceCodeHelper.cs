/*
 * Returns source text and single lines for a parsed file. It prefers the live editor snapshot
 * attached to the file's source unit, and falls back to the file on disk, which is read once and
 * cached by case-insensitive path. The NodeReference overload of GetCode forwards to the span
 * overload. GetSourceLine turns an absolute span into a line number, the line's text and a span
 * relative to that line. For phar project files that have no readable disk file, it uses the phar
 * entry code instead. Dispose empties the cache, so the next request reads the disk again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Refactoring;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Ast.Analysis;
using Microsoft.VisualStudio.Text.Projection;
using Span = Renvilia.PHP.Text.Span;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Provides text and source lines extraction from open documents and files.
    /// </summary>
    internal class SourceCodeHelper : IDisposable
    {
        /// <summary>
        /// Stores file contents.
        /// </summary>
        private struct FileContent
        {
            /// <summary>
            /// Null when reading the file failed, because FromFile then returns the default struct;
            /// callers test it before use.
            /// </summary>
            public string Text;
            public ILineBreaks LineBreaks;

            /// <summary>
            /// Reads the whole file and computes its line breaks in one step. Any exception yields
            /// the default value with both fields null, so a missing or unreadable file becomes
            /// empty content instead of an error.
            /// </summary>
            public static FileContent FromFile(string fname)
            {
                string text;

                try
                {
                    text = File.ReadAllText(fname);
                    return new FileContent()
                    {
                        Text = text,
                        LineBreaks = Renvilia.PHP.Text.LineBreaks.Create(text),
                    };
                }
                catch
                {
                    return default(FileContent);
                }
            }
        }

        /// <summary>
        /// Failed reads are cached as well, so a file is not retried and its content is not
        /// refreshed until Dispose clears the dictionary.
        /// </summary>
        readonly ConcurrentDictionary<string, FileContent> _fcontents = new ConcurrentDictionary<string, FileContent>(StringComparer.OrdinalIgnoreCase);

        public string GetCode(IFileInfo/*!*/finfo)
        {
            // The cast below also requires finfo.Ast to be a LangElement, or it throws.
            ExceptionUtils.ThrowIfNull(finfo);

            // gets snapshot from the document
            var snapshot = AstProperties.GetTextSnapshot(((LangElement)finfo.Ast).ContainingSourceUnit);
            // Returns null when there is no open snapshot and the file could not be read.
            return snapshot != null
                ? snapshot.GetText()
                : GetFileContent(finfo.FileName).Text;
        }

        public string GetCode(IFileInfo/*!*/finfo, Span span)
        {
            ExceptionUtils.ThrowIfNull(finfo);

            // gets snapshot from the document
            var snapshot = AstProperties.GetTextSnapshot(((LangElement)finfo.Ast).ContainingSourceUnit);
            // The span is an absolute offset into the whole text. On the disk path a failed read
            // gives null through ?., and a span past the end makes Substring throw.
            return snapshot != null
                ? snapshot.GetText(span.Start, span.Length)
                : GetFileContent(finfo.FileName).Text?.Substring(span.Start, span.Length);
        }

        public string GetCode(NodeReference/*!*/reference)
        {
            return GetCode(reference.File, reference.Span);
        }

        /// <summary>
        /// Source code line.
        /// </summary>
        public class SourceLine
        {
            /// <summary>
            /// Line as plain text.
            /// </summary>
            public string/*!*/Text { get; set; }

            /// <summary>
            /// Position of the line relative to the original code.
            /// </summary>
            public Span Span { get; set; }

            /// <summary>
            /// Line number, zero based.
            /// </summary>
            public int Line { get; set; }
        }

        /// <summary>
        /// Gets source code line containing the specified text span.
        /// </summary>
        public SourceLine GetSourceLine(IFileInfo finfo, Span span)
        {
            // get snapshot
            var snapshot = AstProperties.GetTextSnapshot(((LangElement)finfo.Ast).ContainingSourceUnit);
            if (snapshot != null)
            {
                // re-map the span if the snapshot is projection (and not the source one)
                var projection = snapshot as IProjectionSnapshot;
                if (projection != null)
                {
                    // Only the start is mapped and the length is kept, so the span is assumed to
                    // lie within one source span. Predecessor affinity resolves a position on a
                    // boundary toward the preceding source span.
                    var psspan = projection.MapToSourceSnapshot(span.Start, PositionAffinity.Predecessor);
                    span = new Span(psspan.Position, span.Length);
                    snapshot = psspan.Snapshot;
                }

                //

                var line = snapshot.GetLineFromPosition(span.Start);
                // The span becomes relative to the line: a span starting at 105 on a line starting
                // at 100 gives start 5 with the same length.
                return new SourceLine()
                {
                    Line = line.LineNumber,
                    Text = line.GetText(),
                    Span = new Span(span.Start - line.Start, span.Length),
                };
            }
            else
            {
                // get file contents
                var fcontent = GetFileContent(finfo.FileName);
                string text;
                ILineBreaks lineBreaks;

                // Disk content is used only when both the text and its line breaks exist.
                if (fcontent.Text != null && fcontent.LineBreaks != null)
                {
                    text = fcontent.Text;
                    lineBreaks = fcontent.LineBreaks;
                }
                else if (finfo.Project is PharProject pharProject)
                {
                    // Phar entries are not plain files, so the text comes from the phar entry and
                    // the line breaks from the already parsed source unit.
                    var code = new PharNodeSpan(pharProject, finfo.Ast, span);
                    lineBreaks = ((LangElement)finfo.Ast).ContainingSourceUnit.LineBreaks;
                    text = code.EntryCode;
                }
                else
                {
                    // No snapshot, no readable file and no phar project leaves nothing to read the
                    // line from.
                    return null;
                }

                var lineNumber = lineBreaks.GetLineFromPosition(span.Start);
                var lspan = lineBreaks.GetLineSpan(lineNumber);

                return new SourceLine()
                {
                    Line = lineNumber,
                    Text = text != null ? text.Substring(lspan.Start, lspan.End - lspan.Start) : string.Empty,
                    Span = new Span(span.Start - lspan.Start, span.Length),
                };
            }
        }

        private FileContent GetFileContent(string/*!*/fname)
        {
            // Under concurrent first access GetOrAdd may run the factory more than once, but only
            // one result is stored and returned to every caller.
            return _fcontents.GetOrAdd(fname, (string fname2) =>
            {
                return FileContent.FromFile(fname2);
            });
        }

        #region IDisposable

        public void Dispose()
        {
            _fcontents.Clear();
        }

        #endregion
    }
}
