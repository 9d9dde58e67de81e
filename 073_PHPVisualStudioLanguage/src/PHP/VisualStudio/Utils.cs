using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using static PHP.VisualStudio.Language.EditorParts;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Immutable;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Xml;
using Span = Renvilia.PHP.Text.Span;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

namespace PHP.VisualStudio
{
    /// <summary>
    /// Static helpers that bridge the editor's snapshot positions, the legacy line/column TextSpan
    /// and the parser's Span, plus lookups for buffers, views, frames and files.
    /// </summary>
    static class Utils
    {
        /// <summary>
        /// Most efficient way to count new lines (in lines terms) in a text.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="chunkPosition"></param>
        /// <param name="chunkLength"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        internal static int CountChunkLines(string text, int chunkPosition, int chunkLength, ref int column)
        {
            // Scans text[chunkPosition, chunkPosition + chunkLength) and returns how many line
            // breaks it holds; column carries over from the caller and is reset after each break,
            // so it ends as the column after the chunk.
            int chunkEnd = chunkPosition + chunkLength;
            int position = chunkPosition;

            int lines = 0;

            while (position < chunkEnd)
            {
                // A multi-character break such as "\r\n" counts as one line and is skipped whole,
                // so "a\r\nb" from column 0 gives 1 line and column 1.
                int nllength = NewLineUtils.NewLineLength(text, position);
                if (nllength == 0)
                {
                    position++;
                    column++;
                    continue;
                }

                // A break that straddles chunkEnd is still counted and may push position past
                // chunkEnd, which ends the loop.
                lines++;
                column = 0;
                position += nllength;
            }

            return lines;
        }

        /// <summary>
        /// Sentinel with every field -1, returned for spans the parser marks invalid; compare with
        /// TextSpanEquals rather than by reference.
        /// </summary>
        internal static readonly TextSpan InvalidSpan = new TextSpan()
        {
            iStartLine = -1,
            iStartIndex = -1,
            iEndLine = -1,
            iEndIndex = -1,
        };

        internal static TextSpan UniteSpans(TextSpan span1, TextSpan span2)
        {
            return Microsoft.VisualStudio.Package.TextSpanHelper.Merge(span1, span2);
        }

        internal static TextSpan TextSpan(int firstline, int firstindex, int lastline, int lastindex)
        {
            return new TextSpan()
            {
                iStartLine = firstline,
                iStartIndex = firstindex,
                iEndLine = lastline,
                iEndIndex = lastindex,
            };
        }

        /// <summary>
        /// Field-by-field comparison, as TextSpan is a plain interop struct.
        /// </summary>
        internal static bool TextSpanEquals(this TextSpan span, TextSpan other) => span.iStartLine == other.iStartLine && span.iStartIndex == other.iStartIndex && span.iEndLine == other.iEndLine && span.iEndIndex == other.iEndIndex;

