/*
 * Tests the PHP editor's classifiers, AST provider, quick info, PCRE tokenizer and doc snippet
 * builder over test buffers. The static constructor installs doubles into EditorParts and writes a
 * fake options service into a private static field before any test runs. Parsed then makes a
 * buffer, attaches a project and blocks until the AST provider raises AstChanged, so every test
 * reads a finished parse. The undo test instead drives the provider's change handler by
 * reflection, with a buffer whose current snapshot can be swapped.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.CodeSnippets;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Editor.MEF;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using Renvilia.PHP.ControlFlow.TypeRef;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.Tests.CodeModel;
using Xunit;

namespace Renvilia.Tests.Editor
{
    /// <summary>
    /// The PHP editor's classifiers and quick info over a test text buffer; the IDE's services they
    /// ask for are doubles: no text documents, classification types named as asked, the default options.
    /// </summary>
    public class PhpEditorTests
    {
        /// <summary>
        /// Runs once, before the first test of the class; the doubles it installs are static and
        /// shared by all tests.
        /// </summary>
        static PhpEditorTests()
        {
            // TryGetTextDocument answers false, so no buffer has a document behind it; any other
            // call throws through Unknown, so unexpected use shows up as a failure.
            EditorParts.TextDocumentFactoryService = Fake.Of<ITextDocumentFactoryService>((m, a) => m == "TryGetTextDocument" ? false : Fake.Unknown(m));
            // Each requested classification type is a fresh fake whose Classification returns the
            // name it was asked for (a[0]), so the tests compare spans by plain strings such as
            // "PHP Doc - Tag".
            EditorParts.ClassificationTypeRegistryService = Fake.Of<IClassificationTypeRegistryService>((m, a) => m == "GetClassificationType"
                ? Fake.Of<IClassificationType>((m2, _) => m2 == "get_Classification" ? a[0] : Fake.Unknown(m2))
                : Fake.Unknown(m));
            var advanced = Fake.Of<IAdvancedOptions>((m, a) => m == "get_HighlightToDo" ? true : Fake.Unknown(m));
            // Writes the double into the private static field _lazyinstance of OptionsService,
            // replacing whatever instance it held, for the whole process.
            typeof(OptionsService).GetField("_lazyinstance", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Fake.Of<IOptionsService>((m, a) => m == "get_AdvancedOptions" ? advanced : Fake.Unknown(m)));
        }

        /// <summary>A buffer of <paramref name="code"/> in <paramref name="project"/>, once the editor has parsed it.</summary>
        static ITextBuffer Parsed(string code, IProjectContainer project = null)
        {
            var buffer = TestTextBuffer.Create(code);
            // The key is set even when project is null, so it is present in the properties in
            // every case.
            buffer.Properties[typeof(IProjectContainer)] = project;
            using var parsed = new ManualResetEventSlim();
            AstProvider.GetProvider(buffer).AstChanged += (s, e) => parsed.Set();
            // The wait ends at the first AstChanged or fails the test after ten seconds.
            Assert.True(parsed.Wait(TimeSpan.FromSeconds(10)));
            return buffer;
        }

        [Fact]
        public void DocAndToDoClassifiers_ColourTheCommentsOfTheParse()
        {
            var code = "<?php\n/**\n * @param int $a\n */\nfunction f($a) {}\n// TODO: remove\n";
            var buffer = Parsed(code);
            // The span covers the whole text, from 0 to code.Length.
            var all = new SnapshotSpan(buffer.CurrentSnapshot, 0, code.Length);

            var doc = new PhpDocClassifierProvider().GetClassifier(buffer).GetClassificationSpans(all);
            Assert.Contains(doc, s => s.ClassificationType.Classification == "PHP Doc - Tag" && s.Span.GetText() == "@param");
            Assert.Contains(doc, s => s.ClassificationType.Classification == "PHP Doc - Variable" && s.Span.GetText() == "$a");

            var todo = new PhpToDoClassifierProvider().GetClassifier(buffer).GetClassificationSpans(all);
            Assert.Equal("TODO: remove", Assert.Single(todo).Span.GetText());
        }

        [Fact]
        public void AstProvider_AfterAnUndo_ParsesTheRestoredText()
        {
            // an edit (version 1), then an undo back to the text of version 0
            var current = TestTextBuffer.Create("<?php\nfunction b() {}\n", versionNumber: 1, reiterated: 1).CurrentSnapshot;
            // As in Parsed, the project key is present, here set to null.
            var properties = new PropertyCollection();
            properties[typeof(IProjectContainer)] = null;
            // The lambda reads current at every call, so reassigning current below changes the
            // snapshot the provider sees without making a new buffer.
            var buffer = Fake.Of<ITextBuffer>((m, a) => m switch
            {
                "get_Properties" => properties,
                "get_CurrentSnapshot" => current,
                "get_ContentType" => current.ContentType,
                _ => Fake.Unknown(m),
            });
            var provider = AstProvider.GetProvider(buffer);
            using var parsed = new ManualResetEventSlim();
            provider.AstChanged += (s, e) => parsed.Set();
            Assert.True(parsed.Wait(TimeSpan.FromSeconds(10)));

            // Reset so that the wait below can only end on the second parse.
            parsed.Reset();
            // Version 2 says it reiterates version 0 while its text differs from the version 1 the
            // provider has already parsed.
            current = TestTextBuffer.Create("<?php\nfunction a() {}\n", versionNumber: 2, reiterated: 0).CurrentSnapshot;
            // Fake ignores event accessors, so the buffer raises no change event; the private
            // buffer_PostChanged handler is called by reflection instead.
            typeof(AstProvider).GetMethod("buffer_PostChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(provider, new object[] { buffer, EventArgs.Empty });
            // The result of this wait is not checked; the assert below decides, requiring the AST
            // to belong to the new snapshot object itself.
            parsed.Wait(TimeSpan.FromSeconds(1));
            Assert.Same(current, provider.CurrentSnapshotAst?.GetTextSnapshot());
        }

        [Fact]
        public void QuickInfo_OfACalledFunction_GivesItsSignatureAndSummary()
        {
            var project = new TestProject();
            project.AddFile("lib.php", "<?php\n/** Adds one. */\nfunction add_one(int $a, $b = 2): int { return $a + 1; }\n");
            var code = "<?php\necho add_one(1);\n";
            var buffer = Parsed(code, project);

            // IndexOf finds "one" inside add_one: "<?php\n" is 6 characters, "echo " 5 and "add_"
            // 4, so the point is 15, within the called name.
            Assert.True(PhpQuickInfoSource.TryGetNode(new SnapshotPoint(buffer.CurrentSnapshot, code.IndexOf("one")), out var info, out var node, out var overloads));
            var text = string.Concat(QuickInfoContentHelper.BuildQuickInfo(node.OriginalNode, null, new TypeRefContext(), info.Context.Naming, node.Binding, overloads).Select(t => t.Text));
            // The optional $b is shown in brackets with its default, and the declared return type
            // follows the colon.
            Assert.Equal("add_one(int $a [, $b = 2]): int", text);
            // The summary comes from the doc comment of add_one in lib.php, reached through the
            // project.
            Assert.Equal("Adds one.", string.Concat(QuickInfoContentHelper.BuildDescription(node.OriginalNode, info.Context.Naming, project).Select(t => t.Text)));

            // Position 2 lies inside the opening tag, where no node is found.
            Assert.False(PhpQuickInfoSource.TryGetNode(new SnapshotPoint(buffer.CurrentSnapshot, 2), out _, out _, out _));
        }

        [Fact]
        public void PcreTokens_OfAPatternEndingInAnUnclosedCountedQuantifier()
        {
            // Assert.Single shows that only ^ becomes a token: the literal a and the unclosed {1,2
            // give none, and tokenizing does not throw.
            var token = Assert.Single(PcreToken.Tokenize("/^a{1,2", raw: true));
            Assert.Equal(PcreToken.KindEnum.Anchor, token.Kind);
        }

        [Fact]
        public void PhpDocSnippet_OfAFunction_TakesNoThrowFromOutsideItsBody()
        {
            var code = "<?php\nfunction f()\n{\n}\nthrow new \\LogicException();\n";
            var snippet = PHPDocSnippet.BuildPHPDocSnippet(code, 1, "\n", new TestProject()).ToString();
            // Replacing CRLF makes the comparison hold whichever line breaks the builder writes;
            // the throw after f's closing brace must not add a @throws line.
            Assert.Equal("/**\n * Summary of f\n */", snippet.Replace("\r\n", "\n"));
        }
    }
}
