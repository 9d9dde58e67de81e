/*
 * Exercises the text layer under the language server. It covers snapshots that map offsets to
 * lines and columns, and edits that yield new snapshots while chaining versions and recording
 * changes. It also covers spans and positions tracked across those versions, and the text document
 * that applies client edits in order. SnippetTests converts TextMate snippet syntax into typed
 * segments and back, and builds snippets with escaping and numbered placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Text.Snippets;
using Renvilia.Text.Tracking;
using Xunit;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.Tests.Text
{
    public class SnapshotTests
    {
        [Fact]
        public void LinesAndPositionsMapBothWays()
        {
            // The line breaks are mixed, \r\n after <?php and \n after echo 1;, with none at the
            // end; the length is 5+2+7+1+7 = 22, and the last argument sets the version number.
            var snap = TextSnapFactory.CreateTextSnapshot(null, "<?php\r\necho 1;\n$a = 2;", 3);

            // Count is 2 for this three-line text, one per line break.
            Assert.Equal(2, snap.Count);
            Assert.Equal(22, snap.TextLength);
            Assert.Equal(3, snap.Version.VersionNumber);
            // Line text leaves out the line break, whether it is \r\n or \n.
            Assert.Equal("<?php", snap.GetLineAsSpan(0).ToString());
            Assert.Equal("echo 1;", snap.GetLineAsSpan(1).ToString());

            snap.GetLineColumnFromPosition(12, out var line, out var column);
            Assert.Equal((1, 5), (line, column));

            // the end of the text is on the last line
            Assert.True(snap.TryGetLineAtPosition(snap.TextLength, out line));
            Assert.Equal(2, line);
        }

        [Fact]
        public void RangeChangeGivesNewTextAndRecordsTheVersion()
        {
            var snap = TextSnapFactory.CreateTextSnapshot(null, "<?php\r\necho 1;\n$a = 2;");

            // a column past the end of the line stops before its line break
            var change = TextSnapChange.CreateFromRange(snap, 1, 5, 1, 99, "42;");
            Assert.Equal(Span.FromBounds(12, 14), change.Span);

            // WithEdit returns a new snapshot numbered 7 and leaves snap unchanged. The old
            // version links forward to the new one and keeps the change that led there.
            var next = snap.WithEdit(change, 7);

            Assert.Equal("<?php\r\necho 42;\n$a = 2;", next.GetText());
            Assert.Equal("<?php\r\necho 1;\n$a = 2;", snap.GetText());
            Assert.Same(next.Version, snap.Version.Next);
            Assert.Equal(change.Span, Assert.Single(snap.Version.Changes).Span);
            Assert.Equal(7, next.Version.VersionNumber);
            // The newest version has no successor until it is edited in turn.
            Assert.Null(next.Version.Next);
        }

        [Fact]
        public void ChangesAreRelativeToTheOriginalTextAndMustNotOverlap()
        {
            var snap = TextSnapFactory.CreateTextSnapshot(null, "abcdef");

            // Spans refer to offsets in abcdef and may arrive in any order. a becomes YY, - is
            // inserted before d, and ef becomes X, giving YY+bc+-+d+X.
            var next = snap.WithEdit(new List<TextSnapChange>
            {
                new TextSnapChange(new Span(4, 2), "X"),
                new TextSnapChange(new Span(0, 1), "YY"),
                new TextSnapChange(new Span(3, 0), "-"),
            });

            Assert.Equal("YYbc-dX", next.GetText());
            // The recorded changes come back sorted by start: 0, 3, 4.
            Assert.Equal(new[] { 0, 3, 4 }, snap.Version.Changes.Select(c => c.Span.Start));

            // The spans 0..3 and 2..4 share offset 2, so the edit is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => snap.WithEdit(new List<TextSnapChange>
            {
                new TextSnapChange(new Span(0, 3), "a"),
                new TextSnapChange(new Span(2, 2), "b"),
            }));
            // 5 + 2 = 7 runs past the text length of 6.
            Assert.Throws<ArgumentOutOfRangeException>(() => snap.WithEdit(new TextSnapChange(new Span(5, 2), ""), 1));
        }

        [Fact]
        public void SpansFollowEditsForwardAndBackward()
        {
            var v0 = TextSnapFactory.CreateTextSnapshot(null, "foo(bar);");
            var v1 = v0.WithEdit(new TextSnapChange(new Span(0, 0), "$x = "), 1);   // "$x = foo(bar);"
            var v2 = v1.WithEdit(new TextSnapChange(new Span(9, 3), "baz, 1"), 2);  // "$x = foo(baz, 1);"

            // bar at 4..7 moves right by the 5 inserted characters to 9, then grows to the 6
            // characters of its replacement: (9, 6) in v2.
            var bar = v0.CreateTrackingSpan(new Span(4, 3));
            Assert.Equal(new Span(9, 6), bar.TrackSpan(v2.Version));
            Assert.Equal("baz, 1", v2.GetText(bar.TrackSpan(v2.Version)));

            // text inserted at the start joins the span only when the start is inclusive
            var foo = v0.CreateTrackingSpan(new Span(0, 3));
            // Inclusive, foo grows to cover $x = foo, giving (0, 8); exclusive, it shifts past the
            // prefix to (5, 3).
            Assert.Equal(new Span(0, 8), foo.TrackSpan(v1.Version, startInclusive: true));
            Assert.Equal(new Span(5, 3), foo.TrackSpan(v1.Version, startInclusive: false));

            // Tracking backward from v2 maps (9, 6) back to bar's original (4, 3).
            Assert.Equal(new Span(4, 3), v2.CreateTrackingSpan(new Span(9, 6)).TrackSpan(v0.Version));
            // A position at the insertion point stays at 0 by default and moves to 5, past the
            // inserted characters, when the start is not inclusive.
            Assert.Equal(0, v0.CreateTrackingPosition(0).TrackPosition(v1.Version));
            Assert.Equal(5, v0.CreateTrackingPosition(0).TrackPosition(v1.Version, startInclusive: false));

            // A snapshot with the same text but its own version history is unrelated to v0, so
            // tracking into it gives Span.Invalid for spans and -1 for positions.
            var unrelated = TextSnapFactory.CreateTextSnapshot(null, "foo(bar);");
            Assert.Equal(Span.Invalid, bar.TrackSpan(unrelated.Version));
            Assert.Equal(-1, v0.CreateTrackingPosition(1).TrackPosition(unrelated.Version));
        }

        [Fact]
        public void ReadOnlySnapshotRejectsEdits()
        {
            // Count is 1 for a\nb with lazy line breaks, and any edit of this snapshot throws
            // NotSupportedException.
            var snap = TextSnapFactory.CreateReadOnlyTextSnapshot(null, "a\nb", lazyLineBreaks: true);

            Assert.Equal(1, snap.Count);
            Assert.Throws<NotSupportedException>(() => snap.WithEdit(new TextSnapChange(new Span(0, 0), "x"), 1));
        }

        [Fact]
        public void DocumentAppliesClientChangesInOrder()
        {
            // The document starts at client version 1, and the snapshots it produces name it as
            // Owner.
            var document = new Renvilia.LanguageServer.TextDocument.TextDocument(new TextDocumentItem { Uri = "file:///a.php", Version = 1, Text = "<?php\nfoo();\n" });
            var first = document.SourceSnapshot;

            Assert.Same(document, first.Owner);
            Assert.True(document.ApplyChanges(2,
                new TextDocumentContentChangeEvent { range = new Range(new Position(1, 0), new Position(1, 3)), Text = "bar" },
                new TextDocumentContentChangeEvent { range = new Range(new Position(2, 0), new Position(2, 0)), Text = "baz();" }));

            Assert.Equal("<?php\nbar();\nbaz();", document.SourceSnapshot.GetText());
            Assert.Equal(2, document.SourceSnapshot.Version.VersionNumber);
            // The first difference is offset 6, right after <?php\n, where foo became bar.
            Assert.Equal(6, Renvilia.LanguageServer.TextDocument.TextDocument.DetermineFirstChange(first, document.SourceSnapshot));

            // a change without a range replaces the whole text
            Assert.True(document.ApplyChanges(3, new TextDocumentContentChangeEvent { Text = "x" }));
            Assert.Equal("x", document.SourceSnapshot.GetText());
            // With no changes at all, ApplyChanges returns false.
            Assert.False(document.ApplyChanges(4));
        }
    }

    public class SnippetTests
    {
        [Fact]
        public void TexMateSnippetReadsIntoSegments()
        {
            // The snippet has text, ${n:default} placeholders, an escaped \$, a $NAME variable and
            // the final tab stop $0.
            var snippet = SnippetDefinition.FromTexMate("@author ${1:me} <${2:email}> \\$x $TM_SELECTED_TEXT$0");

            // The escaped \$ becomes a plain $ in the text segment, and placeholder segments carry
            // only their default text, not their number.
            Assert.Equal(
                new[] { "Text:@author ", "Placeholder:me", "Text: <", "Placeholder:email", "Text:> $x ", "Variable:TM_SELECTED_TEXT", "TabStop:0" },
                snippet.Select(s => s.Type + ":" + s.Value));
            // Plain text keeps placeholder defaults and drops the variable; it also drops the $0
            // tab stop unless includeCursors is set.
            Assert.Equal("@author me <email> $x ", snippet.GetPlainText());
            Assert.Equal("@author me <email> $x $0", snippet.GetPlainText(includeCursors: true));
            // Writing back reproduces the input exactly, escape included.
            Assert.Equal("@author ${1:me} <${2:email}> \\$x $TM_SELECTED_TEXT$0", snippet.GetTexMateSnippet());

            // A null source and a default value both count as empty, and the default writes an
            // empty string.
            Assert.True(SnippetDefinition.FromTexMate(null).IsEmpty);
            Assert.Equal(string.Empty, default(SnippetDefinition).GetTexMateSnippet());
        }

        [Fact]
        public void BuilderEscapesTextAndLinksReplacedPlaceholders()
        {
            // SnippetBuilder is disposable, so using releases it at the end of the test.
            using var builder = new SnippetBuilder();
            // This is literal text, so each $ is escaped in the TextMate output.
            builder.Add("$a = __name__($b); __name__();");
            // Every __name__ added so far becomes placeholder 1 with default foo; both occurrences
            // share the number, so they stay linked.
            builder.ReplaceWithPlaceholder("__name__", "foo");
            builder.Add("(");
            // The default \$arg is passed through unchanged into ${2:\$arg} and reads as $arg in
            // plain text.
            builder.AddPlaceholder("\\$arg");
            // Without a default, the placeholder is a bare $3 and adds nothing to the plain text.
            builder.AddPlaceholder();
            builder.Add(")");
            // AddTabStop with no argument gives the final tab stop $0.
            builder.AddTabStop();

            var snippet = builder.Build();
            Assert.Equal("\\$a = ${1:foo}(\\$b); ${1:foo}();(${2:\\$arg}$3)$0", snippet.GetTexMateSnippet());
            Assert.Equal("$a = foo($b); foo();($arg)", snippet.GetPlainText());

            // After Reset the builder is empty, so Build gives an empty snippet.
            builder.Reset();
            Assert.True(builder.Build().IsEmpty);
        }
    }
}
