/*
 * Parses PHP snippets in which one function or class carries a doc comment, using a nodes factory
 * that hands each comment to DocBlockFactory. The tests then check the summary, the class of each
 * tag, the parts each tag reads, spans into the source, and the text kept by malformed tags.
 * TypeNameParserTests passes type strings to TypeNameParser with a printer that writes back a
 * normalized string, so each expected value shows the structure the parser found.
 * DocTagsCatalogTests checks snippet lookup by tag name.
 */
using System;
using System.Linq;
using System.Text;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.DocComments.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Xunit;

namespace Renvilia.Tests.DocComments
{
    public class DocBlockTests
    {
        /// <summary>Nodes factory whose doc blocks are parsed by 006.</summary>
        sealed class DocNodesFactory : BasicNodesFactory
        {
            public DocNodesFactory(SourceUnit unit) : base(unit) { }

            /// <summary>
            /// Spans in the resulting doc blocks are offsets into the whole source file, which is
            /// why the tests compare them with code.Substring.
            /// </summary>
            public override IDocBlock CreateDocBlock(Span span, string source) => DocBlockFactory.Instance.CreateDocBlock(span, source);
        }

        static GlobalCode Parse(string code)
        {
            var unit = new CodeSourceUnit(code, "test.php", Encoding.UTF8, Lexer.LexicalStates.INITIAL, LanguageFeatures.Latest);
            unit.Parse(new DocNodesFactory(unit), null);
            return unit.Ast;
        }

        static IDocBlock DocOf(string code)
        {
            var ast = Parse(code);
            // Single requires exactly one function or type declaration among the top-level
            // statements, so each snippet declares just one.
            var decl = ast.Statements.Single(s => s is FunctionDecl || s is TypeDecl);
            return decl.GetPHPDoc();
        }

        /// <summary>
        /// The entries are collected by enumerating the block, which also works when doc.Entries is
        /// null: a block without tags still enumerates as empty.
        /// </summary>
        static IDocEntry[] Entries(IDocBlock doc)
        {
            var list = new System.Collections.Generic.List<IDocEntry>();
            foreach (var e in doc) list.Add(e);
            return list.ToArray();
        }

        [Fact]
        public void FunctionDocBlockGivesSummaryParamsAndReturn()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * Adds two numbers.\n" +
                " *\n" +
                " * @param int|float $a The first one.\n" +
                " * @param ?string $b\n" +
                " * @return array<int, Foo> The sums\n" +
                " *         per key.\n" +
                " */\n" +
                "function add($a, $b) {}\n";

            // The summary is the text before the blank comment line. The three tags follow in
            // source order, and the variable name is stored without its "$", while
            // VariableNameSpan includes it.
            var doc = DocOf(code);
            Assert.Equal("Adds two numbers.", doc.Summary);

            var entries = Entries(doc);
            Assert.Equal(3, entries.Length);

            var a = Assert.IsType<ParamTag>(entries[0]);
            Assert.Equal("param", a.Name);
            Assert.Equal("int|float", a.TypeName);
            Assert.Equal("a", a.Variable.Value);
            Assert.Equal("The first one.", a.Description);
            Assert.Equal("int|float", code.Substring(a.TypeNameSpan.Start, a.TypeNameSpan.Length));
            Assert.Equal("$a", code.Substring(a.VariableNameSpan.Start, a.VariableNameSpan.Length));
            Assert.Equal("@param int|float $a The first one.", code.Substring(a.Span.Start, a.Span.Length));

            var b = Assert.IsType<ParamTag>(entries[1]);
            Assert.Equal("?string", b.TypeName);
            Assert.Equal("b", b.Variable.Value);
            // A tag with nothing after the variable has an empty description, not a null one.
            Assert.Equal(string.Empty, b.Description);

            var r = Assert.IsType<ReturnTag>(entries[2]);
            Assert.Equal("array<int, Foo>", r.TypeName);
            Assert.False(r.Variable.HasValue);
            // The continuation line is joined with "\n" and its leading " *" and indentation are
            // removed.
            Assert.Equal("The sums\nper key.", r.Description);
        }

