/*
 * Tests the PHP syntax tree's code generator, its semantic comparison and its query helpers. Most
 * tests parse source with Parse, which fails if any error is reported, then generate code from the
 * tree, parse the result again and compare both trees with IsSame. IsSame compares meaning, not
 * spelling. Two large sample sources exercise many declarations, statements and expressions at
 * once, and smaller cases pin exact output text, string escaping, name shortening and doc comment
 * tags. The last tests check the helpers that recognise constants and calls, and the queries that
 * walk the tree by order, scope, position and span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Xunit;

namespace Renvilia.Tests.Syntax
{
    public class CodeGeneratorTests
    {
        /// <summary>
        /// Error messages are formatted with their arguments and collected, so Parse can assert
        /// that there are none and show any that appear.
        /// </summary>
        sealed class ErrorList : IErrorSink<Span>
        {
            public readonly List<string> Errors = new List<string>();

            public void Error(Span span, ErrorInfo info, params string[] argsOpt) => Errors.Add(info.ToString(argsOpt));
        }

        static GlobalCode Parse(string code)
        {
            var errors = new ErrorList();
            // The INITIAL lexical state means the source is treated as inline HTML until an open
            // tag, so every input must begin with "<?php" to be PHP.
            var unit = CodeSourceUnit.ParseCode(code, "file.php", errors, null, LanguageFeatures.Latest, Lexer.LexicalStates.INITIAL, 0);
            Assert.Empty(errors.Errors);
            return unit.Ast;
        }

        static Expression ParseExpr(string expr)
        {
            var ast = Parse("<?php " + expr + ";");
            // The expression is wrapped as a single statement, and the test fails unless exactly
            // one expression statement comes back.
            return Assert.IsType<ExpressionStmt>(Assert.Single(ast.Statements)).Expression;
        }

        /// <summary>
        /// Doubled quotes inside this verbatim string stand for one quote character in the PHP
        /// source. The sample covers interfaces, abstract classes, promoted and variadic
        /// parameters, union and nullable types, references, loops, switch, try/catch/finally with
        /// a multi-catch, closures, arrow functions, destructuring, match and named arguments.
        /// </summary>
        const string File = @"<?php
namespace App;

use Lib\Base;

interface Shape extends \Countable { public function area(): float; }

abstract class Figure extends Base implements Shape
{
    use Named;
    const SIDES = 4, NAME = 'figure';
    private static ?array $cache = null;
    protected int $a = 1, $b;

    public function __construct(private readonly float $w = 1.5, int ...$rest) { parent::__construct(); }

    abstract protected function kind(): string;

    public function area(): float
    {
        return $this->w * $this->w ** 2;
    }

    public static function make(string|int $x, &$out = []): static
    {
        $out[] = new static($x);
        return $out[count($out) - 1];
    }
}

function total(array $items, ?callable $f = null): int
{
    $sum = 0;
    foreach ($items as $key => &$item) {
        if ($item instanceof Figure && !empty($item)) {
            $sum += (int)$item->area();
        } elseif (is_numeric($item)) {
            $sum -= -$item;
        } else {
            continue;
        }
    }
    for ($i = 0, $j = 10; $i < $j; $i++, --$j) { $sum .= ""{$i}x$j\n""; }
    while (false) {}
    do { $sum--; } while ($sum > 100 || $sum === null);
    switch ($sum) { case 1: case 2: break; default: $sum = $sum ?: 0; }
    try { throw new \RuntimeException('bad', code: 2); }
    catch (\LogicException | \RuntimeException $e) { echo $e->getMessage(), PHP_EOL; }
    finally { unset($items[0]); }
    $g = function ($x) use (&$sum) { return $x <=> $sum; };
    $h = static fn(int $x): int => $x % 3 ? $x << 1 : $x ?? 7;
    [$p, [, $q]] = [1, [2, 3]];
    list('k' => $r) = ['k' => Figure::SIDES, ...$items];
    $m = match (true) { $sum > 1, $sum < -1 => 'far', default => Figure::class };
    return $f ? $f($sum, ...[$g, $h]) : strlen(__FUNCTION__) + isset($p, $q['x']) + print 'x';
}
";

        [Fact]
        public void GeneratedFileParsesBackToTheSameTree()
        {
            var ast = Parse(File);

            // Generated text that parses with any error fails at the second Parse, before the
            // trees are compared.
            var code = ast.GenerateCode();
            var again = Parse(code);

            // The generated code is the assertion message, so a failure shows exactly what was
            // produced.
            Assert.True(ast.IsSame(again), code);
            // generating is stable
            Assert.Equal(code, again.GenerateCode());
        }

        /// <summary>
        /// The template starts with HTML before "&lt;?php" and ends with "?&gt;" and more HTML.
        /// Between them it uses a braced namespace, grouped use, attributes, property hooks, typed
        /// constants, a backed enum, generators, heredoc and nowdoc, backticks, nullsafe calls,
        /// goto, alternative if syntax and variable-variable forms.
        /// </summary>
        const string Template = @"Hello <b>world</b>
<?php
declare(strict_types=1);
namespace A\B {
use X\{Y, Z as W, function f};
use const Q\C1;
#[Attr(1, name: 'x'), \Other]
readonly final class K implements I {
    use T1, T2 { T1::foo insteadof T2; T2::foo as protected bar; baz as qux; }
    public function __construct(public int $a = 0) {}
    public string $name { get => strtoupper($this->name); set(string $v) { $this->name = $v; } }
    const int X = 1;
    final public const Y = self::X + 1;
}
enum Suit: string { case Hearts = 'H'; case Spades = 'S'; public function color(): string { return match($this) { self::Hearts => 'Red', default => 'Black' }; } }
trait T1 { public function foo() { static $n = 0, $m; global $g; $n++; yield $n => $g; yield from gen(); } }
function &refgen(array &$a, int|string|null ...$b): ?iterable { return $a; }
$s = ""a $x[0] b $x[key] c $x[$i] d $o->p e {$o->m()} f ${v} g $xyz"";
$n = <<<'NOW'
raw $text \n
NOW;
$h = <<<EOT
  Heading ""$name"" {$arr['k']}
  EOT;
$c = `ls $dir`;
$f = strlen(...);
$o?->a?->b();
$x = $y ??= $z;
$r = fn&($x) => $x;
label:
goto label;
include 'a.php'; require_once __DIR__ . '/b.php';
$v = (float)$a . (string)$b . (bool)$c . (array)$d . (object)$e;
$t = $a instanceof $b;
$w = @file('x') or die('no');
$aa = new class { public $p; };
unset($a['x'], $b->c);
if ($a): echo 1; elseif ($b): echo 2; else: echo 3; endif;
print(""x"");
$z = clone $y;
$q = A::$prop[0]['k'];
$q = A::{'meth'}();
$q = $obj->{'dyn'};
$q = $$name;
}
?>
bye
";

        [Fact]
        public void HtmlStringsAndNewerDeclarationsParseBackToTheSameTree()
        {
            var ast = Parse(Template);

            var code = ast.GenerateCode();

            // The HTML before the open tag and the open tag itself come out unchanged at the
            // start.
            Assert.StartsWith("Hello <b>world</b>\n<?php\n", code);
            // Every interpolation form in the double-quoted string keeps its exact spelling,
            // including unbraced array keys and "${v}".
            Assert.Contains("\"a $x[0] b $x[key] c $x[$i] d $o->p e {$o->m()} f ${v} g $xyz\"", code);
            Assert.True(ast.IsSame(Parse(code)), code);
        }

        [Fact]
        public void ExpressionsAreWrittenWithTheirOperators()
        {
            // Spaces are added around binary operators and after commas. The unary minus stays
            // attached to its literal.
            Assert.Equal("$a = $b + -1 * foo($c, ...$d)", ParseExpr("$a=$b+-1*foo($c,...$d)").GenerateCode());
            // "- - 1" is subtraction of a negative one, and the space between the two minus signs
            // is kept so they cannot merge into "--".
            Assert.Equal("$x - -1", ParseExpr("$x - - 1").GenerateCode());
            Assert.Equal("$o?->p->m(name: 'v')", ParseExpr("$o?->p->m(name:'v')").GenerateCode());
            // Outside any namespace, the parent B is written fully qualified as \B, and the empty
            // class body spans a line break.
            Assert.Equal("new class(1) extends \\B {\n}", ParseExpr("new class(1) extends B {}").GenerateCode());
            Assert.Equal("strlen(...)", ParseExpr("strlen(...)").GenerateCode());
        }

        [Fact]
        public void OrWithAnAssignmentKeepsTheKeyword()
        {
            // "$a = f() or die()" assigns before "or"; "||" would bind tighter than "="
            var expr = ParseExpr("$a = f() or die()");
            var code = expr.GenerateCode();

            // die() comes back as exit, and "or" is kept rather than replaced by "||".
            Assert.Equal("$a = f() or exit", code);
            Assert.True(expr.IsSame(ParseExpr(code)));
        }

        [Fact]
        public void NamingContextShortensClassNames()
        {
            var ast = Parse("<?php namespace App\\Models; use Lib\\Base; class User extends Base { function f(): \\App\\Models\\Post { return new \\Lib\\Base(); } }");
            var ns = Assert.IsType<NamespaceDecl>(ast.Statements[0]);
            var type = ast.ElementsOfType<NamedTypeDecl>().Single();

            // Without a naming context, class names are written fully qualified.
            Assert.Contains("extends \\Lib\\Base", type.GenerateCode());

            // With the namespace's naming context, \App\Models\Post shortens to Post because it
            // sits in the current namespace. \Lib\Base shortens to Base through the use alias.
            var code = type.GenerateCode(ns.Naming);
            Assert.Contains("class User extends Base", code);
            Assert.Contains("function f(): Post", code);
            Assert.Contains("new Base()", code);
        }

        [Fact]
        public void TraitUsesKeepTheirUseTags()
        {
            // doc comments parsed into tags
            var code0 = "<?php namespace N; class C {\n /** @use Box<int> */\n use Box;\n /** Plain. */\n use Other; }";
            var unit = new CodeSourceUnit(code0, "file.php", System.Text.Encoding.UTF8, Lexer.LexicalStates.INITIAL, LanguageFeatures.Latest);
            GlobalCode ast;
            // The lexer is built here with DocBlockFactory.Instance so that doc comments are
            // parsed into tags, which the Parse helper does not set up.
            using (var lexer = new Lexer(code0.AsMemory(), unit.Encoding, null, LanguageFeatures.Latest, Renvilia.PHP.DocComments.DocBlockFactory.Instance))
            {
                ast = (GlobalCode)new Parser().Parse(lexer, new BasicNodesFactory(unit), LanguageFeatures.Latest);
            }
            var traits = ast.ElementsOfType<TraitsUse>().ToArray();

            var code = traits.GenerateCode();

            Assert.Equal("/**\n * @use Box<int>\n */\nuse \\N\\Box;\nuse \\N\\Other;", code);
            // An empty sequence gives an empty string rather than failing.
            Assert.Equal(string.Empty, new TraitsUse[0].GenerateCode());
        }

        [Fact]
        public void StringsAreEscaped()
        {
            // Only quotes and backslashes that would change meaning are escaped. "a\b" stays as it
            // is, while a trailing backslash is doubled so it cannot escape the closing quote.
            Assert.Equal("'it\\'s'", StringGenerator.EscapeAsSingleQuotedString("it's"));
            Assert.Equal("'a\\b'", StringGenerator.EscapeAsSingleQuotedString("a\\b"));
            Assert.Equal("'a\\\\'", StringGenerator.EscapeAsSingleQuotedString("a\\"));
            // In double quotes, "$" is escaped to stop interpolation, a newline becomes \n, and a
            // control character becomes a \x escape. A null input gives an empty quoted string.
            Assert.Equal("\"\\$x\\n\\x01\"", StringGenerator.EscapeAsDoubleQuotedString("$x\n\u0001"));
            Assert.Equal("\"\"", StringGenerator.EscapeAsDoubleQuotedString(null));

            // a heredoc keeps its label and its interpolation
            var heredoc = ParseExpr("<<<EOT\nHi \"$name\"!\nEOT\n");
            // The added line break puts the generated closing label on its own line before the
            // semicolon that ParseExpr appends, matching the input's layout.
            Assert.True(heredoc.IsSame(ParseExpr(heredoc.GenerateCode() + "\n")));
        }

        [Fact]
        public void SemanticComparisonIgnoresSpellingButNotMeaning()
        {
            // The array() and [] forms, the quote style and hex versus decimal literals do not
            // affect equality, since the values are the same.
            Assert.True(ParseExpr("array(1, 'a' => 0x10)").IsSame(ParseExpr("[ 1 , \"a\" => 16 ]")));
            // Function names compare case-insensitively, but variable names compare
            // case-sensitively, as the next cases show.
            Assert.True(ParseExpr("STRLEN($x)").IsSame(ParseExpr("strlen($x)")));
            Assert.False(ParseExpr("$x + 1").IsSame(ParseExpr("$x - 1")));
            Assert.False(ParseExpr("$x").IsSame(ParseExpr("$X")));
            Assert.False(ParseExpr("f($a, $b)").IsSame(ParseExpr("f($b, $a)")));
            // The first-class callable form f(...) is not the same as calling f with no arguments.
            Assert.False(ParseExpr("f(...)").IsSame(ParseExpr("f()")));
            // A grouped use matches separate use statements, and namespace names compare
            // case-insensitively.
            Assert.True(Parse("<?php use A\\{B, C as D};").IsSame(Parse("<?php use a\\b, A\\C as D;")));
            Assert.False(Parse("<?php use A\\B;").IsSame(Parse("<?php use A\\C;")));
            // The alias in a trait adaptation is part of the meaning.
            Assert.False(Parse("<?php class K { use T { T::a as b; } }").IsSame(Parse("<?php class K { use T { T::a as c; } }")));

            // the comparer keeps equal elements together in a set
            var set = new HashSet<ILangElement>(SemanticComparer.Instance) { ParseExpr("$a['k']"), ParseExpr("$a [ 'k' ]"), ParseExpr("$a['j']") };
            Assert.Equal(2, set.Count);
        }

        [Fact]
        public void ConstantsAndCallsAreRecognized()
        {
            Assert.True(ParseExpr("null").IsNullConstant());
            // The leading backslash on the constant name and its upper case do not stop the match.
            Assert.True(ParseExpr("\\TRUE").IsTrueConstant());
            Assert.True(ParseExpr("!$x").IsLogicNegation(out var negated) && negated.IsLocalVarUse("x"));
            // Both "!" and a strict comparison with false count as negation, and the negated
            // operand comes back through the out parameter.
            Assert.True(ParseExpr("$x === false").IsLogicNegation(out negated) && negated.IsLocalVarUse("x"));
            // A loose comparison with false is not treated as negation.
            Assert.False(ParseExpr("$x != false").IsLogicNegation(out _));
            // "$a < $b" is recognised as "$b > $a", so the left output is b and the right output
            // is a.
            Assert.True(ParseExpr("$a < $b").IsGt(out var l, out var r) && l.IsLocalVarUse("b") && r.IsLocalVarUse("a"));
            // Parentheses do not hide the binary expression inside them.
            Assert.True(ParseExpr("(1 + 2)").IsBinaryEx(Operations.Add, out _, out _));
            Assert.True(ParseExpr("in_array($x, [])").IsFunctionCall(new QualifiedName(new Name("in_array")), out var args) && args.Length == 2);
            // The method name matches case-insensitively, so "RUN" finds run, and the target
            // object comes back as $o.
            Assert.True(ParseExpr("$o->run(1)").IsInstanceMethodCall(new Name("RUN"), out _, out var on) && on.IsLocalVarUse("o"));
            // The leading backslash in the source does not prevent a match with the parsed name
            // A\B.
            Assert.True(ParseExpr("new \\A\\B(1)").IsNewCall(QualifiedName.Parse("A\\B", true), out args) && args.Length == 1);
        }

        [Fact]
        public void QueriesWalkTheTree()
        {
            var code = "<?php namespace N; class C { function m($p) { $a = 1; $f = function () { $b = 2; }; } } function g() { $c = 3; }";
            var ast = Parse(code);

            // breadth first: the namespace comes before the class, the class before its method
            var all = ast.Elements().ToList();
            // The walk starts with the root itself.
            Assert.Same(ast, all[0]);
            Assert.True(all.FindIndex(e => e is NamespaceDecl) < all.FindIndex(e => e is NamedTypeDecl));
            Assert.True(all.FindIndex(e => e is NamedTypeDecl) < all.FindIndex(e => e is MethodDecl));

            // A whole-tree walk also enters the closure body, so $b appears next to the method's
            // and the function's variables.
            Assert.Equal(new[] { "a", "b", "c", "f" }, ast.ElementsOfType<DirectVarUse>().Select(v => v.VarName.Value).OrderBy(n => n).ToArray());

            // the scope of the method leaves out the closure's body
            var method = ast.ElementsOfType<MethodDecl>().Single();
            Assert.Equal(new[] { "a", "f" }, method.ElementsInScope<DirectVarUse>().Select(v => v.VarName.Value).OrderBy(n => n).ToArray());

            // a predicate prunes whole subtrees
            Assert.DoesNotContain(ast.ElementsWhile(e => !(e is FunctionDecl)), e => e is DirectVarUse v && v.VarName.Value == "c");

            // the elements at the position of "$b", innermost last
            var at = ast.ElementsAtPosition(code.IndexOf("$b")).ToList();
            Assert.Contains(at, e => e is LambdaFunctionExpr);
            // The innermost element covering the offset of "$b" comes last, after the closure that
            // contains it.
            Assert.True(at.Last() is DirectVarUse b && b.VarName.Value == "b");

            // A span of length 2 covers exactly "$c", so only that variable use intersects it.
            var inSpan = ast.ElementsIntersectingSpan(new Span(code.IndexOf("$c"), 2)).OfType<DirectVarUse>().ToList();
            Assert.Equal("c", Assert.Single(inSpan).VarName.Value);

            Assert.True(ast.ContainsSameElement(method));
            // A method does not contain a sibling function declared outside its class.
            Assert.False(method.ContainsSameElement(ast.ElementsOfType<FunctionDecl>().Single()));

            var type = ast.ElementsOfType<NamedTypeDecl>().Single();
            // An offset inside the method body maps to that member of the class.
            Assert.Same(method, type.TypeMemberAtPosition(code.IndexOf("$a")));
            Assert.Single(ast.EnumerateNamespaceDecl());
            // FirstOrDefault picks a declaration by its fully qualified name.
            Assert.Same(type, new TypeDecl[] { type }.FirstOrDefault(QualifiedName.Parse("N\\C", true)));
        }
    }
}