        internal static string GetText(this TokenInfo token, string line)
        {
            // A token whose end lies before its start is treated as empty instead of letting
            // Substring throw.
            if (token.StartIndex <= token.EndIndex)
            {
                if (token.EndIndex >= line.Length)
                {
                    // might be in a normalized state where the line's ending .. the token has zero length
                    return line.Substring(token.StartIndex);
                }
                else
                {
                    // EndIndex is inclusive here, hence the + 1: start 2 and end 4 yield three
                    // characters.
                    return line.Substring(token.StartIndex, token.EndIndex - token.StartIndex + 1);
                }
            }
            else
            {
                return string.Empty;
            }
        }
        internal static string GetText(this Renvilia.PHP.CodeSense.Parser.TokenInfo token, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
        {
            return snapshot.GetText(token.Span.ToVsSpan());
        }

        internal static string GetText(this ITextSnapshot snapshot, TextSpan span)
        {
            return snapshot.GetText(snapshot.ToSpan(span));
        }

        internal static string GetLine(this ITextSnapshot snapshot, int line)
        {
            return snapshot.GetLineFromLineNumber(line).GetText();
        }

        /// <summary>
        /// Tracks content position from one ITextVersion to another.
        /// </summary>
        /// <param name="position">Tracking content position (view).</param>
        /// <param name="versionAt">From version.</param>
        /// <param name="versionTo">To version.</param>
        /// <returns>Tranlated position from one version to another.</returns>
        public static int TrackPosition(int position, ITextVersion versionAt, ITextVersion versionTo)
        {
            // Same version means no edits between them, so tracking is skipped.
            if (versionAt.VersionNumber == versionTo.VersionNumber)
            {
                return position;
            }
            // Negative tracking keeps the point before text inserted exactly at it.
            return versionAt.CreateTrackingPoint(position, PointTrackingMode.Negative).GetPosition(versionTo);
        }

        /// <summary>
        /// Tracks content position from one ITextVersion to another.
        /// </summary>
        /// <param name="span">Tracking content position (view).</param>
        /// <param name="versionAt">From version.</param>
        /// <param name="versionTo">To version.</param>
        /// <returns>Tranlated position from one version to another.</returns>
        public static Renvilia.PHP.Text.Span TrackSpan(Renvilia.PHP.Text.Span span, ITextVersion versionAt, ITextVersion versionTo)
        {
            // Both ends are tracked on their own; an edit that deletes the whole span collapses it
            // to an empty span.
            if (versionAt.VersionNumber == versionTo.VersionNumber)
            {
                return span;
            }
            return Renvilia.PHP.Text.Span.FromBounds(
                TrackPosition(span.Start, versionAt, versionTo),
                TrackPosition(span.End, versionAt, versionTo));
        }

        /// <summary>
        /// Tracks the position from one SnapshotPoint to another.
        /// </summary>
        /// <param name="line">Tracking content line number (zero-based)</param>
        /// <param name="column">Tracking column.</param>
        /// <param name="snapshotAt">From which the position should be tracked.</param>
        /// <param name="versionTo">To which the position should be translated (null => version of <paramref name="snapshotAt"/>).</param>
        /// <returns>Tracked position.</returns>
        public static int TrackPosition(int line, int column, ITextSnapshot snapshotAt, ITextVersion versionTo)
        {
            // A null target version means the snapshot's own version, so only the line/column
            // conversion happens.
            return TrackPosition(GetPointFromLineAndColumn(snapshotAt, line, column).Position, snapshotAt.Version, versionTo ?? snapshotAt.Version);
        }

        /// <summary>
        /// Tests whether specified namespace qualified name starts with given identifier.
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="names"></param>
        /// <param name="index">Index, where partial identifier starts.</param>
        /// <returns></returns>
        internal static bool StartsWithNamespace(string identifier, Renvilia.PHP.Syntax.Name[] names, out int index)
        {
            // On success index points just past the last matched namespace segment and its
            // backslash; it stays 0 on failure.
            index = 0;

            //
            if (names == null || names.Length == 0)
            {
                return true;
            }

            var i = 0;
            for (int j = 0; j < names.Length; j++)
            {
                var name = names[j].Value;

                // Segment match ignores case, as PHP namespace names are case-insensitive.
                if (!StringUtils.StartsWithOrdinalIgnoreCaseAt(identifier, name, i))
                {
                    return false;
                }

                //
                i += name.Length;

                // The segment must end at a backslash or at the identifier's end, so "Foo" does
                // not match the start of "Foobar\X".
                if (i < identifier.Length && identifier[i] != '\\')
                {
                    return false;
                }
                // Skips the separator; if the identifier ended right after the segment, index ends
                // one past its length.
                i++;    // {namespace}\
            }

            index = i;
            return true;
        }

        /// <summary>
        /// Gets compound span of key and value part of alias (ignoring when key is missing).
        /// </summary>
        internal static Span AliasSpan(this KeyValuePair<NameRef, QualifiedNameRef> alias)
        {
            // An alias without a key spans only its qualified name.
            if (!alias.Key.Span.IsValid)
            {
                return alias.Value.Span;
            }
            else
            {
                return alias.Value.Span.CombineSafe(alias.Key.Span);
            }
        }

        internal static string TypeHintString(TypeRef tref)
        {
            if (tref == null) return null;
            return tref.ToString();
        }

        #region File extensions

        internal static readonly string TempPath = Path.GetTempPath();

        internal static bool IsAutogeneratedFile(string filename)
        {
            // Treated as generated when the path lies under the temp folder and contains a '$';
            // both checks are ordinal.
            return filename != null && filename.StartsWith(TempPath, StringComparison.Ordinal) && filename.Contains('$');
        }

        /// <summary>
        /// Gets value indicating whether specified path refers to PHAR archive.
        /// </summary>
        internal static bool IsPharFile(string filename)
            => filename != null && filename.EndsWith(".phar", StringComparison.OrdinalIgnoreCase);

        #endregion

        #region IsReadOnly

        /// <summary>
        /// Gets value indicating whether the IVsHierarchy is opened in a read-only text editor.
        /// </summary>
        /// <param name="textBuffer">Original text buffer or Project Designer's one.</param>
        /// <returns>Readonly state.</returns>
        /// <remarks>
        /// For the evaluation of the reaonly state, it is better to use IVsTextBuffer rather than DocData.CachedEditorCaption.
        /// This is because the latter's being obsolete, it can tell incorrect results in some cases. 
        /// </remarks>
        internal static bool IsReadOnly(this ITextBuffer textBuffer)
        {
            // Yields a NullReferenceException when the buffer has no IVsTextBuffer adapter in its
            // properties.
            return IsReadOnly(textBuffer.ToIVsTextBuffer());
        }

        /// <summary>
        /// Gets value indicating whether the IVsTextBuffer is opened in a read-only text editor.
        /// </summary>
        /// <param name="buffer">IVsTextBuffer.</param>
        /// <returns>Readonly state.</returns>
        /// <remarks>
        /// For the evaluation of the reaonly state, it is better to use IVsTextBuffer rather than DocData.CachedEditorCaption.
        /// This is because the latter's being obsolete, it can tell incorrect results in some cases. 
        /// </remarks>
        internal static bool IsReadOnly(this IVsTextBuffer buffer)
        {
            uint nState;
            // A failed GetStateFlags call reports the buffer as writable.
            if (ErrorHandler.Succeeded(buffer.GetStateFlags(out nState)) && (nState & (uint)BUFFERSTATEFLAGS.BSF_USER_READONLY) != 0)
            {
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Counts number of characters with white-space character, expands tabs.
        /// </summary>
        internal static int CountSpaces(string data, int count, int tabSize)
        {
            // Only whitespace is counted and other characters are skipped; each tab adds the full
            // tabSize and is not aligned to a tab stop: " \t" with size 4 gives 5.
            int spaces = 0;

            // count must not exceed data.Length.
            for (int i = 0; i < count; i++)
            {
                char c = data[i];

                if (c == '\t') spaces += tabSize;
                else if (char.IsWhiteSpace(c)) spaces += 1;
            }

            return spaces;
        }

        internal static string GetLine(this IVsTextLines lines, int i)
        {
            int length;
            // Return codes are ignored, so a bad line index can leave text null.
            lines.GetLengthOfLine(i, out length);

            string text;
            lines.GetLineText(i, 0, i, length, out text);
            return text;
        }

        internal static int GetLineCount(this IVsTextLines lines)
        {
            int count;
            if (ErrorHandler.Succeeded(lines.GetLineCount(out count)))
            {
                return count;
            }
            else
            {
                // -1 signals a failed query, distinct from an empty buffer.
                return -1;
            }
        }

        /// <summary>
        /// Test if string contains given word at given character index.
        /// First non-space occurence is taken as the start of the word.
        /// </summary>
        /// <param name="span">Matching data source.</param>
        /// <param name="word">The word to find.</param>
        /// <param name="index">At which the word must start. Then it can continue by a whitespace char or it must be at the end of inspecting data.</param>
        /// <param name="wordEndIndex">On match, an index where the word ends. Aside from method result it further indicates the word was found.</param>
        /// <returns>True if given word is at given index.</returns>
        public static bool StartsWithWord(this string data, string word, int index, out int wordEndIndex)
            => StartsWithWord(data.AsSpan(), word, index, out wordEndIndex);

        /// <summary>
        /// Test if string contains given word at given character index.
        /// First non-space occurence is taken as the start of the word.
        /// </summary>
        /// <param name="span">Matching data source.</param>
        /// <param name="word">The word to find.</param>
        /// <param name="index">At which the word must start. Then it can continue by a whitespace char or it must be at the end of inspecting data.</param>
        /// <param name="wordEndIndex">On match, an index where the word ends. Aside from method result it further indicates the word was found.</param>
        /// <returns>True if given word is at given index.</returns>
        public static bool StartsWithWord(this ReadOnlySpan<char> data, string word, int index, out int wordEndIndex)
        {
            // Stays -1 unless the word is fully matched.
            wordEndIndex = -1;

            // if string would overflow due to match word length 
            var max_index = data.Length - word.Length;
            // Leading whitespace is skipped only while the word still fits after the current
            // index.
            while (index < max_index && Char.IsWhiteSpace(data[index])) // we tolerate leading spaces
            {
                index++;
            }

            // An index past max_index cannot hold the word, which includes a word longer than the
            // data.
            if (index <= max_index)
            {
                for (int i = 0; i < word.Length; i++)
                {
                    // Comparison is ordinal and case-sensitive.
                    if (data[index] != word[i])
                    {
                        return false;   // character mismatch
                    }

                    ++index;
                }

                // Set before the boundary check, so it can be non-negative even when the result is
                // false.
                wordEndIndex = index;

                // next character must be whitespace or end of data
                return index == data.Length || char.IsWhiteSpace(data[index]);
            }

            //
            return false;
        }

        #region Snippets

        /// <summary>
        /// Gets value indicating whether the snippet is not located within this extension's directory.
        /// </summary>
        public static bool IsUserSnippet(this VsExpansion expansion)
        {
            // A snippet counts as the user's unless its path starts with this assembly's folder; a
            // null path is never a user snippet.
            return expansion.path != null &&
                   !expansion.path.StartsWith(
                       Path.GetDirectoryName(typeof(Utils).Assembly.Location),
                       StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Gets value from expansion definition element "HelpUrl".
        /// Value is expected to be an URL for documentation.
        /// </summary>
        public static string GetHelpUrl(this VsExpansion expansion)
        {
            var xmlpath = expansion.path;
            if (xmlpath != null)
            {
                try
                {
                    var xml = new XmlDocument();
                    // With no resolver, external DTDs and entities are not fetched while loading.
                    xml.XmlResolver = null;
                    xml.Load(xmlpath);
                    // Takes the first HelpUrl element anywhere in the document.
                    var nodes = xml.DocumentElement.GetElementsByTagName("HelpUrl"); // <Snippet><Header>...<HelpUrl>value
                    if (nodes != null && nodes.Count != 0)
                    {
                        var href = nodes[0].InnerText.Trim();
                        // A blank or whitespace-only value counts as not defined.
                        if (href.Length != 0)
                        {
                            return href;
                        }
                    }
                }
                catch
                {
                    // error handlgin does not matter here
                }
            }

            // expansion does not define
            return null;
        }

        #endregion

        public static Guid EditorTypeGuid(this IVsWindowFrame windowFrame)
        {
            Guid editorType;
            if (windowFrame != null && ErrorHandler.Succeeded(windowFrame.GetGuidProperty((int)__VSFPROPID.VSFPROPID_guidEditorType, out editorType)))
                return editorType;

            // Guid.Empty for a null frame or a failed property query, which no PHP editor check
            // accepts.
            return Guid.Empty;
        }

        #region Conversion

        public static IVsTextBuffer ToIVsTextBuffer(this ITextBuffer textBuffer)
        {
            // Returns null when the editor never attached an adapter to this buffer.
            if (!textBuffer.Properties.TryGetProperty<IVsTextBuffer>(typeof(IVsTextBuffer), out var vsTextBuffer))
                return null;

            return vsTextBuffer;
        }

        /// <summary>
        /// Converts or casts an IVsTextBuffer to an ITextBuffer. The editor's shims should support this.
        /// </summary>
        /// <param name="vsTextBuffer">The IVsTextBuffer.</param>
        /// <returns>The ITextBuffer.</returns>
        public static ITextBuffer ToITextBuffer(this IVsTextBuffer vsTextBuffer)
        {
            IVsUserData userData = vsTextBuffer as IVsUserData;
            if (userData == null)
            {
                // Throws rather than returning null, unlike ToIVsTextBuffer.
                throw new InvalidOperationException("The shims should allow us to cast to IVsUserData");
            }

            object codeWindowAsObject;
            Guid textBufferGuid = DefGuidList.guidIVxTextBuffer;
            ErrorHandler.ThrowOnFailure(userData.GetData(ref textBufferGuid, out codeWindowAsObject));

            ITextBuffer textBuffer = codeWindowAsObject as ITextBuffer;
            if (textBuffer == null)
            {
                throw new InvalidOperationException("user data doesnt implement the interface");
            }

            return textBuffer;
        }

        /// <summary>
        /// Converts or casts an IVsTextView to an ITextView. Because of the editor's shims, the cast should always succeed, but the conversion might fail.
        /// </summary>
        /// <param name="vsTextView">The IVsTextView.</param>
        /// <returns>The ITextView, or <c>null</c> when conversion is not possible.</returns>
        public static ITextView ToITextView(this IVsTextView vsTextView)
        {
            IVsUserData userData = vsTextView as IVsUserData;
            if (userData == null)
            {
                throw new InvalidOperationException("The IVsTextView shims should allow us to cast to IVsUserData");
            }

            Guid wpfTextViewHostGuid = DefGuidList.guidIWpfTextViewHost;
            object wpfTextViewHost;
            ErrorHandler.ThrowOnFailure(userData.GetData(ref wpfTextViewHostGuid, out wpfTextViewHost));

            IWpfTextViewHost textViewHost = wpfTextViewHost as IWpfTextViewHost;
            // The host lookup can give a non-host object; that case yields null rather than an
            // exception.
            return (textViewHost != null) ? textViewHost.TextView : null;
        }

        public static IWpfTextViewHost GetWpfTextViewHostFromVsTextView(IVsTextView viewAdapter)
        {
            return EditorAdaptersFactoryService.GetWpfTextViewHost(viewAdapter);
        }

        public static IVsWindowFrame ToIVsWindowFrame(this IVsTextView vsTextView)
        {
            if (vsTextView == null)
                throw new ArgumentNullException(nameof(vsTextView));

            // Views without IVsTextViewEx give null instead of throwing.
            if (vsTextView is IVsTextViewEx textViewEx)
            {
                // The window frame is read on the UI thread through ShellUtils.
                return ShellUtils.GetUIThread().Invoke(() =>
                {
                    textViewEx.GetWindowFrame(out var windowFrame);
                    return windowFrame;
                })
                as IVsWindowFrame;
            }

            return null;
        }

        /// <summary>
        /// Tests whether given VsTextView belongs to PHP editor window.
        /// </summary>
        public static bool IsPhpEditorFactory(this IVsTextView view)
        {
            if (view != null)
            {
                var frame = view.ToIVsWindowFrame();
                if (frame != null)
                {
                    return frame.IsPhpEditorFactory();
                }
            }

            return false;
        }

        /// <summary>
        /// Tests whether given window frame belongs to PHP editor window.
        /// </summary>
        public static bool IsPhpEditorFactory(this IVsWindowFrame frame)
        {
            // Throws for null, while the IVsTextView overload returns false first.
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            return frame.EditorTypeGuid().IsPhpEditorFactory();
        }

        /// <summary>
        /// Tests whether given IVsWindowFrame.EditorFactoryGuid is editor guid.
        /// </summary>
        public static bool IsPhpEditorFactory(this Guid editorfactory)
        {
            // Both the plain PHP editor factory and its code-page variant count as PHP editors.
            return editorfactory == PHP.VisualStudio.Language.Immutable.Constants.EditorFactoryGuid || editorfactory == PHP.VisualStudio.Language.Immutable.Constants.EditorCodePageFactoryGuid;
        }

        public static IVsCodeWindow GetIVsCodeWindow(this IVsWindowFrame windowFrame)
        {
            if (windowFrame == null)
                return null;

            Guid guidIVsCodeWindow = typeof(Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow).GUID;
            IntPtr docView;
            // A failed query or a null pointer both mean the frame hosts no code window.
            if (ErrorHandler.Failed(windowFrame.QueryViewInterface(ref guidIVsCodeWindow, out docView)) || docView == IntPtr.Zero)
                return null;

            try
            {
                return Marshal.GetObjectForIUnknown(docView) as IVsCodeWindow;
            }
            finally
            {
                Marshal.Release(docView);
            }
        }

        public static bool TryGetWindowFrame(this ITextView view, out IVsWindowFrame frame)
        {
            // Null for a null view, a view with no adapter, or an adapter without a frame.
            frame = view is null ? null : view.ToVsTextView() is IVsTextView viewAdapter ? viewAdapter.ToIVsWindowFrame() : null;
            return frame != null;
        }

        /// <summary>
        /// Gets the IVsTextView for this ITextView, or null if one doesn't exist. The editor's shims should support this.
        /// </summary>
        /// <param name="textView">This ITextView.</param>
        /// <returns>IVsTextView or <c>null</c>.</returns>
        public static IVsTextView ToVsTextView(this ITextView view)
        {
            return EditorAdaptersFactoryService.GetViewAdapter(view);
        }

        public static TextSpan ToVsTextSpan(this ITextSnapshot snapshot, Microsoft.VisualStudio.Text.Span span)
        {
            var startline = snapshot.GetLineFromPosition(span.Start);
            // An empty span maps to start equal to end; GetLineFromPosition for span.End is not
            // needed then.
            if (span.Length <= 0)
            {
                return new TextSpan()
                {
                    iStartLine = startline.LineNumber,
                    iStartIndex = span.Start - startline.Start,
                    iEndLine = startline.LineNumber,
                    iEndIndex = span.Start - startline.Start,
                };
            }
            else
            {
                // The end line is looked up at span.End, which is exclusive; a span ending on a
                // break can end on the next line at column 0.
                var endline = snapshot.GetLineFromPosition(span.End);
                return new TextSpan()
                {
                    iStartLine = startline.LineNumber,
                    iStartIndex = span.Start - startline.Start,
                    iEndLine = endline.LineNumber,
                    iEndIndex = span.End - endline.Start,
                };
            }
        }

        /// <summary>
        /// Converts Span to TextSpan on given snapshot.
        /// </summary>
        public static TextSpan ToVsTextSpan(this Span span, ITextSnapshot snapshot)
        {
            return snapshot.ToVsTextSpan(new Microsoft.VisualStudio.Text.Span(span.Start, span.Length));
        }

        /// <summary>
        /// Converts Span to TextSpan on given snapshot.
        /// </summary>
        public static TextSpan ToVsTextSpan(this Span span, ILineBreaks linebreaks)
        {
            // Invalid parser spans map to InvalidSpan instead of reaching the line lookup.
            if (!span.IsValid)
                return Utils.InvalidSpan;

            TextSpan vsspan = new TextSpan();

            TextUtils.GetLineColumnFromPosition(linebreaks, span.Start, out vsspan.iStartLine, out vsspan.iStartIndex);

            if (span.Length == 0)
            {
                vsspan.iEndIndex = vsspan.iStartIndex;
                vsspan.iEndLine = vsspan.iStartLine;
                return vsspan;
            }
            else
            {
                TextUtils.GetLineColumnFromPosition(linebreaks, span.End, out vsspan.iEndLine, out vsspan.iEndIndex);
                return vsspan;
            }
        }

        /// <summary>
        /// Converts PHP.Core span to VS span.
        /// </summary>
        public static Microsoft.VisualStudio.Text.Span ToVsSpan(this Renvilia.PHP.Text.Span span)
        {
            return new Microsoft.VisualStudio.Text.Span(span.Start, span.Length);
        }

        /// <summary>
        /// Converts VS span to PHP.Core span.
        /// </summary>
        public static Renvilia.PHP.Text.Span ToSpan(this Microsoft.VisualStudio.Text.Span span)
        {
            return new Renvilia.PHP.Text.Span(span.Start, span.Length);
        }

        public static Renvilia.PHP.Text.Span GetLineSpan(this ILineBreaks linebreaks, int line)
        {
            // Valid lines are 0..Count, as Count line breaks make Count + 1 lines.
            if (line < 0 || line > linebreaks.Count)
            {
                return Span.Invalid;
            }

            // A line starts where the previous line's break ends; line 0 starts at 0.
            var start = (line == 0) ? 0 : linebreaks.EndOfLineBreak(line - 1);
            // The last line ends at the text's end; others end after their break, so a break
            // belongs to its line.
            var end = (line == linebreaks.Count) ? linebreaks.TextLength : linebreaks.EndOfLineBreak(line);

            return Span.FromBounds(start, end);
        }

        public static Renvilia.PHP.Text.Span GetLineOnPositionSpan(this ILineBreaks linebreaks, int position)
        {
            // position == TextLength is accepted and resolves to the last line.
            if (position < 0 || position > linebreaks.TextLength)
            {
                return Span.Invalid;
            }

            int line = TextUtils.GetLineFromPosition(linebreaks, position);
            return GetLineSpan(linebreaks, line);
        }

        /// <summary>
        /// Gets short position from absolute position.
        /// </summary>
        public static ShortPosition ToShortPosition(this int position, ILineBreaks linebreaks)
        {
            // A negative position gives ShortPosition.Invalid without any lookup.
            if (position < 0)
                return ShortPosition.Invalid;

            TextUtils.GetLineColumnFromPosition(linebreaks, position, out int line, out int column);

            return new ShortPosition(line, column);
        }

        public static ShortPosition ToShortPosition(this int position, ITextSnapshot snapshot)
        {
            if (position < 0)
                return ShortPosition.Invalid;

            // The result is ignored; past the snapshot's end the line and column are -1.
            snapshot.TryGetLineColFromPosition(position, out int line, out int column);

            return new ShortPosition(line, column);
        }

        /// <summary>
        /// Converts VsTextspan to shorter span.
        /// </summary>
        public static Span ToSpan(this ILineBreaks linebreaks, TextSpan span)
        {
            // The start line's offset is the end of the previous break; line 0 or less starts at
            // 0.
            var lineStart = span.iStartLine <= 0 ? 0 : linebreaks.EndOfLineBreak(span.iStartLine - 1);
            var start = lineStart + span.iStartIndex;

            // lineStart is reused when the span stays on one line, saving a second lookup.
            if (span.iStartLine < span.iEndLine)
                lineStart = span.iEndLine <= 0 ? 0 : linebreaks.EndOfLineBreak(span.iEndLine - 1);

            var end = lineStart + span.iEndIndex;

            //
            return Span.FromBounds(start, end);
        }

        public static int ToPosition(this ILineBreaks linebreaks, int line, int col)
        {
            // Columns are added without a check against the line's length.
            return (line <= 0 ? 0 : linebreaks.EndOfLineBreak(line - 1)) + col;
        }

        public static int ToPosition(this ShortPosition pos, ILineBreaks linebreaks)
        {
            // Unlike ToPosition(line, col), a negative line is not clamped to 0 here.
            return (pos.Line == 0 ? 0 : linebreaks.EndOfLineBreak(pos.Line - 1)) + pos.Column;
        }

        /// <summary>
        /// Converts Microsoft VsTextSpan to CLR TextSpan.
        /// </summary>
        /// <param name="snapshot">Snapshot.</param>
        /// <param name="span">VS span.</param>
        /// <returns>CLR compatible version of span.</returns>
        public static Microsoft.VisualStudio.Text.Span ToSpan(this ITextSnapshot snapshot, TextSpan span)
        {
            // Both points come from GetPointFromLineAndColumn, so a negative column throws.
            SnapshotPoint start = snapshot.GetPointFromLineAndColumn(span.iStartLine, span.iStartIndex),
                          end = snapshot.GetPointFromLineAndColumn(span.iEndLine, span.iEndIndex);

            return Microsoft.VisualStudio.Text.Span.FromBounds(start, end);
        }

        public static SnapshotSpan ToSnapshotSpan(this ITextSnapshot snapshot, TextSpan span)
        {
            return new SnapshotSpan(snapshot, snapshot.ToSpan(span));
        }

        #endregion

        #region TextLines

        public static void SetText(this IVsTextLines lines, int startLine, int startCol, int endLine, int endCol, string text)
        {
            // A null text replaces the range with nothing.
            int length = (text != null) ? text.Length : 0;
            // The text is copied to COM memory because ReplaceLines takes a raw pointer; it is
            // freed in finally even when the call fails.
            IntPtr ptr = Marshal.StringToCoTaskMemAuto(text);
            try
            {
                ErrorHandler.ThrowOnFailure(lines.ReplaceLines(startLine, startCol, endLine, endCol, ptr, length, null));
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }
        /// <summary>
        /// Tries to extract line:col from given snapshot.
        /// </summary>
        /// <param name="snapshot">Source snapshot (often of IVsTextView encapsulated ITextView)</param>
        /// <param name="position">Character index in source data.</param>
        /// <param name="line">0 based index of line.</param>
        /// <param name="col">0 based is inline column - character index inside line.</param>
        /// <returns>Succesful result indicator.</returns>
        public static bool TryGetLineColFromPosition(this ITextSnapshot snapshot, int index, out int line, out int col)
        {
            line = -1;
            col = -1;
            // index == snapshot.Length is allowed, as a caret after the last character.
            if (index < 0 || index > snapshot.Length)
                return false;

            var snapline = snapshot.GetLineFromPosition(index);

            line = snapline.LineNumber;
            // Column is the offset from the line start; for a position inside a line break it can
            // equal the line's length or more.
            col = index - snapline.Start;

            return true;
        }

        /// <summary>
        /// Gets position of line and column number in the given snapshot.
        /// </summary>
        public static SnapshotPoint GetPointFromLineAndColumn(this ITextSnapshot snapshot, int line, int column)
        {
            if (column < 0)
                throw new ArgumentOutOfRangeException(nameof(column));

            // Columns are not checked against the line's length, so a large one runs into later
            // lines.
            return snapshot.GetLineFromLineNumber(line).Start + column;
        }

        public static TextSpan? TryGetTextSpan(SnapshotPoint start, SnapshotPoint end)
        {
            return TryGetTextSpan(start.Snapshot, start.Position, end.Position);
        }

        public static TextSpan? TryGetTextSpan(ITextSnapshot snapshot, int start, int end)
        {
            TextSpan span = new TextSpan();
            // Null when either end falls outside the snapshot.
            if (TryGetLineColFromPosition(snapshot, start, out span.iStartLine, out span.iStartIndex) &&
                TryGetLineColFromPosition(snapshot, end, out span.iEndLine, out span.iEndIndex))
                return span;

            return null;
        }
        #endregion

        #region IVsTextView

        public static IVsTextLines GetBuffer(this IVsTextView textViewAdapter)
        {
            IVsTextLines lines;
            ErrorHandler.ThrowOnFailure(textViewAdapter.GetBuffer(out lines));
            return lines;
        }

        /// <summary>
        /// Gets full path name or <c>null</c> if view is not associated with a file.
        /// </summary>
        public static string GetFilePath(this ITextView view) => view.GetTextDocument()?.FilePath;

        /// <summary>
        /// Gets full path name or <c>null</c> if view is not associated with a file.
        /// </summary>
        public static string GetFilePath(this IVsTextView textViewAdapter) => ((IVsTextBuffer)textViewAdapter.GetBuffer()).GetFilePath();

        /// <summary>
        /// Gets full path name or <c>null</c> if view is not associated with a file.
        /// </summary>
        public static string GetFilePath(this ITextBuffer textBuffer) => textBuffer.ToIVsTextBuffer().GetFilePath();

        private static string GetFilePath(IPersistFileFormat persistFileFormat)
        {
            if (persistFileFormat == null)
            {
                throw new ArgumentNullException(nameof(persistFileFormat));
            }

            string fileName;
            uint format;
            // Throws when the buffer cannot report its current file.
            ErrorHandler.ThrowOnFailure(persistFileFormat.GetCurFile(out fileName, out format));

            return fileName;
        }

        /// <summary>
        /// Gets full path name or <c>null</c> if view is not associated with a file.
        /// </summary>
        public static string GetFilePath(this IVsTextBuffer vsTextLines) => GetFilePath((IPersistFileFormat)vsTextLines);

        /// <summary>
        /// gets primary selection. the starting point may not be same as caret!
        /// </summary>
        public static TextSpan GetSelectionSpan(this IVsTextView view)
        {
            TextSpan[] span = new TextSpan[1];
            // The array holds one element because the interop call writes its result there.
            ErrorHandler.ThrowOnFailure(view.GetSelectionSpan(span));
            return span[0];
        }

        #endregion

        #region Other things

        /// <summary>
        /// Tests whether specified encoding is UTF8 with generated byte order mark.
        /// </summary>
        internal static bool IsUTF8WithSignature(Encoding enc) => enc is UTF8Encoding /*nor for NoByteOrderMarkEncoding, nor for subclasses*/ && (enc as UTF8Encoding).GetPreamble().Length != 0;

        internal static ImageSource GetGlyph(this IGlyphService service, int glyph)
        {
            // The int packs group and item: the remainder mod 6 is the item and the rest is the
            // group, so 13 means group 12 with item 1.
            var glyphItem = (StandardGlyphItem)(glyph % 6);
            return GlyphService.GetGlyph((StandardGlyphGroup)(glyph - (int)glyphItem), glyphItem);
        }

        /// <summary>
        /// In case given object implements IDisposable (if it is not null),
        /// it is disposed with exceptions catched and handled to exception test site.
        /// </summary>
        /// <param name="object"></param>
        /// <returns>True if disposable call was executed.</returns>
        internal static bool TryDispose(this object @object)
        {
            // Dispose errors are passed to ExceptionUtils.HandleException rather than rethrown;
            // true still means Dispose was called.
            var disposable = @object as IDisposable;
            if (disposable != null)
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    ExceptionUtils.HandleException(ex);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Raise event if given handler is not <c>null</c>.
        /// </summary>
        internal static void Dispatch<TArgs>(this ITextView view, EventHandler<TArgs> handler, object source, TArgs eventarg)
        {
            // The view is required even when handler is null.
            if (view == null) throw new ArgumentNullException();

            if (handler != null)
            {
                // raise event in safe mode

                var wpfView = view as IWpfTextView;
                if (wpfView != null && wpfView.VisualElement != null)
                {
                    var dispatcher = wpfView.VisualElement.Dispatcher;
                    // From a thread other than the view's, the event is queued on the view's
                    // dispatcher and this method returns at once.
                    if (dispatcher != null && dispatcher.Thread != System.Threading.Thread.CurrentThread)
                    {
                        // dispatch async
                        dispatcher.BeginInvoke(handler, source, eventarg);
                        return;
                    }
                }

                // On the view's thread, or without a WPF view, the event runs now and
                // GuardedOperations handles its exceptions.
                GuardedOperations.RaiseEvent<TArgs>(source, handler, eventarg);
            }
        }

        #endregion
    }
}