        [Fact]
        public void ClassDocBlockGivesTemplatesAndVar()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * @template TKey of array-key\n" +
                " * @template-covariant TValue\n" +
                " * @var Collection<TKey, TValue>|null $items the items\n" +
                " */\n" +
                "class Box {}\n";

            var entries = Entries(DocOf(code));

            var key = Assert.IsType<TemplateTag>(entries[0]);
            // A plain @template counts as a type argument, and the bound after "of" is kept as
            // TypeName; the covariant form without a bound has a null TypeName.
            Assert.True(key.IsTemplateTypeArgument);
            Assert.Equal("TKey", key.Identifier.Name.Value);
            Assert.Equal("TKey", code.Substring(key.Identifier.Span.Start, key.Identifier.Span.Length));
            Assert.Equal("array-key", key.TypeName);

            var value = Assert.IsType<TemplateTag>(entries[1]);
            Assert.Equal("template-covariant", value.Name);
            Assert.Equal("TValue", value.Identifier.Name.Value);
            Assert.Null(value.TypeName);

            var v = Assert.IsType<VarTag>(entries[2]);
            // The type is kept exactly as written, generic arguments and union with null included.
            Assert.Equal("Collection<TKey, TValue>|null", v.TypeName);
            Assert.Equal("items", v.Variable.Value);
            Assert.Equal("the items", v.Description);
        }

        [Fact]
        public void DocBlockWithoutTagsHasOnlySummary()
        {
            var doc = DocOf("<?php\n/** Just text,\n * on two lines. */\nfunction f() {}\n");

            Assert.Equal("Just text,\non two lines.", doc.Summary);
            // A comment without tags has null Entries, and enumerating it yields nothing.
            Assert.Null(doc.Entries);
            Assert.Empty(Entries(doc));

            // a long summary is kept compressed and comes back the same
            var longText = string.Join(" ", Enumerable.Repeat("Lorem ipsum dolor sit amet.", 20));
            // The text is 20 copies of a 27-character sentence joined by spaces, 559 characters in
            // all, and it must come back unchanged.
            Assert.Equal(longText, DocOf("<?php\n/** " + longText + " */\nfunction f() {}\n").Summary);
        }

        [Fact]
        public void InlineTagsStayInTheTextAndBecomeLinks()
        {
            var doc = DocOf("<?php\n/**\n * {@inheritDoc}\n * See {@link https://example.org the site} and `code`.\n * @see Foo::bar() for more\n */\nfunction f() {}\n");

            // Summary keeps inline tags as raw text. Only the Markdown conversion turns {@link url
            // text} into [text](url), while {@inheritDoc} and the backticks pass through as they
            // are.
            Assert.Equal("{@inheritDoc}\nSee {@link https://example.org the site} and `code`.", doc.Summary);
            Assert.Equal("{@inheritDoc}\nSee [the site](https://example.org) and `code`.", DocBlockTextFactory.Create(doc.Summary).ToMarkdown());

            var see = Assert.IsType<SeeTag>(Entries(doc).Single());
            Assert.Equal("Foo::bar() for more", see.Text);
            // ParseSee splits the text into class Foo, member bar and the label "for more"; the
            // text start offset is passed so that the spans it returns point into the source.
            Assert.True(SeeTag.ParseSee(see.Text, see.TextSpan.Start, out var label, out _, out var cls, out var member, out _, out _));
            Assert.Equal(("Foo", "bar", "for more"), (cls.QualifiedName.ToString(), member.Name.Value, label));
        }

        [Fact]
        public void MultiLineArrayShapeIsOneTypeName()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * @param array{\n" +
                " *   id: int,\n" +
                " *   name?: string\n" +
                " * } $row the row\n" +
                " * @return void\n" +
                " */\n" +
                "function f($row) {}\n";

            var entries = Entries(DocOf(code));
            var p = Assert.IsType<ParamTag>(entries[0]);
            // The shape spans four comment lines with "*" prefixes and still forms one TypeName,
            // from "array{" to "}"; the tag after it starts a new entry.
            Assert.StartsWith("array{", p.TypeName);
            Assert.EndsWith("}", p.TypeName);
            Assert.Equal("row", p.Variable.Value);
            Assert.Equal("the row", p.Description);
            Assert.Equal("void", Assert.IsType<ReturnTag>(entries[1]).TypeName);
        }

        [Fact]
        public void MalformedTagsKeepTheirText()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * @param\n" +
                " * @param $noType described\n" +
                " * @var int $this->prop\n" +
                " * @return Foo<int\n" +
                " * @unheard-of whatever it says\n" +
                " * @ alone\n" +
                " */\n" +
                "function f() {}\n";

            var doc = DocOf(code);
            var entries = Entries(doc);
            // The comment has six tag lines but gives five entries, because "@ alone" is not a tag
            // and joins the text of the tag before it.
            Assert.Equal(5, entries.Length);

            // A bare @param yields no type, no variable and an invalid variable span.
            var empty = Assert.IsType<ParamTag>(entries[0]);
            Assert.Null(empty.TypeName);
            Assert.False(empty.Variable.HasValue);
            Assert.False(empty.VariableNameSpan.IsValid);

            // When the first word starts with "$", it is read as the variable and the type stays
            // null.
            var noType = Assert.IsType<ParamTag>(entries[1]);
            Assert.Null(noType.TypeName);
            Assert.Equal("noType", noType.Variable.Value);
            Assert.Equal("described", noType.Description);

            // "$this->prop" is no variable name: it stays in the text
            var v = Assert.IsType<VarTag>(entries[2]);
            Assert.Equal("int", v.TypeName);
            Assert.False(v.Variable.HasValue);
            Assert.Equal("$this->prop", v.Text);

            // not a well-formed type: the word as written
            Assert.Equal("Foo<int", Assert.IsType<ReturnTag>(entries[3]).TypeName);

            var unknown = Assert.IsType<UnknownTag>(entries[4]);
            // A tag name the factory does not know becomes an UnknownTag that keeps its name and
            // its text.
            Assert.Equal("unheard-of", unknown.Name);
            // "@ alone" is no tag, and does not end the previous one
            Assert.Equal("whatever it says\n@ alone", unknown.Text);
        }

        [Fact]
        public void TagsReadTheirOwnParts()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * @phpstan-type Row = array{id: int} the row\n" +
                " * @phpstan-import-type Cell from \\Lib\\Table as LocalCell\n" +
                " * @private\n" +
                " * @access nonsense\n" +
                " * @dataProvider provideRows\n" +
                " * @throws \\RuntimeException when it fails\n" +
                " * @extends Base<int>\n" +
                " * @phpstan-self-out Foo\n" +
                " * @psalm-this-out Bar\n" +
                " * @phpstan-assert-if-true int $x\n" +
                " */\n" +
                "class Table {}\n";

            var entries = Entries(DocOf(code));

            // In @phpstan-type, the alias comes before "=", the type after it, and the remaining
            // text is the description. IsTemplateTypeArgument false sets the alias apart from
            // @template.
            var type = Assert.IsType<TypeTag>(entries[0]);
            Assert.Equal("Row", type.Identifier.Name.Value);
            Assert.Equal("array{id: int}", type.TypeName);
            Assert.Equal("the row", type.Description);
            Assert.False(type.IsTemplateTypeArgument);

            var import = Assert.IsType<TypeImportTag>(entries[1]);
            // IsImportType outputs the imported name "Cell" and the source "\Lib\Table"; the alias
            // after "as" becomes Identifier, and ImportedFromSpan covers the class name in the
            // source.
            Assert.True(import.IsImportType(out var importedType, out var from));
            Assert.Equal(("Cell", "\\Lib\\Table"), (importedType, from));
            Assert.Equal("LocalCell", import.Identifier.Name.Value);
            Assert.Equal("\\Lib\\Table", code.Substring(import.ImportedFromSpan.Start, import.ImportedFromSpan.Length));

            // @private alone gives the Private access. An unrecognized value after @access gives
            // the AccessString "public" and keeps the word as text.
            Assert.Equal(PhpMemberAttributes.Private, Assert.IsType<AccessTag>(entries[2]).Access);
            var bad = Assert.IsType<AccessTag>(entries[3]);
            Assert.Equal("public", bad.AccessString);
            Assert.Equal("nonsense", bad.Text);

            var provider = Assert.IsType<DataProviderTag>(entries[4]);
            Assert.Equal("provideRows", provider.FunctionName.Name.Value);

            var throws = Assert.IsType<ExceptionTag>(entries[5]);
            Assert.Equal("\\RuntimeException", throws.TypeName);
            Assert.Equal("when it fails", throws.Description);

            var extends = Assert.IsType<ExtendsTag>(entries[6]);
            Assert.Equal("Base<int>", extends.TypeName);
            // IsRequire is false for a plain @extends tag.
            Assert.False(extends.IsRequire);

            // a name declared by two classes belongs to the more general one
            Assert.IsType<SelfOutTag>(entries[7]);
            // @psalm-this-out gives an AssertSelfOutTag with IsThisOut set, and
            // @phpstan-assert-if-true gives a tag assignable to AssertTag with IsIfTrue set and
            // variable "x".
            Assert.True(Assert.IsType<AssertSelfOutTag>(entries[8]).IsThisOut);
            var assert = Assert.IsAssignableFrom<AssertTag>(entries[9]);
            Assert.True(assert.IsIfTrue);
            Assert.Equal("x", assert.Variable.Value);
        }

        [Fact]
        public void MethodTagsGiveSignatures()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * @method static Foo create(int|string $id, array &$opts = ['a' => 1], ...$rest) Makes one.\n" +
                " * @method static fluent()\n" +
                " * @method count()\n" +
                " * @method bool broken\n" +
                " */\n" +
                "class Model {}\n";

            var doc = DocOf(code);
            var entries = Entries(doc);

            // The static modifier, return type Foo, name, parameter list and the description after
            // ")" are each read separately; three parameters are found.
            var create = Assert.IsType<MethodTag>(entries[0]);
            Assert.True(create.IsStatic);
            Assert.Equal("Foo", create.TypeName);
            Assert.Equal("create", create.MethodName);
            Assert.Equal("create", code.Substring(create.MethodNameSpan.Start, create.MethodNameSpan.Length));
            Assert.Equal("Makes one.", create.Description);
            Assert.Equal(3, create.Parameters.Length);

            var id = create.Parameters[0];
            Assert.Equal("id", id.Name.Name.Value);
            // A union type hint becomes a MultipleTypeRef whose span covers "int|string".
            Assert.IsType<MultipleTypeRef>(id.TypeHint);
            Assert.Equal("int|string", code.Substring(id.TypeHint.Span.Start, id.TypeHint.Span.Length));

            var opts = create.Parameters[1];
            // "&" marks the parameter as passed by reference, and the short array default is
            // parsed into an ArrayEx expression.
            Assert.True(opts.PassedByRef);
            Assert.IsType<ArrayEx>(opts.InitValue);
            Assert.Equal("['a' => 1]", code.Substring(opts.InitValue.Span.Start, opts.InitValue.Span.Length));

            Assert.True(create.Parameters[2].IsVariadic);
            Assert.Null(create.Parameters[2].TypeHint);

            // GetElementOfType returns the first entry of the given class, the very same instance,
            // or null when there is none.
            Assert.Same(create, doc.GetElementOfType<MethodTag>());
            Assert.Null(doc.GetElementOfType<ParamTag>());

            var fluent = Assert.IsType<MethodTag>(entries[1]);
            Assert.False(fluent.IsStatic);
            // When the only word before the name is "static", it is read as the return type, not
            // the modifier, so IsStatic is false and ReturnsStatic is true.
            Assert.True(fluent.ReturnsStatic);
            Assert.Empty(fluent.Parameters);

            var count = Assert.IsType<MethodTag>(entries[2]);
            // Without a return type, TypeName is null and the name is still found.
            Assert.Null(count.TypeName);
            Assert.Equal("count", count.MethodName);

            // no signature: the name stays in the text
            var broken = Assert.IsType<MethodTag>(entries[3]);
            // Without parentheses there is no signature: MethodName is null, the type is kept, and
            // the name "broken" goes to Text.
            Assert.Null(broken.MethodName);
            Assert.Equal("bool", broken.TypeName);
            Assert.Equal("broken", broken.Text);
        }

        [Fact]
        public void WordPressHashKeepsNestedTypeLines()
        {
            var code =
                "<?php\n" +
                "/**\n" +
                " * @param array $args {\n" +
                " *     Optional. Arguments.\n" +
                " *     @type string $name The name.\n" +
                " * }\n" +
                " * @var int\n" +
                " * @return string {\n" +
                " *     @type int $n\n" +
                " */\n" +
                "function f($args) {}\n";

            var entries = Entries(DocOf(code));
            // Three entries, because @type lines inside the braces belong to the description of
            // @param and @return and are not tags of their own.
            Assert.Equal(3, entries.Length);

            var p = Assert.IsType<ParamTag>(entries[0]);
            Assert.Equal("args", p.Variable.Value);
            // The brace block is kept in the description, one line per comment line, with the " *"
            // and indentation removed.
            Assert.Equal("{\nOptional. Arguments.\n@type string $name The name.\n}", p.Description);

            Assert.IsType<VarTag>(entries[1]);
            // the hash is not closed: it runs to the end of the comment
            Assert.Equal("{\n@type int $n", Assert.IsType<ReturnTag>(entries[2]).Description);
        }
    }

    /// <summary>
    /// Each factory method returns a string, so parsing a type name rebuilds it in one normal form,
    /// and each expected value shows how the parser grouped the type.
    /// </summary>
    public class TypeNameParserTests
    {
        /// <summary>Writes the parsed type back in one normal form.</summary>
        sealed class Printer : ITypeNameFactory<string, int>
        {
            /// <summary>
            /// Generic arguments are joined with commas and no spaces, so "Collection&lt;TKey,
            /// TValue&gt;" prints as "Collection&lt;TKey,TValue&gt;".
            /// </summary>
            public string Type(int _, Span span, System.ReadOnlySpan<char> identifier, string[] typeArgs)
                => typeArgs == null ? identifier.ToString() : identifier.ToString() + "<" + string.Join(",", typeArgs) + ">";
            /// <summary>
            /// Each parameter prints as optional "...", the type, optional " $name", and "=" when
            /// it is optional; a return type follows after ":". "string ...$rest=" therefore prints
            /// as "...string $rest=".
            /// </summary>
            public string Callable(int _, Span span, System.ReadOnlySpan<char> identifier, NameElementPair<string>[] arguments, string returns)
                => identifier.ToString() + "(" + string.Join(",", (arguments ?? new NameElementPair<string>[0]).Select(a => (a.isSpread ? "..." : "") + a.type + (a.HasName ? " $" + a.name : "") + (a.isOptional ? "=" : ""))) + ")" + (returns != null ? ":" + returns : "");
            /// <summary>
            /// Array receives only the element type, so "array&lt;int, Foo&gt;" prints as "Foo[]"
            /// with the key dropped, and "list&lt;int|string&gt;" prints as "int|string[]".
            /// </summary>
            public string Array(int _, Span span, string element) => element == null ? "array" : element + "[]";
            /// <summary>
            /// Each item prints as name:type. Quotes and the "?" marker are not printed, and an
            /// item without a key is given its index: "bool" at position 0 becomes "0:bool".
            /// </summary>
            public string StructuredArray(int _, Span span, NameElementPair<string>[] items) => "array{" + string.Join(",", items.Select(i => i.name + ":" + i.type)) + "}";
            public string Object(int _, Span span, NameElementPair<string>[] items) => items == null ? "object" : "object{" + string.Join(",", items.Select(i => i.name + ":" + i.type)) + "}";
            /// <summary>
            /// Returning null leaves every condition undecided, so ConditionalReturn prints both
            /// branches.
            /// </summary>
            public bool? EvaluateCondition(int _, ConditionOperation<string> operation) => null;
            /// <summary>
            /// This wraps the conditional in parentheses, and Enclosed adds the pair that was
            /// written in the source, so the expected value has double parentheses.
            /// </summary>
            public string ConditionalReturn(int _, Span span, ConditionOperation<string> operation, bool? conditionResult, string @true, string @false)
                => "(" + operation.identifier.ToString() + " " + operation.@operator.ToString() + " " + (operation.IsInstanceOf ? operation.isOperand : operation.literalOperand.ToString()) + " ? " + @true + " : " + @false + ")";
            public string Nullable(int _, Span span, string element) => "?" + element;
            public string Negation(int _, Span span, string element) => "!" + element;
            public string Union(int _, string left, string right) => left + "|" + right;
            public string Intersection(int _, string left, string right) => left + "&" + right;
            public string Enclosed(int _, Span span, string element, bool isInParentheses) => isInParentheses ? "(" + element + ")" : element;
            /// <summary>
            /// The "lit:" prefix marks literal parts; in "Foo::BAR_*|0|5" all three members are
            /// literals.
            /// </summary>
            public string Literal(int _, Span span, System.ReadOnlySpan<char> value) => "lit:" + value.ToString();
            public string TemplateType(int _, Span span, string type, string ancestor, System.ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
                => "template-type(" + type + "," + ancestor + "," + templateTypeName.ToString() + ")";
        }

        /// <summary>
        /// Print returns null when Parse fails; 0 is the context value passed through to every
        /// factory call.
        /// </summary>
        static string Print(string typeName) => TypeNameParser.Parse(typeName, new Printer(), 0, out var result) ? result : null;

        /// <summary>
        /// Text after a complete type, such as " $x" or " rest", is ignored. "$this" is read as
        /// static.
        /// </summary>
        [Theory]
        [InlineData("int|string $x", "int|string")]
        [InlineData("?Foo\\Bar[] rest", "?Foo\\Bar[]")]
        [InlineData("array<int, Foo>", "Foo[]")]
        [InlineData("list<int|string>", "int|string[]")]
        [InlineData("array{id: int, 'name'?: string, bool}", "array{id:int,name:string,0:bool}")]
        [InlineData("Collection<TKey, TValue>", "Collection<TKey,TValue>")]
        [InlineData("callable(int, string ...$rest=): void", "callable(int,...string $rest=):void")]
        [InlineData("($x is int ? string : null)", "(($x is int ? string : null))")]
        [InlineData("Foo::BAR_*|0|5", "lit:Foo::BAR_*|lit:0|lit:5")]
        [InlineData("$this", "static")]
        [InlineData("A&(B|C)", "A&(B|C)")]
        [InlineData("template-type<T, Base, 'TKey'>", "template-type(T,Base,TKey)")]
        public void TypeNamesParse(string typeName, string expected)
        {
            Assert.Equal(expected, Print(typeName));
        }

        /// <summary>
        /// The empty string, a bare variable, a doubled "?" and a leading "|" all fail to parse.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("$x")]
        [InlineData("??int")]
        [InlineData("|int")]
        public void MalformedTypeNamesDoNotParse(string typeName)
        {
            Assert.Null(Print(typeName));
        }

        [Fact]
        public void SplitAndContains()
        {
            // Split cuts only at top-level "|", trims spaces around each part, and keeps generic
            // arguments whole.
            Assert.Equal(new[] { "int", "array<int, string>", "?Foo" }, TypeNameParser.Split("int | array<int, string>|?Foo").ToArray());
            // TypeNameContains matches top-level union members without case, so "VOID" counts as
            // void, while void inside generic arguments does not.
            Assert.True(TypeNameParser.TypeNameContains("string|VOID".AsSpan(), "void"));
            Assert.False(TypeNameParser.TypeNameContains("Foo<void>".AsSpan(), "void"));
        }
    }

    public class DocTagsCatalogTests
    {
        [Fact]
        public void SnippetsComeFromTheAttributes()
        {
            // The snippet for @param has two numbered placeholders, and its literal "$" is escaped
            // as "\$". Both "magic" and "nonsense" find no snippet.
            Assert.True(DocTagsProvider.Catalog.TryGetTagSnippet("@param".AsSpan(), out var snippet));
            Assert.Equal("@param ${1:mixed} \\$${2:name}", snippet.GetTexMateSnippet());
            Assert.False(DocTagsProvider.Catalog.TryGetTagSnippet("magic".AsSpan(), out _));
            Assert.False(DocTagsProvider.Catalog.TryGetTagSnippet("nonsense".AsSpan(), out _));
        }
    }
}
