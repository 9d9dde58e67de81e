/*
 * Drives the PHP language server end to end through LspClient: each test sends LSP requests or
 * notifications and checks the JSON the server sends back, addressing text by zero-based line and
 * character positions in the Greeter source. PhpServerTests shares one server across all its
 * tests, built by the Server fixture over the Workspace files with src/Greeter.php open, so those
 * tests only ask and never edit Greeter.php. PhpServerWorkspaceTests starts a fresh LspClient per
 * test because each one edits files, adds folders, changes configuration or starts the MCP
 * endpoint. Checks on indexed results hand a request and a condition to LspClient.Wait rather than
 * asserting on a single reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Renvilia.Tests.LanguageServer
{
    /// <summary>
    /// The language server as its program starts it: LSP messages in, messages out, on a workspace the tests write.
    /// </summary>
    public class PhpServerTests : IClassFixture<PhpServerTests.Server>
    {
        public const string Greeter = @"<?php
namespace App;

interface Speaker { public function speak(string $who): string; }

/** A greeter. */
class Greeter implements Speaker
{
    public function speak(string $who): string
    {
        return ""Hello "" . $who;
    }
}

function main() {
    $g = new Greeter();
    echo $g->speak(""world"");
    undefined_fn();
}
";

        /// <summary>
        /// Returns a new dictionary on each call, so every LspClient gets its own map of relative
        /// paths to contents. composer.json maps App\ to src/. installed.json declares acme/lib
        /// with install-path ../acme/lib, which is relative to vendor/composer and so means
        /// vendor/acme/lib. Its empty PSR-4 directory puts Acme\Util at the package root, and
        /// TheWorkspaceIsIndexedWithItsComposerPackage relies on that pairing.
        /// </summary>
        public static Dictionary<string, string> Workspace() => new()
        {
            ["composer.json"] = @"{ ""name"": ""demo/app"", ""require"": { ""acme/lib"": ""1.0"" }, ""autoload"": { ""psr-4"": { ""App\\"": ""src/"" } } }",
            ["vendor/composer/installed.json"] = @"{""packages"":[{""name"":""acme/lib"",""version"":""dev-main"",""type"":""library"",""install-path"":""../acme/lib"",""autoload"":{""psr-4"":{""Acme\\"":""""}}}],""dev"":true,""dev-package-names"":[]}",
            ["vendor/acme/lib/Util.php"] = "<?php\nnamespace Acme;\nclass Util { public static function id($x) { return $x; } }\n",
            ["src/Greeter.php"] = Greeter,
        };

        /// <summary>One server for the requests that change nothing.</summary>
        public sealed class Server : IDisposable
        {
            /// <summary>
            /// xUnit creates this once for the whole PhpServerTests class through IClassFixture and
            /// disposes it after the last test. Every test in that class therefore talks to this
            /// same server and sees any documents earlier tests opened.
            /// </summary>
            public LspClient Client { get; } = new LspClient(Workspace());

            /// <summary>
            /// Greeter.php is opened before any test runs, so tests can query it at once; the
            /// diagnostics published for it are what
            /// OpeningAFilePublishesItsProblemsAndDiagnosticsRequestsAnswer waits for.
            /// </summary>
            public Server() => Client.Open("src/Greeter.php");

            public void Dispose() => Client.Dispose();
        }

        /// <summary>
        /// xUnit builds a new PhpServerTests instance per test, but these fields always point at
        /// the fixture's single client.
        /// </summary>
        readonly LspClient _client;
        readonly string _uri;

        public PhpServerTests(Server server)
        {
            _client = server.Client;
            // Assertions compare returned URIs with this string, so they require the server to
            // echo the URI in the form client.Uri builds.
            _uri = _client.Uri("src/Greeter.php");
        }

        /// <summary>
        /// Builds LSP TextDocumentPositionParams for Greeter.php with zero-based line and
        /// character, so At(16, 14) lands on the p of speak in echo $g-&gt;speak("world").
        /// </summary>
        object At(int line, int character) => new { textDocument = new { uri = _uri }, position = new { line, character } };

        /// <summary>
        /// Parameters for requests that take only the document, such as documentSymbol, codeLens
        /// and semanticTokens/full.
        /// </summary>
        object Doc => new { textDocument = new { uri = _uri } };

        /// <summary>
        /// An LSP range whose end is exclusive: Range(17, 4, 17, 16) covers exactly twelve
        /// characters starting at column 4.
        /// </summary>
        static object Range(int l0, int c0, int l1, int c1) => new { start = new { line = l0, character = c0 }, end = new { line = l1, character = c1 } };

        /// <summary>
        /// Flattens an LSP range into a tuple so whole ranges compare with Assert.Equal, and Item1,
        /// the start line, serves line-only checks.
        /// </summary>
        static (int, int, int, int) RangeOf(JsonElement range)
        {
            var s = range.GetProperty("start");
            var e = range.GetProperty("end");
            return (s.GetProperty("line").GetInt32(), s.GetProperty("character").GetInt32(), e.GetProperty("line").GetInt32(), e.GetProperty("character").GetInt32());
        }

        [Fact]
        public void InitializeAnnouncesTheProvidersAndTheCommands()
        {
            // Initialize is read as the server's answer to initialize, so these checks look at the
            // capabilities it announced, not at a fresh request.
            var capabilities = _client.Initialize.GetProperty("capabilities");
            Assert.True(capabilities.GetProperty("hoverProvider").GetBoolean());
            Assert.True(capabilities.GetProperty("documentRangeFormattingProvider").GetBoolean());
            Assert.True(capabilities.GetProperty("completionProvider").GetProperty("resolveProvider").GetBoolean());
            // Contains only requires both names to be present; the server may list further
            // commands.
            var commands = capabilities.GetProperty("executeCommandProvider").GetProperty("commands").EnumerateArray().Select(c => c.GetString()).ToList();
            Assert.Contains("renvilia:organizeUses", commands);
            Assert.Contains("renvilia:adddocblock", commands);
        }

        [Fact]
        public void OpeningAFilePublishesItsProblemsAndDiagnosticsRequestsAnswer()
        {
            // The predicate accepts only a publication for Greeter.php that carries at least one
            // diagnostic.
            var published = _client.WaitFor("textDocument/publishDiagnostics", p => p.GetProperty("uri").GetString() == _uri && p.GetProperty("diagnostics").GetArrayLength() > 0);
            var diagnostic = published.GetProperty("diagnostics")[0];
            Assert.Equal("PHP0417", diagnostic.GetProperty("code").GetString());
            Assert.Equal((17, 4, 17, 16), RangeOf(diagnostic.GetProperty("range")));

            // The answer is read as an array of per-file entries, one of which must name
            // Greeter.php with the same PHP0417 code.
            var workspace = _client.Request("workspace/diagnostics", new { previousResultIds = Array.Empty<object>() });
            Assert.Contains(workspace.EnumerateArray(), f => f.GetProperty("uri").GetString() == _uri
                && f.GetProperty("diagnostics").EnumerateArray().Any(d => d.GetProperty("code").GetString() == "PHP0417"));

            // Pulling diagnostics for one document must return a report of kind "full".
            var report = _client.Request("textDocument/diagnostic", Doc);
            Assert.Equal("full", report.GetProperty("kind").GetString());
        }

        [Fact]
        public void HoverShowsTheMethodSignature()
        {
            // (16, 14) sits on speak in $g->speak("world"), so the hover has to resolve $g to
            // Greeter and show the class-qualified signature.
            var hover = _client.Request("textDocument/hover", At(16, 14));
            Assert.Contains("function Greeter::speak(string $who): string", hover.GetProperty("contents").GetRawText());
        }

        [Fact]
        public void CompletionAfterTheArrowListsTheMethodAndResolveAddsItsDocumentation()
        {
            var list = _client.Request("textDocument/completion", new { textDocument = new { uri = _uri }, position = new { line = 16, character = 13 }, context = new { triggerKind = 1 } });
            // Single requires exactly one suggestion labelled speak.
            var item = list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("label").GetString() == "speak");

            // The item is sent back as received; resolve must add documentation containing the
            // method's signature.
            var resolved = _client.Request("completionItem/resolve", item);
            Assert.Contains("function speak(string $who): string", resolved.GetProperty("documentation").GetProperty("value").GetString());
        }

        [Fact]
        public void SignatureHelpInsideTheCallNamesTheParameter()
        {
            // (16, 20) is inside the string "world", the first and only argument, hence
            // activeParameter 0.
            var help = _client.Request("textDocument/signatureHelp", At(16, 20));
            var signature = help.GetProperty("signatures")[0];
            Assert.Equal("speak(string $who): string", signature.GetProperty("label").GetString());
            Assert.Equal(0, help.GetProperty("activeParameter").GetInt32());
        }

        [Fact]
        public void DefinitionOfTheInstantiatedClassIsItsDeclaration()
        {
            var locations = _client.Request("textDocument/definition", At(15, 14));
            var location = Assert.Single(locations.EnumerateArray());
            Assert.Equal(_uri, location.GetProperty("uri").GetString());
            Assert.Equal((6, 6, 6, 13), RangeOf(location.GetProperty("range")));
        }

        [Fact]
        public void NavigationKeptForLicensedUsersAnswersNothingWithoutALicence()
        {
            Assert.Equal(JsonValueKind.Null, _client.Request("textDocument/typeDefinition", At(16, 6)).ValueKind);
            Assert.Equal(JsonValueKind.Null, _client.Request("textDocument/implementation", At(3, 12)).ValueKind);
            Assert.Equal(JsonValueKind.Null, _client.Request("textDocument/foldingRange", Doc).ValueKind);
            Assert.Equal(0, _client.Request("textDocument/inlayHint", new { textDocument = new { uri = _uri }, range = Range(0, 0, 19, 0) }).GetArrayLength());
            Assert.Equal(JsonValueKind.Null, _client.Request("textDocument/prepareCallHierarchy", At(14, 10)).ValueKind);
            Assert.Equal(JsonValueKind.Null, _client.Request("textDocument/prepareTypeHierarchy", At(6, 8)).ValueKind);
        }

        [Fact]
        public void TheSupertypesOfTheClassAreItsInterfaceAndTheSubtypesOfTheInterfaceAreTheClass()
        {
            // Builds a TypeHierarchyItem as a client would send it back. Kind 5 is Class and kind
            // 11 is Interface in LSP's SymbolKind, and data carries the fully qualified name such
            // as App\Greeter.
            object Item(string name, int kind, int line, string data) => new { item = new { name, kind, uri = _uri, range = Range(line, 0, line, 1), selectionRange = Range(line, 0, line, 1), data } };
            // Joins the returned names with commas, so matching a single name also proves the
            // result holds exactly one item.
            string Names(JsonElement items) => string.Join(",", items.EnumerateArray().Select(i => i.GetProperty("name").GetString()));

            Assert.Equal("Speaker", Names(_client.Request("typeHierarchy/supertypes", Item("Greeter", 5, 6, "App\\Greeter"))));
            Assert.Equal("Greeter", Names(_client.Request("typeHierarchy/subtypes", Item("Speaker", 11, 3, "App\\Speaker"))));
        }

        [Fact]
        public void DocumentSymbolsNestTheDeclarationsInTheirNamespace()
        {
            // With the outline configuration untouched, the single root is the App namespace. It
            // holds the file's three declarations in source order, and methods appear one level
            // deeper with a trailing ().
            var symbols = _client.Request("textDocument/documentSymbol", Doc);
            var ns = Assert.Single(symbols.EnumerateArray());
            Assert.Equal("App", ns.GetProperty("name").GetString());
            var names = ns.GetProperty("children").EnumerateArray().Select(c => c.GetProperty("name").GetString()).ToList();
            Assert.Equal(new[] { "Speaker", "Greeter", "main()" }, names);
            var greeter = ns.GetProperty("children").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Greeter");
            Assert.Contains(greeter.GetProperty("children").EnumerateArray(), c => c.GetProperty("name").GetString() == "speak()");
        }

        [Fact]
        public void WorkspaceSymbolFindsAFunctionByName()
        {
            // EndsWith accepts the function's name either bare or qualified, as in App\main.
            var symbols = _client.Request("workspace/symbol", new { query = "main" });
            Assert.Contains(symbols.EnumerateArray(), s => s.GetProperty("name").GetString().EndsWith("main", StringComparison.Ordinal));
        }

        [Fact]
        public void RangeFormattingBreaksTheOneLineInterfaceAndOnTypeFormattingAnswers()
        {
            var edits = _client.Request("textDocument/rangeFormatting", new { textDocument = new { uri = _uri }, range = Range(0, 0, 9, 0), options = new { tabSize = 4, insertSpaces = true } });
            Assert.Contains(edits.EnumerateArray(), e => RangeOf(e.GetProperty("range")).Item1 == 3 && e.GetProperty("newText").GetString().StartsWith("\n", StringComparison.Ordinal));

            // the whole document is formatted as a range: the server announces no formatting provider and refuses the request
            Assert.False(_client.Initialize.GetProperty("capabilities").GetProperty("documentFormattingProvider").GetBoolean());
            // -32601 is JSON-RPC's MethodNotFound code. Call is used instead of Request because
            // the assertion reads the error member of the whole response.
            Assert.Equal(-32601, _client.Call("textDocument/formatting", new { textDocument = new { uri = _uri }, options = new { tabSize = 4, insertSpaces = true } }).GetProperty("error").GetProperty("code").GetInt32());

            // (12, 1) is just after the class's closing brace with ch "}"; only the shape of the
            // answer, an array of edits, is checked.
            var typed = _client.Request("textDocument/onTypeFormatting", new { textDocument = new { uri = _uri }, position = new { line = 12, character = 1 }, ch = "}", options = new { tabSize = 4, insertSpaces = true } });
            Assert.Equal(JsonValueKind.Array, typed.ValueKind);
        }

        [Fact]
        public void CodeActionsWithoutALicenceOfferTheNoticeThatItsCommandShows()
        {
            // The range covers the undefined_fn call and no diagnostics are passed. One of the
            // offered actions must carry renvilia:showMessage, otherwise First throws.
            var actions = _client.Request("textDocument/codeAction", new { textDocument = new { uri = _uri }, range = Range(17, 4, 17, 16), context = new { diagnostics = Array.Empty<object>() } });
            var command = actions.EnumerateArray().Select(a => a.GetProperty("command")).First(c => c.GetProperty("command").GetString() == "renvilia:showMessage");

            // Running that command with its own arguments must make the server send
            // window/showMessage whose text equals the command's first argument.
            _client.Request("workspace/executeCommand", new { command = command.GetProperty("command").GetString(), arguments = command.GetProperty("arguments") });
            var shown = _client.WaitFor("window/showMessage");
            Assert.Equal(command.GetProperty("arguments")[0].GetString(), shown.GetProperty("message").GetString());
        }

        [Theory]
        [InlineData("renvilia:formatCode", null)]
        [InlineData("renvilia:organizeUses", null)]
        [InlineData("renvilia:implementabstracts", "Feature Code Actions is not licensed.")]
        [InlineData("renvilia:implementctor", null)]
        [InlineData("renvilia:implementgettersetter", null)]
        [InlineData("renvilia:extractfn", "Command is uninitialized.")]   // runs only after its code action was offered
        [InlineData("renvilia:peekReferences", null)]
        [InlineData("renvilia:peekImplementations", null)]
        [InlineData("renvilia:peekTraitUses", null)]
        [InlineData("renvilia:peekBaseImplementation", null)]
        [InlineData("renvilia:executeBladeSwitchViewClass", null)]
        public void EachOfferedCommandIsHandled(string command, string error)
        {
            // Character offset of "class Greeter" in the source, appended after a colon to
            // App\Greeter for the constructor and getter commands.
            var cls = Greeter.IndexOf("class Greeter", StringComparison.Ordinal);
            object[] arguments = command switch
            {
                "renvilia:formatCode" => new object[] { _uri, new { start = 0, length = Greeter.Length } },
                "renvilia:organizeUses" => new object[] { "sort", 0, _client.Uri("src/Closed.php") },   // a document that is not open: nothing to sort
                "renvilia:implementabstracts" => new object[] { _uri, "App\\Greeter", 0, new[] { "speak" } },
                "renvilia:implementctor" => new object[] { "Construct", $"App\\Greeter:{cls}" },
                "renvilia:implementgettersetter" => new object[] { "Getter", $"App\\Greeter:{cls}", "x" },
                "renvilia:extractfn" => new object[] { _uri, Greeter.IndexOf("echo", StringComparison.Ordinal), "extract_function" },
                "renvilia:executeBladeSwitchViewClass" => new object[] { _uri },
                _ => new object[] { _uri, new { line = 14, character = 9 }, "", "", 4 },
            };

            // Call returns the whole JSON-RPC response so either outcome can be checked: with no
            // expected error a result member must exist, with the raw response as the failure
            // message; otherwise the error message must end with the expected text.
            var response = _client.Call("workspace/executeCommand", new { command, arguments });
            if (error == null)
            {
                Assert.True(response.TryGetProperty("result", out _), response.GetRawText());
            }
            else
            {
                Assert.EndsWith(error, response.GetProperty("error").GetProperty("message").GetString());
            }
        }

        /// <summary>The definition of a built-in function is a page of the manual.</summary>
        string ManualUriOfStrlen()
        {
            _client.Open("src/Manual.php", "<?php\nstrlen('x');\n");
            // The first location is taken without checking how many came back; its URI is what
            // renvilia/phpManual is later asked about.
            var location = _client.Request("textDocument/definition", new { textDocument = new { uri = _client.Uri("src/Manual.php") }, position = new { line = 1, character = 2 } })[0];
            return location.GetProperty("uri").GetString();
        }

        [Theory]
        [InlineData("renvilia/features", "\"features\"")]
        [InlineData("renvilia/phpArtifacts", "\"language\"")]
        [InlineData("renvilia/stubs", "\"defaults\"")]
        [InlineData("renvilia/conventions", "php_fqn_function")]
        [InlineData("renvilia/importClassCheck", "[")]
        [InlineData("renvilia/importClassResolve", "[")]
        [InlineData("renvilia/resolveToken", "\"Line\":6")]
        [InlineData("renvilia/phpManual", "strlen(")]
        [InlineData("renvilia/discoverTests", "[")]
        [InlineData("renvilia/discoverTodos", "[")]
        [InlineData("renvilia/resolveAutos", "[")]
        [InlineData("renvilia/validateExpression", "$a")]
        [InlineData("renvilia/phpRangeFormatting", "newText")]
        [InlineData("codeAction/resolve", "\"title\":\"x\"")]
        [InlineData("inlayHint/resolve", "\"label\":\"who:\"")]
        public void TheServersOwnRequestsAnswer(string method, string expected)
        {
            var doc = new { uri = _uri };
            object parameters = method switch
            {
                "renvilia/phpArtifacts" or "renvilia/discoverTodos" => new { textDocument = doc },
                "renvilia/conventions" => new { projectRoot = _client.Root },
                "renvilia/importClassCheck" or "renvilia/importClassResolve" => new { document = doc, range = Range(15, 13, 15, 20) },
                "renvilia/resolveToken" => new { textDocument = doc, position = new { line = 6, character = 8 } },
                "renvilia/phpManual" => new { uri = ManualUriOfStrlen() },
                "renvilia/discoverTests" => new { phpunitxml = (string)null },
                "renvilia/resolveAutos" => new { uri = _uri, position = new { line = 16, character = 4 } },
                "renvilia/validateExpression" => new { expression = "$a + 1" },
                "renvilia/phpRangeFormatting" => new { textDocument = doc, range = Range(0, 0, 9, 0), options = new { tabSize = 4, insertSpaces = true } },
                "codeAction/resolve" => new { title = "x", kind = "refactor" },
                "inlayHint/resolve" => new { position = new { line = 16, character = 19 }, label = "who:" },
                _ => new { },
            };

            // A string result is matched by its value and anything else by its raw JSON. The
            // expected fragments are therefore JSON snippets such as "Line":6, or a leading [ for
            // array answers; the raw text doubles as the failure message.
            var result = _client.Request(method, parameters);
            Assert.True((result.ValueKind == JsonValueKind.String ? result.GetString() : result.GetRawText()).Contains(expected), result.GetRawText());
        }

        [Fact]
        public void APhpBlockIsLocatedInTheElementThatHoldsIt()
        {
            _client.Open("src/Styled.php", "<p title=\"x\"></p>\n<style media=\"all\">p { color: <?php echo 'red'; ?>; }</style>\n<p title=\"x\"><?php echo 1; ?></p>\n");
            var artifacts = _client.Request("renvilia/phpArtifacts", new { textDocument = new { uri = _client.Uri("src/Styled.php") } });
            Assert.Equal(3, artifacts[0].GetProperty("locationKind").GetInt32());   // Style
            Assert.Equal(1, artifacts[1].GetProperty("locationKind").GetInt32());   // HTML, after the tag's attribute
        }

        [Fact]
        public void TheDocBlockCommandAsksTheClientToApplyTheEdit()
        {
            // Offset of function main in the source, sent as a zero-length span where the doc
            // block is to be added.
            var offset = Greeter.IndexOf("function main", StringComparison.Ordinal);
            _client.Request("workspace/executeCommand", new { command = "renvilia:adddocblock", arguments = new object[] { _uri, new { start = offset, length = 0 } } });
            var edit = _client.WaitFor("workspace/applyEdit", p => !p.GetRawText().Contains("Format Code"));
            Assert.Contains("/**", edit.GetRawText());
        }

        [Fact]
        public void ReferencesOfAMethodAreTheInterfaceTheClassAndTheCall()
        {
            // (16, 14) is on the speak call. With includeDeclaration the start lines must be
            // exactly 3 (interface), 8 (class method) and 16 (the call), and they are sorted first
            // so the server's order does not matter.
            var locations = _client.Request("textDocument/references", new { textDocument = new { uri = _uri }, position = new { line = 16, character = 14 }, context = new { includeDeclaration = true } });
            Assert.Equal(new[] { 3, 8, 16 }, locations.EnumerateArray().Select(l => RangeOf(l.GetProperty("range")).Item1).OrderBy(l => l));
        }

        [Fact]
        public void DocumentHighlightOfAParameterMarksItsUses()
        {
            var highlights = _client.Request("textDocument/documentHighlight", At(10, 27));
            Assert.Equal(new[] { 8, 10 }, highlights.EnumerateArray().Select(h => RangeOf(h.GetProperty("range")).Item1).OrderBy(l => l));
        }

        [Fact]
        public void RenamingTheClassEditsItsDeclarationAndItsUse()
        {
            var range = _client.Request("textDocument/prepareRename", At(15, 14));
            Assert.Equal((15, 13, 15, 20), RangeOf(range));

            var edit = _client.Request("textDocument/rename", new { textDocument = new { uri = _uri }, position = new { line = 15, character = 14 }, newName = "Welcomer" });
            // Only documentChanges entries that carry edits are text edits, so the Where drops
            // file operations before the edits are flattened.
            var edits = edit.GetProperty("documentChanges").EnumerateArray().Where(c => c.TryGetProperty("edits", out _)).SelectMany(c => c.GetProperty("edits").EnumerateArray()).ToList();
            Assert.Equal(new[] { 6, 15 }, edits.Select(e => RangeOf(e.GetProperty("range")).Item1).OrderBy(l => l));
            Assert.All(edits, e => Assert.EndsWith("Welcomer", e.GetProperty("newText").GetString()));
        }

        [Fact]
        public void SelectionRangesGrowFromTheExpressionToTheClass()
        {
            var ranges = _client.Request("textDocument/selectionRange", new { textDocument = new { uri = _uri }, positions = new[] { new { line = 10, character = 27 } } });
            var chain = new List<(int, int, int, int)>();
            // Walks from the innermost range outward. When TryGetProperty finds no parent, default
            // yields a JsonElement of kind Undefined and the loop ends.
            for (var r = ranges[0]; r.ValueKind == JsonValueKind.Object; r = r.TryGetProperty("parent", out var p) ? p : default)
            {
                chain.Add(RangeOf(r.GetProperty("range")));
            }

            Assert.Equal((10, 8, 10, 31), chain[0]);
            Assert.Contains((6, 0, 12, 1), chain);

            // Linked editing at $who is not offered, so the answer is null.
            Assert.Equal(JsonValueKind.Null, _client.Request("textDocument/linkedEditingRange", At(10, 27)).ValueKind);
        }

        [Fact]
        public void SemanticTokensMarkTheTypeNamesOfTheFileAndOfARange()
        {
            var full = _client.Request("textDocument/semanticTokens/full", Doc).GetProperty("data").EnumerateArray().Select(d => d.GetInt32()).ToArray();
            Assert.Equal(0, full.Length % 5);
            Assert.Equal(new[] { 3, 42, 6 }, full.Take(3));   // `string` in the interface, line 3

            var range = _client.Request("textDocument/semanticTokens/range", new { textDocument = new { uri = _uri }, range = Range(8, 0, 9, 0) }).GetProperty("data");
            Assert.Equal(8, range[0].GetInt32());
        }

        [Fact]
        public void CodeLensesStandOnTheDeclarationsAndResolveToAReferenceCount()
        {
            var lenses = _client.Request("textDocument/codeLens", Doc);
            // elementName App\main, with its backslash escaped in C#, selects the lens on function
            // main; First throws if it is missing.
            var lens = lenses.EnumerateArray().First(l => l.GetProperty("data").GetProperty("elementName").GetString() == "App\\main");

            // The lens is sent back as received; resolve must supply a command whose title ends
            // with "references".
            var resolved = _client.Request("codeLens/resolve", lens);
            Assert.EndsWith("references", resolved.GetProperty("command").GetProperty("title").GetString());
        }

        [Fact]
        public void InlineCompletionAnswersWithoutAModel()
        {
            // Explicitly invoked inline completion at the start of undefined_fn must answer null.
            var result = _client.Request("textDocument/inlineCompletion", new { textDocument = new { uri = _uri }, position = new { line = 17, character = 4 }, context = new { triggerKind = 1 } });
            Assert.Equal(JsonValueKind.Null, result.ValueKind);
        }

        [Fact]
        public void TheWorkspaceIsIndexedWithItsComposerPackage()
        {
            // listDocuments must already include the open Greeter.php.
            Assert.Contains(_uri, _client.Request("renvilia/project/listDocuments", new { }).GetRawText());

            // the vendor package is read as a Composer package, through vendor/composer/installed.json
            var vendor = _client.Uri("vendor/acme/lib/Util.php");
            // The vendor file's URI must appear among the symbols found for Util, which is only
            // reachable through vendor/composer/installed.json.
            var symbols = LspClient.Wait(() => _client.Request("workspace/symbol", new { query = "Util" }).GetRawText(), s => s.Contains(vendor));
            Assert.Contains(vendor, symbols);
        }
    }

    /// <summary>Jobs that change the workspace or the server, each on a server of its own.</summary>
    public class PhpServerWorkspaceTests
    {
        [Fact]
        public void EditingTheFileRepublishesItsDiagnosticsAndClosingIsAccepted()
        {
            // A server of its own, because this test edits Greeter.php.
            using var client = new LspClient(PhpServerTests.Workspace());
            var uri = client.Uri("src/Greeter.php");
            client.Open("src/Greeter.php");
            // Waits for the single undefined_fn diagnostic before editing, so the empty
            // publication awaited below can only come after the edit.
            client.WaitFor("textDocument/publishDiagnostics", p => p.GetProperty("diagnostics").GetArrayLength() == 1);

            client.Notify("textDocument/didChange", new
            {
                textDocument = new { uri, version = 2 },
                contentChanges = new[] { new { range = new { start = new { line = 17, character = 4 }, end = new { line = 17, character = 16 } }, text = "main" } },
            });
            client.WaitFor("textDocument/publishDiagnostics", p => p.GetProperty("uri").GetString() == uri && p.GetProperty("diagnostics").GetArrayLength() == 0);

            // didClose gets no reply; ExitedAfterShutdown must then report true.
            client.Notify("textDocument/didClose", new { textDocument = new { uri } });
            Assert.True(client.ExitedAfterShutdown());
        }

        [Fact]
        public void OrganizeUsesEditsTheFileItsCommandWasOfferedForAfterAnotherFileWasAsked()
        {
            // Two imports out of order, Zed before Alpha, and both are used, so sorting has
            // something to change.
            const string text = "<?php\nuse Acme\\Zed;\nuse Acme\\Alpha;\n\nnew Zed(); new Alpha();\n";
            using var client = new LspClient(new Dictionary<string, string> { ["src/A.php"] = text, ["src/B.php"] = text });
            foreach (var name in new[] { "src/A.php", "src/B.php" })
            {
                client.Open(name);
                client.Request("textDocument/codeAction", new { textDocument = new { uri = client.Uri(name) }, range = new { start = new { line = 1, character = 0 }, end = new { line = 1, character = 0 } }, context = new { diagnostics = Array.Empty<object>() } });
            }

            // Offset just past the second use statement. <?php with its newline is 6 characters
            // and "use Acme\Zed;" with its newline is 14 more, so Alpha; starts at 29 and blockEnd
            // is 35.
            var blockEnd = text.IndexOf("Alpha;", StringComparison.Ordinal) + "Alpha;".Length;
            client.Request("workspace/executeCommand", new { command = "renvilia:organizeUses", arguments = new object[] { "SortUses", blockEnd, client.Uri("src/A.php") } });
            // The edit the server asks the client to apply must name A, not B, the file asked
            // about last.
            Assert.Contains(client.Uri("src/A.php"), client.WaitFor("workspace/applyEdit").GetRawText());
        }

        [Fact]
        public void HoverOnAWireClickValueShowsTheLivewireComponentsMethod()
        {
            using var client = new LspClient(new Dictionary<string, string>
            {
                ["app/Livewire/Counter.php"] = "<?php\nnamespace App\\Livewire;\n\nclass Counter extends \\Livewire\\Component\n{\n    public $count = 0;\n    public function increment() {}\n}\n",
                ["resources/views/livewire/counter.blade.php"] = "<div>\n    <button wire:click=\"increment\">+</button>\n</div>\n",
            });
            client.Open("resources/views/livewire/counter.blade.php");
            // (1, 26) is inside increment in wire:click="increment" on the button line.
            var at = new { textDocument = new { uri = client.Uri("resources/views/livewire/counter.blade.php") }, position = new { line = 1, character = 26 } };
            // The hover on the view must show the Counter component's method.
            Assert.Contains("function increment()", LspClient.Wait(() => client.Request("textDocument/hover", at).GetRawText(), s => s.Contains("increment")));
        }

        [Fact]
        public void ReferencesOfAMethodIncludeItsCallInATraitThatASubclassUses()
        {
            using var client = new LspClient(new Dictionary<string, string>
            {
                ["src/Store.php"] = "<?php\nnamespace App;\n\nclass Record { public function save() {} }\n\ntrait Saves { function store() { $this->save(); } }\n\nclass Item extends Record { use Saves; }\n",
            });
            var uri = client.Uri("src/Store.php");
            client.Open("src/Store.php");

            var locations = client.Request("textDocument/references", new { textDocument = new { uri }, position = new { line = 3, character = 32 }, context = new { includeDeclaration = true } });
            Assert.Equal(new[] { 3, 5 }, locations.EnumerateArray().Select(l => l.GetProperty("range").GetProperty("start").GetProperty("line").GetInt32()).OrderBy(l => l));
        }

        [Fact]
        public void AFileNamedForTheBig5EncodingIsReadAndIndexed()
        {
            // The file name carries big5 while the content is plain ASCII; the function must be
            // indexed under this file's URI.
            using var client = new LspClient(new Dictionary<string, string> { ["src/from.big5.php"] = "<?php\nfunction big5_helper() {}\n" });
            var symbols = LspClient.Wait(() => client.Request("workspace/symbol", new { query = "big5_helper" }).GetRawText(), s => s.Contains("big5_helper"));
            Assert.Contains(client.Uri("src/from.big5.php"), symbols);
        }

        [Fact]
        public void TypingOntoAFunctionNameInAFileWithASyntaxErrorRenamesItsSymbol()
        {
            using var client = new LspClient(new Dictionary<string, string> { ["src/Broken.php"] = "<?php\nfunction foo() {}\nfunction bar( {\n" });
            var uri = client.Uri("src/Broken.php");
            var doc = new { textDocument = new { uri } };
            client.Open("src/Broken.php");
            Assert.Equal("foo()", client.Request("textDocument/documentSymbol", doc)[0].GetProperty("name").GetString());

            // Inserting x at (1, 12), between foo and its parenthesis, renames the function to
            // foox; the outline must follow the edit despite the syntax error.
            client.Notify("textDocument/didChange", new { textDocument = new { uri, version = 2 }, contentChanges = new[] { new { range = new { start = new { line = 1, character = 12 }, end = new { line = 1, character = 12 } }, text = "x" } } });
            Assert.Contains("\"foox()\"", LspClient.Wait(() => client.Request("textDocument/documentSymbol", doc).GetRawText(), s => s.Contains("\"foox()\"")));
        }

        [Fact]
        public void AFileCreatedOnDiskIsIndexedWhenTheWatcherReportsIt()
        {
            using var client = new LspClient(PhpServerTests.Workspace());
            // The file is written after the server started and announced with change type 1,
            // Created in LSP's FileChangeType.
            File.WriteAllText(Path.Combine(client.Root, "src/Extra.php"), "<?php\nfunction extra_helper() {}\n");
            client.Notify("workspace/didChangeWatchedFiles", new { changes = new[] { new { uri = client.Uri("src/Extra.php"), type = 1 } } });

            var documents = LspClient.Wait(() => client.Request("renvilia/project/listDocuments", new { }).GetRawText(), s => s.Contains("Extra.php"));
            Assert.Contains("Extra.php", documents);
        }

        [Fact]
        public void AnAddedWorkspaceFolderIsIndexed()
        {
            using var client = new LspClient(PhpServerTests.Workspace());
            // A sibling directory named after the root plus -other, so a root ending in ws1 gives
            // ws1-other, outside the first workspace folder.
            var other = Directory.CreateDirectory(Path.Combine(client.Root, "..", Path.GetFileName(client.Root) + "-other")).FullName;
            File.WriteAllText(Path.Combine(other, "Other.php"), "<?php\nclass Other {}\n");
            try
            {
                // The folder is announced by its file URI as added, with nothing removed.
                client.Notify("workspace/didChangeWorkspaceFolders", new { @event = new { added = new[] { new { uri = new Uri(other).AbsoluteUri, name = "other" } }, removed = Array.Empty<object>() } });
                var documents = LspClient.Wait(() => client.Request("renvilia/project/listDocuments", new { }).GetRawText(), s => s.Contains("Other.php"));
                Assert.Contains("Other.php", documents);
            }
            finally
            {
                // Deleted in finally so the sibling directory goes away even if the wait or an
                // assertion fails.
                Directory.Delete(other, true);
            }
        }

        [Fact]
        public void ConfigurationWithoutNamespacesInTheOutlineListsTheDeclarationsAtTheTop()
        {
            using var client = new LspClient(PhpServerTests.Workspace());
            var doc = new { textDocument = new { uri = client.Uri("src/Greeter.php") } };
            client.Open("src/Greeter.php");
            // Before the setting changes, the outline's first root is the App namespace.
            Assert.Equal("App", client.Request("textDocument/documentSymbol", doc)[0].GetProperty("name").GetString());

            client.Notify("workspace/didChangeConfiguration", new { settings = new Dictionary<string, object> { ["outline.showNamespaces"] = false } });
            // Waits until no node named App is returned; the top level must then be the three
            // declarations themselves, in source order.
            var names = LspClient.Wait(() => client.Request("textDocument/documentSymbol", doc).GetRawText(), s => !s.Contains("\"name\":\"App\""));
            Assert.Equal(new[] { "Speaker", "Greeter", "main()" }, JsonDocument.Parse(names).RootElement.EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        }

        [Fact]
        public void TheMcpServerListsItsToolsAndSearchesSymbols()
        {
            // -mcp is passed to the server program, which then announces mcpServerPort in its
            // initialize capabilities; the tools are reached over HTTP on that local port, not
            // through LSP.
            using var client = new LspClient(PhpServerTests.Workspace(), arguments: "-mcp");
            client.Open("src/Greeter.php");
            var port = client.Initialize.GetProperty("capabilities").GetProperty("mcpServerPort").GetInt32();
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

            // Sends one JSON-RPC 2.0 request, always with id 1, as a POST to the base address and
            // blocks on the reply. Clone lets the returned element outlive the parsed
            // JsonDocument.
            JsonElement Mcp(string method, object parameters)
            {
                var body = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = parameters });
                var content = new StringContent(body);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                var response = http.PostAsync("", content).Result;
                return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.Clone();
            }

            // initialize goes first and its answer is ignored; only then are tools listed and
            // called.
            Mcp("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
            var tools = Mcp("tools/list", new { }).GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.Contains("php_search_symbol", tools);
            Assert.Contains("php_get_file_problems", tools);

            // Calls a tool and returns the raw JSON of its structuredContent. Raw JSON escapes
            // backslashes, so the C# literal App\\\\Greeter matches App\Greeter.
            string Tool(string name, object arguments) => Mcp("tools/call", new { name, arguments }).GetProperty("result").GetProperty("structuredContent").GetRawText();

            var found = LspClient.Wait(() => Tool("php_search_symbol", new { q = "Greeter" }), s => s.Contains("App\\\\Greeter"));
            Assert.Contains("\"kind\":\"class\"", found);
            Assert.Contains("App\\\\Greeter::speak", Tool("php-search-symbol-at", new { textDocument = new { uri = client.Uri("src/Greeter.php") }, position = new { line = 16, character = 14 } }));
            Assert.Contains("\"line\":15", Tool("php_find_occurences", new { symbolFqn = "App\\Greeter", kind = "class" }));
            // Incoming calls to speak must come from main and be reported with symbolKind Method.
            var calls = Tool("php_analyze_calls", new { symbolFqn = "App\\Greeter::speak", direction = "incoming" });
            Assert.Contains("\"symbolKind\":\"Method\"", calls);
            Assert.Contains("App\\\\main", calls);
            Assert.Contains("PHP0417", LspClient.Wait(() => Tool("php_get_file_problems", new { filePath = Path.Combine(client.Root, "src", "Greeter.php") }), s => s.Contains("PHP0417")));
            // The version must begin with two dot-separated numbers.
            Assert.Matches("\"version\":\"\\d+\\.\\d+", Tool("php_version", new { }));
            Assert.Contains("\"packageName\":\"acme/lib\"", LspClient.Wait(() => Tool("get_composer_dependencies", new { nameFilter = "acme" }), s => s.Contains("acme/lib")));

            // An unknown tool name must yield a JSON-RPC error member instead of a result.
            Assert.True(Mcp("tools/call", new { name = "no_such_tool", arguments = new { } }).TryGetProperty("error", out _));
        }
    }
}
