using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Refactoring.RegexToolWindow;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Tests.CodeModel;
using Renvilia.Tests.Editor;
using Xunit;
using Span = Renvilia.PHP.Text.Span;

namespace Renvilia.Tests.Refactoring
{
    public class RefactoringTests
    {
        /// <summary>
        /// Discards every reported error, so parsing yields an AST whatever diagnostics the code
        /// raises.
        /// </summary>
        sealed class IgnoreErrors : IErrorSink<Span>
        {
            public void Error(Span span, ErrorInfo info, params string[] argsOpt) { }
        }

        /// <summary>
        /// Parses with the latest language features, starting in the lexer's initial state at
        /// offset 0, and keeps only the AST.
        /// </summary>
        static GlobalCode Parse(string code)
            => CodeSourceUnit.ParseCode(code, "/src/file.php", new IgnoreErrors(), null, LanguageFeatures.Latest, Lexer.LexicalStates.INITIAL, 0).Ast;

        /// <summary>
        /// Token view of the same text; the Apply and IsAppliable methods of the actions take this
        /// rather than the AST.
        /// </summary>
        static TokensBuffer Tokens(string code)
            => new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code), LanguageFeatures.Latest);

        /// <summary>
        /// Span of the first occurrence of text; text that does not occur gives a start of -1.
        /// </summary>
        static Span SpanOf(string code, string text) => new Span(code.IndexOf(text), text.Length);

        /// <summary>Applies the replacements from the last to the first, as the server does.</summary>
        static string ApplyAll(string code, IEnumerable<TextReplacement> edits)
        {
            // Applying the highest start first leaves the offsets of the remaining edits
            // unchanged. With edits at 10 and 30, inserting 5 characters at 10 first would move
            // the text meant for 30 to 35.
            foreach (var edit in edits.OrderByDescending(e => e.Span.Start))
            {
                code = edit.Apply(code);
            }
            return code;
        }

        [Fact]
        public void ExtractFunctionMovesExpressionIntoNewFunction()
        {
            var code = "<?php\nfunction f($a) {\n    return $a * 2 + 1;\n}\n";
            // The selection is "$a * 2" out of "$a * 2 + 1"; because * binds tighter than +, it is
            // a whole subexpression.
            var selection = SpanOf(code, "$a * 2");

            Assert.True(RefactoringFactory.TryGetExtractCodeAction(Parse(code), selection, out var action));
            // A non-literal expression is extracted into a function, not into a constant.
            Assert.IsNotType<IExtractConstantCodeAction>(action);

            var edits = action.Apply(Tokens(code), selection.Start).ToList();
            // One edit inserts the new function and the other replaces the selection with a call
            // to it.
            Assert.Equal(2, edits.Count);

            var result = ApplyAll(code, edits);
            Assert.Contains("function __new_func_name__($a) {\n    return $a * 2;\n}\n", result);
            // The free variable $a becomes both a parameter and an argument, and the rest of the
            // expression ("+ 1") stays in place around the call.
            Assert.Contains("return __new_func_name__($a) + 1;", result);
            Assert.Equal("__new_func_name__", action.Placeholder);
        }

        [Fact]
        public void ExtractFunctionPassesAVariableThatACompoundAssignmentReads()
        {
            var code = "<?php\nfunction f($a) {\n    $a .= 'x';\n    echo $a;\n}\n";
            // `.=` reads $a as well as writing it, so the extracted statements need $a passed in
            // even though they also assign it.
            var selection = SpanOf(code, "$a .= 'x';\n    echo $a;");

            Assert.True(RefactoringFactory.TryGetExtractCodeAction(Parse(code), selection, out var action));

            var result = ApplyAll(code, action.Apply(Tokens(code), selection.Start));
            Assert.Contains("function __new_func_name__($a) {", result);
            Assert.Contains("    __new_func_name__($a);", result);
        }

        [Fact]
        public void ExtractConstantInClassDeclaresClassConstant()
        {
            var code = "<?php\nclass A {\n    function f() {\n        return 42;\n    }\n}\n";
            var selection = SpanOf(code, "42");

            Assert.True(RefactoringFactory.TryGetExtractCodeAction(Parse(code), selection, out var action));
            // A literal inside a class method is extracted as a class constant.
            var extract = Assert.IsAssignableFrom<IExtractConstantCodeAction>(action);

            var result = ApplyAll(code, extract.Apply(Tokens(code), selection.Start));
            Assert.Contains("const __new_const_name__ = 42;", result);
            // The literal's use is rewritten to go through self::, since the constant belongs to
            // the class.
            Assert.Contains("return self::__new_const_name__;", result);
        }

        [Fact]
        public void ExtractIsNotOfferedForBooleanLiteral()
        {
            var code = "<?php\n$x = true;\n";

            // Boolean literals are excluded, and the out action is left null.
            Assert.False(RefactoringFactory.TryGetExtractCodeAction(Parse(code), SpanOf(code, "true"), out var action));
            Assert.Null(action);
        }

        [Fact]
        public void ExtractIsNotOfferedForEmptySelection()
        {
            var code = "<?php\n$x = 1 + 2;\n";

            // A zero-length selection offers no extraction, even on a literal.
            Assert.False(RefactoringFactory.TryGetExtractCodeAction(Parse(code), new Span(code.IndexOf('1'), 0), out _));
        }

        [Fact]
        public void InsertUseAddsUseStatement()
        {
            var code = "<?php\nuse B\\Y;\n\nnew X();\n";
            var position = code.IndexOf("use");

            var action = RefactoringFactory.GetInsertUseCodeAction("", position, QualifiedName.Parse("A\\X", true), AliasKind.Type, SortUsesFlags.Default);
            var edit = action.Apply(Tokens(code), position);

            Assert.True(edit.IsValid);
            // The new use statement is added and the existing one is kept.
            Assert.Contains("use A\\X;", edit.Apply(code));
            Assert.Contains("use B\\Y;", edit.Apply(code));
        }

        [Fact]
        public void InsertUseOfExistingNameGivesNoEdit()
        {
            var code = "<?php\nuse A\\X;\n\nnew X();\n";
            var position = code.IndexOf("use");

            var action = RefactoringFactory.GetInsertUseCodeAction("", position, QualifiedName.Parse("A\\X", true), AliasKind.Type, SortUsesFlags.Default);

            // The name is already imported, so the action still returns an edit, but one whose
            // IsValid is false.
            Assert.False(action.Apply(Tokens(code), position).IsValid);
        }

        [Fact]
        public void SortUsesOrdersUseStatements()
        {
            var code = "<?php\nuse B\\Y;\nuse A\\X;\n\nnew X(new Y());\n";
            var position = code.IndexOf("use");

            var action = RefactoringFactory.GetSortUsesCodeAction(SortUsesFlags.Default);
            var tokens = Tokens(code);
            Assert.True(action.IsAppliable(tokens, position));

            var result = action.Apply(tokens, position).Apply(code);
            // With the default flags, names sort in ascending order.
            Assert.True(result.IndexOf("use A\\X;") < result.IndexOf("use B\\Y;"));
        }

        [Fact]
        public void SortUsesNeedsTwoUses()
        {
            var code = "<?php\nuse A\\X;\n\nnew X();\n";

            // A single use statement has nothing to reorder, so the action is not applicable.
            Assert.False(RefactoringFactory.GetSortUsesCodeAction().IsAppliable(Tokens(code), code.IndexOf("use")));
        }

        [Fact]
        public void SortUsesDescendingPutsPhpNamesFirstAndSeparatesSections()
        {
            var code = "<?php\nuse A\\X;\nuse function C\\f;\nuse Exception;\nuse function strlen;\nuse B\\Y;\n";
            // Descending reverses the order, SortByPhpFunctionsAndConstants puts global names
            // before namespaced ones, and the PSR style groups class uses and function uses with a
            // blank line between.
            var flags = SortUsesFlags.Descending | SortUsesFlags.SortByPhpFunctionsAndConstants | SortUsesFlags.ApplyPsrStyleWhenSortUses;

            // Line endings are normalized because the generated text may contain \r\n.
            var result = RefactoringFactory.GetSortUsesCodeAction(flags).Apply(Tokens(code), code.IndexOf("use")).Apply(code).Replace("\r\n", "\n");

            // Class uses come first: Exception (global), then B\Y before A\X (descending). After
            // the blank line come the function uses: strlen (global), then C\f.
            Assert.Equal("<?php\nuse Exception;\nuse B\\Y;\nuse A\\X;\n\nuse function strlen;\nuse function C\\f;\n", result);
        }

        [Fact]
        public void SortUsesByLengthOrdersNamesOfOneLengthAlphabetically()
        {
            var code = "<?php\nuse A\\Long\\Name;\nuse B\\Y;\nuse A\\X;\n";

            var result = RefactoringFactory.GetSortUsesCodeAction(SortUsesFlags.SortByNamespaceLength).Apply(Tokens(code), code.IndexOf("use")).Apply(code).Replace("\r\n", "\n");

            // A\X and B\Y have the same length, 3, so they sort alphabetically; A\Long\Name is
            // longer and goes last.
            Assert.Equal("<?php\nuse A\\X;\nuse B\\Y;\nuse A\\Long\\Name;\n", result);
        }

        [Fact]
        public void RemoveUnusedUsesDropsUnusedAlias()
        {
            var code = "<?php\nuse A\\X;\nuse B\\Y;\n\nnew Y();\n";

            // The action comes with a span, which has to be valid.
            Assert.True(RefactoringFactory.TryGetRemoveUnusedUsesCodeAction(Parse(code), SortUsesFlags.RemoveUnused, out var action, out var span));
            Assert.True(span.IsValid);

            var result = action.Apply(Tokens(code), code.IndexOf("use")).Apply(code);
            // A\X is never referenced, so its whole use statement is removed, while B\Y is kept
            // because new Y() uses it.
            Assert.DoesNotContain("A\\X", result);
            Assert.Contains("use B\\Y;", result);
        }

        [Fact]
        public void RemoveUnusedUsesNotOfferedWhenAllUsed()
        {
            var code = "<?php\nuse B\\Y;\n\nnew Y();\n";

            Assert.False(RefactoringFactory.TryGetRemoveUnusedUsesCodeAction(Parse(code), SortUsesFlags.RemoveUnused, out _, out _));
        }

        [Fact]
        public void PropertyAssignedInConstructorIsPromoted()
        {
            var code = "<?php\nclass A {\n    private int $x;\n    function __construct($x) {\n        $this->x = $x;\n    }\n}\n";
            var type = Parse(code).Statements.OfType<TypeDecl>().Single();
            // The field list and the constructor are taken from the single class declaration.
            var list = type.Members.OfType<FieldDeclList>().Single();
            var ctor = type.Members.OfType<MethodDecl>().Single();
            var param = ctor.Signature.FormalParams[0];

            // The parameter $x is assigned to $this->x exactly once, so it is found as the
            // assignment to promote.
            Assert.True(CodeActionsHelper.TryFindSingleAssignmentThatCanbePromoted(ctor, param.Name, out var assignment));

            var actions = new List<ICodeAction>();
            CodeActionsHelper.ConstructorPropertyPromotion(actions, param, list.Fields[0], assignment);
            // Promotion is offered as one compound action whose several edits are applied together
            // through ApplyAll.
            var action = Assert.IsAssignableFrom<ICompoundCodeAction>(Assert.Single(actions));

            var result = ApplyAll(code, action.Apply(Tokens(code), list.Span.Start));
            // The field's visibility and type move onto the constructor parameter, and both the
            // field declaration and the assignment disappear.
            Assert.Contains("function __construct(private int $x)", result);
            Assert.DoesNotContain("$this->x = $x;", result);
            Assert.DoesNotContain("private int $x;", result);
        }

        [Fact]
        public void PropertyAssignedTwiceIsNotPromoted()
        {
            var code = "<?php\nclass A {\n    private $x;\n    function __construct($x) {\n        $this->x = $x;\n        $this->x = $x;\n    }\n}\n";
            var ctor = Parse(code).Statements.OfType<TypeDecl>().Single().Members.OfType<MethodDecl>().Single();

            // Two assignments to the property prevent promotion.
            Assert.False(CodeActionsHelper.TryFindSingleAssignmentThatCanbePromoted(ctor, ctor.Signature.FormalParams[0].Name, out _));
        }

        /// <summary>The one action of the kind offered at the start of <paramref name="at"/>, or <c>null</c>.</summary>
        static ICodeAction CodeActionAt(string code, string at, CodeActionInfo kind)
            => RefactoringFactory.GetCodeActions(null, Parse(code), new Span(code.IndexOf(at), 0)).SingleOrDefault(a => a.Info.Equals(kind));

        [Fact]
        public void IfElseAssigningOneVariableIsReplacedWithConditionalExpression()
        {
            var code = "<?php\nif ($a > 1) {\n    $x = 1;\n} else {\n    $x = 2;\n}\n";

            var action = CodeActionAt(code, "if", KnownCodeActions.ReplaceWithConditionalExpression);

            // Each branch assigns the same variable once, so the whole if/else becomes one
            // assignment, with the condition in parentheses.
            Assert.Equal("<?php\n$x = ($a > 1) ? 1 : 2;\n", action.Apply(Tokens(code), code.IndexOf("if")).Apply(code));
        }

        [Fact]
        public void IfChainOfEqualityTestsBecomesSwitchWithItsBreakOneLevelUp()
        {
            // One test uses == and the other ===; both become cases of one switch on $a, and else
            // becomes default.
            var code = "<?php\nwhile (1) {\n    if ($a == 1) {\n        echo 'one';\n    } elseif ($a === 2) {\n        break;\n    } else {\n        echo 'many';\n    }\n}\n";

            var action = CodeActionAt(code, "if", KnownCodeActions.ReplaceWithSwitch);

            // In PHP a switch counts as a loop level for break, so the break that left the while
            // becomes "break 2" inside the switch. Each other case gets its own trailing break.
            Assert.Equal(
                "<?php\nwhile (1) {\n    switch ($a) {\n        case 1:\n            echo 'one';\n            break;\n        case 2:\n            break 2;\n" +
                "        default:\n            echo 'many';\n            break;\n    }\n}\n",
                action.Apply(Tokens(code), code.IndexOf("if")).Apply(code).Replace("\r\n", "\n"));
        }

        [Fact]
        public void IfChainBecomesSwitchWithItsContinueOneLevelUp()
        {
            // The continue targets the foreach; inside a switch, PHP's plain continue would act on
            // the switch itself.
            var code = "<?php\nforeach ($l as $a) {\n    if ($a == 1) {\n        continue;\n    } else {\n        echo $a;\n    }\n}\n";

            var action = CodeActionAt(code, "if", KnownCodeActions.ReplaceWithSwitch);

            // So it is written as "continue 2". The default branch gets a break, and a case that
            // ends in continue gets none.
            Assert.Equal(
                "<?php\nforeach ($l as $a) {\n    switch ($a) {\n        case 1:\n            continue 2;\n        default:\n            echo $a;\n            break;\n    }\n}\n",
                action.Apply(Tokens(code), code.IndexOf("if")).Apply(code).Replace("\r\n", "\n"));
        }

        [Fact]
        public void SwitchIsNotOfferedForAConditionThatIsNoEqualityTest()
        {
            var code = "<?php\nif ($a > 1) {\n    echo 1;\n} else {\n    echo 2;\n}\n";

            // The condition $a > 1 is not an equality test, so no switch is offered.
            Assert.Null(CodeActionAt(code, "if", KnownCodeActions.ReplaceWithSwitch));
        }

        [Fact]
        public void LongArraySyntaxIsReplacedWithBrackets()
        {
            var code = "<?php\n$a = array(1, 2);\n";

            var action = CodeActionAt(code, "array", KnownCodeActions.ShortArraySyntax);

            // Only the array( ... ) syntax changes; the items are kept as written.
            Assert.Equal("<?php\n$a = [1, 2];\n", action.Apply(Tokens(code), code.IndexOf("array")).Apply(code));
        }

        [Fact]
        public void SpreadOfALongSyntaxArrayIsReplacedWithItsItems()
        {
            var code = "<?php\nf(...array(1, 2));\n";

            var action = CodeActionAt(code, "f(", KnownCodeActions.RemoveUnnecessarySpread);

            // Spreading an array literal into a call is the same as passing its items directly.
            Assert.Equal("<?php\nf(1, 2);\n", action.Apply(Tokens(code), code.IndexOf("f(")).Apply(code));
        }

        [Fact]
        public void ArrayMergeIsReplacedWithAnArrayLiteralOfSpreads()
        {
            // Each pair holds a call and the literal it should become; in the second, the empty
            // array argument is left out of the result.
            foreach (var (call, literal) in new[] { ("array_merge([1], [2, 3])", "[...[1], ...[2, 3]]"), ("array_merge([], [1])", "[...[1]]") })
            {
                var code = "<?php\n$x = " + call + ";\n";

                // The result has several edits, so it is cast to ICompoundCodeAction and applied
                // through ApplyAll.
                var action = (ICompoundCodeAction)CodeActionAt(code, "array_merge", KnownCodeActions.ReplaceWithSpread);

                Assert.Equal("<?php\n$x = " + literal + ";\n", ApplyAll(code, action.Apply(Tokens(code), code.IndexOf("array_merge"))));
            }
        }

        [Fact]
        public void ImplementAbstractMembersAddsStubsBeforeTheClosingBrace()
        {
            var code = "<?php\nnamespace App;\nabstract class Shape {\n    abstract public function area(int $scale): float;\n    public function name(): string { return 'x'; }\n}\n" +
                "interface Named {\n    function label(): string;\n}\nclass Circle extends Shape implements Named {\n}\n";
            var project = new TestProject();
            project.AddFile(project.ProjectDir + "/Circle.php", code);
            // The class is looked up through the project tables, so its parent class and interface
            // are resolved from the same file.
            var circle = (TypeNode)project.Tables.GetClass(QualifiedName.Parse("App\\Circle", true));

            // Actions are keyed by member name, one each for area, name and label.
            var actions = ImplementMemberOverrideAction.ResolveMethodOverrideActions(circle, false).ToDictionary(a => a.Prototype.MemberName.Value);

            var result = actions["area"].Apply(Tokens(code), 0).Apply(code).Replace("\r\n", "\n");
            // The abstract method becomes a public stub with an empty body, with a blank line
            // before it, just before the class's closing brace.
            Assert.EndsWith("class Circle extends Shape implements Named {\n\n    public function area(int $scale): float {\n    }\n}\n", result);
            Assert.Contains("public function label(): string {\n    }", actions["label"].Replacement.NewText.Replace("\r\n", "\n"));
            // a method with a body is overridden by a call to the parent
            Assert.Contains("return parent::name();", actions["name"].Replacement.NewText);
        }

        [Fact]
        public void OverrideOfAReferenceMethodCallsTheParentWithoutReferenceMarkers()
        {
            var code = "<?php\nclass A {\n    function &items(array &$a, &...$rest): array { return $a; }\n}\nclass B extends A {\n}\n";
            var project = new TestProject();
            project.AddFile(project.ProjectDir + "/B.php", code);
            var b = (TypeNode)project.Tables.GetClass(QualifiedName.Parse("B", true));

            // The class A has one method, so one action is offered.
            var text = Assert.Single(ImplementMemberOverrideAction.ResolveMethodOverrideActions(b, false)).Replacement.NewText;

            Assert.Contains("public function &items(array &$a, &...$rest): array {", text);
            // The signature keeps & on the return and on the parameters, but the parent call
            // passes $a plainly and $rest as ...$rest.
            Assert.Contains("return parent::items($a, ...$rest);", text);
        }

        [Fact]
        public void OverrideOfAPropertyIsAPlainDeclaration()
        {
            var code = "<?php\nclass A {\n    protected static int $size;\n}\nclass B extends A {\n}\n";
            var project = new TestProject();
            project.AddFile(project.ProjectDir + "/B.php", code);
            var b = (TypeNode)project.Tables.GetClass(QualifiedName.Parse("B", true));

            var text = Assert.Single(ImplementMemberOverrideAction.ResolveMethodOverrideActions(b, false)).Replacement.NewText;

            // Overriding a property repeats its visibility, static and type as a bare declaration.
            Assert.Equal("protected static int $size;", text.Trim());
        }

        [Fact]
        public void RenamingAPropertyKeepsTheDollarOnlyWhereItIsWritten()
        {
            var code = "<?php\nclass A {\n    public $x;\n    public static $s;\n    /** @param int $p */\n    function __construct(public $p) { echo $p . $this->x . A::$s; }\n}\n";
            var project = new TestProject();
            var file = project.AddFile(project.ProjectDir + "/A.php", code);

            foreach (var use in new[] { "->x", "::$s", "echo $p" })
            {
                // The position is the last character of each string, for example the "x" of "->x".
                // The out node gives the kind used for renaming.
                var references = RefactoringFactory.FindReferencesAt(new[] { file }, new RefactoringTypeProvider(project.Tables), file, code.IndexOf(use) + use.Length - 1, out var node).ToList();

                Assert.True(references.Count > 1);
                // Whether the generated name starts with $ must match the source text at each
                // reference. For example "->x" has no $ and "::$s" does.
                Assert.All(references, r => Assert.Equal(code[r.Span.Start] == '$', r.GenerateRename(node.NodeKind, "y").StartsWith("$")));
            }
        }

        [Fact]
        public void ControlKeywordsAreFoundWhereTheyAreWritten()
        {
            var code = "<?php\nwhile ($a):\n  if ($a) { echo 1; } else { echo 2; }\n  switch ($a):\n  case 1: break;\n  endswitch;\nendwhile;\ndo { $a--; } while ($a);\n";
            var project = new TestProject();
            var file = project.AddFile(project.ProjectDir + "/loops.php", code);

            foreach (var (keyword, position) in new[] { ("else", code.IndexOf("else")), ("endswitch", code.IndexOf("endswitch")), ("endwhile", code.IndexOf("endwhile")), ("while", code.LastIndexOf("while")) })
            {
                // Lookup is one character inside the keyword; the node must still report the
                // keyword's own span.
                var node = RefactoringFactory.FindNodeAt(file, position + 1, null);

                // LastIndexOf picks the while of the do-while, not the loop at the top.
                Assert.Equal(keyword, node.ElementName);
                Assert.Equal(new Span(position, keyword.Length), node.ElementSpan);
            }
        }

        [Fact]
        public void TextReplacementInsertAndRemove()
        {
            // Insertion at offset 2 goes between "b" and "c"; the removal with span (1, 1) deletes
            // "b".
            Assert.Equal("abXc", TextReplacement.Insert("X", 2).Apply("abc"));
            Assert.Equal("ac", TextReplacement.Remove(new Span(1, 1)).Apply("abc"));
        }

        [Fact]
        public void GetterAndSetterOfAStaticFieldUseTheStaticProperty()
        {
            var field = Parse("<?php\nclass A {\n    static $count = 0;\n}\n").Statements.OfType<TypeDecl>().Single().Members.OfType<FieldDeclList>().Single().Fields.Single();
            // Calls the non-public static methods of AddGetterSetterCommand by name through
            // reflection, passing the field; each returns the lines it generates.
            IEnumerable<string> Implement(string name) => (IEnumerable<string>)typeof(AddGetterSetterCommand).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { field });

            // A static field is read and written through self::$count rather than $this, in
            // tab-indented lines.
            Assert.Contains("\treturn self::$count;", Implement("ImplementGetter"));
            Assert.Contains("\tself::$count = $count;", Implement("ImplementSetter"));
        }

        /// <summary>The regex tool window's value of <paramref name="literal"/>; a write gives the literal it leaves in the buffer to <paramref name="written"/>.</summary>
        static PcreLiteralMapping RegexLiteral(string literal, Action<string> written = null)
        {
            // Buffer holding the literal, whose snapshot serves every request below.
            var snapshot = TestTextBuffer.Create(literal).CurrentSnapshot;
            // Reports the literal with the span replaced to written, then returns the unchanged
            // snapshot.
            ITextSnapshot Replace(Microsoft.VisualStudio.Text.Span span, string text)
            {
                written(literal.Remove(span.Start, span.Length).Insert(span.Start, text));
                return snapshot;
            }
            // Answers by member name; any other member goes to Fake.Unknown.
            var buffer = Fake.Of<ITextBuffer>((m, a) => m switch
            {
                "get_CurrentSnapshot" => snapshot,
                "Replace" => Replace((Microsoft.VisualStudio.Text.Span)a[0], (string)a[1]),
                _ => Fake.Unknown(m),
            });
            // The tracking span covers the whole literal, quotes included.
            return PcreLiteralMapping.Create(Fake.Of<ITrackingSpan>((m, a) => m switch
            {
                "get_TextBuffer" => buffer,
                "GetText" => literal,
                "GetSpan" => new SnapshotSpan(snapshot, 0, literal.Length),
                _ => Fake.Unknown(m),
            }));
        }

        [Fact]
        public void RegexLiteralInSingleQuotesKeepsItsBackslashesBothWays()
        {
            // In PHP single quotes \1 and \n are not escapes, so Text is the content between the
            // quotes with its backslashes as written.
            Assert.Equal(@"/(a)\1\n/", RegexLiteral(@"'/(a)\1\n/'").Text);

            string written = null;
            RegexLiteral("'/a/'", text => written = text).Text = @"/\w+\\/";
            // In single quotes \\ reads as one backslash, and \/ as a backslash and a slash. So
            // '/\w+\\\/' has the value /\w+\\/, exactly the text assigned.
            Assert.Equal(@"'/\w+\\\/'", written);
        }
    }
}
