/*
 * Provides test doubles for editor interfaces, built on DispatchProxy. Fake routes every call to a
 * delegate keyed by member name. TestTextBuffer wires a content type, a version, lines and a
 * snapshot around one fixed string. The doubles refer to each other through captured locals
 * (buffer, snapshot) that are assigned after the lambdas are made, so their delegates work only
 * once Create has returned.
 */
using System;
using System.Reflection;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Text;
using VsSpan = Microsoft.VisualStudio.Text.Span;

namespace Renvilia.Tests.Editor
{
    /// <summary>
    /// An interface whose calls <see cref="Answer"/> answers (events are ignored).
    /// </summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Gets the member name as the runtime sees it, property getters as get_X and indexers as
        /// get_Item, together with the argument array.
        /// </summary>
        Func<string, object[], object> _answer;

        public static T Of<T>(Func<string, object[], object> answer)
        {
            // Create builds a proxy type that implements T and derives from Fake; the cast through
            // object reaches its private field.
            var fake = Create<T, Fake>();
            ((Fake)(object)fake)._answer = answer;
            return fake;
        }

        /// <summary>
        /// Any member whose name starts with add_ or remove_ returns null, so subscribing to an
        /// event does nothing; everything else goes to _answer.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
            => method.Name.StartsWith("add_") || method.Name.StartsWith("remove_") ? null : _answer(method.Name, args);

        /// <summary>
        /// Declared as returning object so it fits switch arms and conditionals; it always throws.
        /// </summary>
        public static object Unknown(string member) => throw new NotSupportedException(member);
    }

    /// <summary>
    /// A test double of the editor's text buffer: one snapshot of a text that never changes, by default
    /// version 0 reiterating version 0.
    /// </summary>
    static class TestTextBuffer
    {
        public static ITextBuffer Create(string text, string contentType = "Phalanger", int versionNumber = 0, int reiterated = 0)
        {
            ITextBuffer buffer = null;
            ITextSnapshot snapshot = null;
            var lines = LineBreaks.Create(text);
            var properties = new PropertyCollection();
            var type = Fake.Of<IContentType>((m, a) => m switch
            {
                "get_TypeName" => contentType,
                "IsOfType" => string.Equals((string)a[0], contentType, StringComparison.OrdinalIgnoreCase),
                _ => Fake.Unknown(m),
            });
            var version = Fake.Of<ITextVersion>((m, a) => m switch
            {
                "get_VersionNumber" => versionNumber,
                "get_ReiteratedVersionNumber" => reiterated,
                "get_TextBuffer" => buffer,
                "get_Length" => text.Length,
                _ => Fake.Unknown(m),
            });
            // Line n starts after break n-1 (at 0 for the first line) and ends after break n, or
            // at the end of the text when n is not below lines.Count.
            ITextSnapshotLine Line(int n) => Fake.Of<ITextSnapshotLine>((m, a) => m switch
            {
                "get_LineNumber" => n,
                "get_Start" => new SnapshotPoint(snapshot, n == 0 ? 0 : lines.EndOfLineBreak(n - 1)),
                "get_EndIncludingLineBreak" => new SnapshotPoint(snapshot, n < lines.Count ? lines.EndOfLineBreak(n) : text.Length),
                _ => Fake.Unknown(m),
            });
            snapshot = Fake.Of<ITextSnapshot>((m, a) => m switch
            {
                "get_TextBuffer" => buffer,
                "get_Version" => version,
                "get_ContentType" => type,
                "get_Length" => text.Length,
                "get_LineCount" => lines.Count + 1,
                "get_Item" => text[(int)a[0]],
                "GetText" => a.Length == 0 ? text : a[0] is VsSpan s ? text.Substring(s.Start, s.Length) : text.Substring((int)a[0], (int)a[1]),
                "GetLineNumberFromPosition" => lines.GetLineFromPosition((int)a[0]),
                "GetLineFromLineNumber" => Line((int)a[0]),
                "GetLineFromPosition" => Line(lines.GetLineFromPosition((int)a[0])),
                _ => Fake.Unknown(m),
            });
            // The buffer is assigned last; version and snapshot read it only when called.
            buffer = Fake.Of<ITextBuffer>((m, a) => m switch
            {
                "get_Properties" => properties,
                "get_CurrentSnapshot" => snapshot,
                "get_ContentType" => type,
                _ => Fake.Unknown(m),
            });
            return buffer;
        }
    }
}
