/*
 * Checks the PHP parser by parsing source strings and asserting on the syntax tree it returns. The
 * areas covered are declarations (names, spans, doc comments, resolved names), recovery from
 * syntax errors, operator precedence, match arms, call forms, destructuring and interpolated
 * strings. Every input goes through Parse, which calls CodeSourceUnit.ParseCode with an ErrorList
 * sink so errors are collected rather than thrown. ParseExpr builds on Parse to read a single
 * expression without an open tag. Span checks cut the expected text out of the source with Text.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Xunit;

namespace Renvilia.Tests.Syntax
{
    public class ParserTests
    {
        /// <summary>
        /// Collects every reported error with its span and message, so a test can count errors and
        /// check where each points instead of stopping at the first.
        /// </summary>
        sealed class ErrorList : IErrorSink<Span>
        {
            public readonly List<(Span Span, string Message)> Errors = new List<(Span, string)>();

            /// <summary>
            /// The message is formatted from the error info and its arguments. The span is stored
            /// unchanged, so a test can cut the offending text back out of the source.
            /// </summary>
            public void Error(Span span, ErrorInfo info, params string[] argsOpt) => Errors.Add((span, info.ToString(argsOpt)));
        }

        /// <summary>
        /// Parses a whole file with the latest language features. With the default INITIAL state,
        /// whole-file inputs must start with "&lt;?php"; ParseExpr passes ST_IN_SCRIPTING instead.
        /// </summary>
        static GlobalCode Parse(string code, out ErrorList errors, Lexer.LexicalStates state = Lexer.LexicalStates.INITIAL)
        {
            errors = new ErrorList();
            var unit = CodeSourceUnit.ParseCode(code, "test.php", errors, null, LanguageFeatures.Latest, state);
            // The tree must point back to the very unit that produced it, so every test that
            // parses also checks this link.
            Assert.Same(unit, unit.Ast.ContainingSourceUnit);
            return unit.Ast;
        }

        /// <summary>Parses one expression statement.</summary>
        static Expression ParseExpr(string expr)
        {
            // The appended ";" turns the expression into an expression statement, for example "$a
            // ?: $b" becomes "$a ?: $b;". Starting in scripting state means no open tag is needed.
            var ast = Parse(expr + ";", out var errors, Lexer.LexicalStates.ST_IN_SCRIPTING);
            Assert.Empty(errors.Errors);
            // Assert.Single requires exactly one statement, so input that splits into two
            // statements fails here rather than in the calling test.
            return Assert.IsType<ExpressionStmt>(Assert.Single(ast.Statements)).Expression;
        }

        /// <summary>
        /// Returns the source text under an element's span, which lets tests check that a node
        /// covers exactly the expected characters.
        /// </summary>
        static string Text(string code, ILangElement element) => code.Substring(element.Span.Start, element.Span.Length);

        /// <summary>
        /// Uses the semicolon form of namespace. It holds use aliases, an attribute, doc comments,
        /// class members (including a hooked property and a promoted constructor parameter), an
        /// interface, a trait, a string-backed enum, a variadic function and a global constant.
        /// </summary>
        const string Declarations = @"<?php
namespace App\Models;

use Lib\Base as BaseModel;
use function Lib\helper;

/** A user. */
#[Entity]
final class User extends BaseModel implements \JsonSerializable
{
    use HasName;

    /** Max length. */
    public const MAX = 10;

    private ?string $name = null;

    public string $full { get => $this->name; }

    public function __construct(private readonly int $id) {}

    /** Gets the id. */
    public function getId(): int { return helper($this->id); }
}

interface Named { function name(): string; }
trait HasName { }
enum Suit: string { case Hearts = 'H'; }

/** Adds. */
function add(int $a, int ...$b): int { return $a; }
const LIMIT = 5;
";

        [Fact]
        public void DeclarationsParseWithNamesSpansDocsAndResolvedNames()
        {
            var code = Declarations;
            var ast = Parse(code, out var errors);
            Assert.Empty(errors.Errors);

            // With "namespace X;" the rest of the file becomes the namespace body, so the file has
            // exactly one top-level statement.
            var ns = Assert.IsType<NamespaceDecl>(Assert.Single(ast.Statements));
            Assert.True(ns.IsSimpleSyntax);
            Assert.Equal("App\\Models", ns.QualifiedName.QualifiedName.NamespacePhpName);

            var stmts = ns.Body.Statements;
            Assert.Equal(2, stmts.OfType<UseStatement>().Count());
            // The second use statement is "use function", so its alias kind is Function.
            Assert.Equal(AliasKind.Function, stmts.OfType<UseStatement>().Last().Kind);

            var user = stmts.OfType<NamedTypeDecl>().Single(t => t.Name.Name.Value == "User");
            // The type's span starts at its attribute "#[Entity]", not at the doc comment above
            // it. HeadingSpan starts at the "final" modifier, and NameSpan covers only the name.
            Assert.StartsWith("#[Entity]", Text(code, user));
            Assert.StartsWith("final class User extends", code.Substring(user.HeadingSpan.Start));
            Assert.Equal("User", code.Substring(user.NameSpan.Start, user.NameSpan.Length));
            Assert.Equal("App\\Models\\User", user.QualifiedName.ToString());
            Assert.Same(ns, user.ContainingNamespace);
            Assert.Equal("A user.", user.PHPDoc.Summary);
            Assert.True((user.MemberAttributes & PhpMemberAttributes.Final) != 0);
            // The base class resolves through the alias BaseModel to Lib\Base. The fully qualified
            // "\JsonSerializable" is stored without its leading backslash.
            Assert.Equal("Lib\\Base", user.BaseClass.ClassName.ToString());
            Assert.Equal("JsonSerializable", Assert.Single(user.ImplementsList).ClassName.ToString());
            Assert.Single(user.GetAttributes());
            Assert.EndsWith("}", Text(code, user));

            // Members are indexed in source order: trait use, constant, field, hooked property,
            // constructor, method. Reordering Declarations changes these indices.
            var members = user.Members;
            Assert.IsType<TraitsUse>(members[0]);
            var constants = Assert.IsType<ConstDeclList>(members[1]);
            Assert.Equal("Max length.", constants.PHPDoc.Summary);
            Assert.Equal("MAX", constants.Constants.Single().Name.Name.Value);
            var field = Assert.IsType<FieldDeclList>(members[2]);
            Assert.Equal(PhpMemberAttributes.Private, field.Modifiers);
            Assert.IsType<NullableTypeRef>(field.Type);
            Assert.Equal("name", field.Fields.Single().Name.Value);
            var property = Assert.IsType<PropertyDecl>(members[3]);
            Assert.Equal("get", Assert.Single(property.PropertyHooks).Name.Name.Value);
            var ctor = Assert.IsType<MethodDecl>(members[4]);
            var promoted = Assert.Single(ctor.Signature.FormalParams);
            Assert.True(promoted.IsConstructorProperty);
            // A promoted parameter carries both its visibility and readonly in one flags value.
            Assert.Equal(PhpMemberAttributes.Private | PhpMemberAttributes.ReadOnly, promoted.ConstructorPropertyFlags);
            var getId = Assert.IsType<MethodDecl>(members[5]);
            Assert.Equal("getId", getId.Name.Name.Value);
            Assert.Equal("Gets the id.", getId.PHPDoc.Summary);
            Assert.Same(user, getId.ContainingType);
            // The return statement is a JumpStmt. The name "helper" resolves through "use function
            // Lib\helper", not to App\Models\helper.
            var call = (DirectFcnCall)((JumpStmt)getId.Body.Statements[0]).Expression;
            Assert.Equal("Lib\\helper", call.FullName.Name.QualifiedName.ToString());

            Assert.True((stmts.OfType<NamedTypeDecl>().Single(t => t.Name.Name.Value == "Named").MemberAttributes & PhpMemberAttributes.Interface) != 0);
            Assert.True((stmts.OfType<NamedTypeDecl>().Single(t => t.Name.Name.Value == "HasName").MemberAttributes & PhpMemberAttributes.Trait) != 0);
            var suit = stmts.OfType<NamedTypeDecl>().Single(t => t.Name.Name.Value == "Suit");
            // "enum Suit: string" gives a primitive backing type, and the single case is the
            // enum's only member.
            Assert.IsType<PrimitiveTypeRef>(suit.GetEnumBackingType());
            Assert.Equal("Hearts", Assert.IsType<EnumCaseDecl>(Assert.Single(suit.Members)).Name.Name.Value);

            var add = stmts.OfType<FunctionDecl>().Single();
            // Unqualified function and constant declarations take the namespace as prefix, as
            // LIMIT does below.
            Assert.Equal("App\\Models\\add", add.QualifiedName.ToString());
            Assert.Equal("Adds.", add.PHPDoc.Summary);
            Assert.True(add.Signature.FormalParams[1].IsVariadic);
            Assert.StartsWith("function add", Text(code, add));

            var limit = stmts.OfType<GlobalConstDeclList>().Single().Constants.Single();
            Assert.Equal("App\\Models\\LIMIT", limit.QualifiedName.ToString());
        }

        [Fact]
        public void SyntaxErrorIsReportedAtItsSpanAndLaterDeclarationsParse()
        {
            // There are two broken bodies: "$x = ;" in a() and "if ( }" in B::m. Each yields one
            // error, and parsing recovers so that function c is still read.
            var code = "<?php\nfunction a() { $x = ; }\nclass B { public function m() { if ( } }\nfunction c() {}\n";
            var ast = Parse(code, out var errors);

            Assert.Equal(2, errors.Errors.Count);
            var first = errors.Errors[0].Span;
            Assert.Equal(";", code.Substring(first.Start, first.Length));
            // IndexOf finds the first "; }", which lies in function a, so the first error points
            // at the ";" right after "= ".
            Assert.Equal(code.IndexOf("; }"), first.Start);

            // All three declarations survive, in order. A statement that is not a FunctionDecl is
            // cast to TypeDecl, so any other statement kind would throw here.
            Assert.Equal(new[] { "a", "B", "c" }, ast.Statements.Select(s => s is FunctionDecl f ? f.Name.Name.Value : ((TypeDecl)s).Name.Name.Value));
            // B keeps its one method even though that method's body is broken.
            Assert.Single(((TypeDecl)ast.Statements[1]).Members);
        }

        [Fact]
        public void OperatorsFollowPrecedenceAndAssociativity()
        {
            // * before +, PHP 8 concatenation below +, ** right-associative and above unary minus
            var concat = Assert.IsType<BinaryEx>(ParseExpr("$a + $b * $c . 'x'"));
            // The tree is (($a + ($b * $c)) . 'x'): concatenation at the root, addition on its
            // left, and multiplication on the right of the addition.
            Assert.Equal(Operations.Concat, concat.Operation);
            var sum = Assert.IsType<BinaryEx>(concat.LeftExpr);
            Assert.Equal(Operations.Add, sum.Operation);
            Assert.Equal(Operations.Mul, ((BinaryEx)sum.RightExpr).Operation);

            // The expression parses as -(2 ** (3 ** 2)): unary minus at the root, and the power's
            // right side is another power.
            var minus = Assert.IsType<UnaryEx>(ParseExpr("-2 ** 3 ** 2"));
            var pow = Assert.IsType<BinaryEx>(minus.Expr);
            Assert.Equal(Operations.Pow, ((BinaryEx)pow.RightExpr).Operation);

            // ?? is right-associative; assignment binds its variable in !$a = f()
            var coalesce = Assert.IsType<BinaryEx>(ParseExpr("$a ?? $b ?? $c"));
            // The right operand is the nested "$b ?? $c".
            Assert.IsType<BinaryEx>(coalesce.RightExpr);
            var not = Assert.IsType<UnaryEx>(ParseExpr("!$a = f()"));
            Assert.IsType<ValueAssignEx>(not.Expr);

            // "and" is below "="
            var and = Assert.IsType<BinaryEx>(ParseExpr("$x = $a and $b"));
            Assert.Equal(Operations.And, and.Operation);
            Assert.IsType<ValueAssignEx>(and.LeftExpr);

            var elvis = Assert.IsType<ConditionalEx>(ParseExpr("$a ?: $b"));
            // The short ternary leaves TrueExpr null, so code that reads a ConditionalEx must
            // allow for that.
            Assert.Null(elvis.TrueExpr);
        }

        [Fact]
        public void MatchArmsKeepConditionsAndDefault()
        {
            // There are two arms. The first has two conditions, 1 and 2; the default arm's result
            // is a throw expression.
            var match = Assert.IsType<MatchEx>(ParseExpr("match ($x) { 1, 2 => 'a', default => throw new E() }"));
            Assert.Equal(2, match.MatchItems.Length);
            Assert.Equal(2, match.MatchItems[0].ConditionList.Length);
            Assert.True(match.MatchItems[1].IsDefault);
            Assert.IsType<ThrowEx>(match.MatchItems[1].Expression);
        }

        [Fact]
        public void NamedArgumentsNullsafeAndFirstClassCallables()
        {
            // The method call and the property fetch it is made on (IsMemberOf, "$o?->p") are both
            // nullsafe. The first argument is named "name" and the second is a spread.
            var call = Assert.IsType<DirectFcnCall>(ParseExpr("$o?->p?->m(name: 1, ...$rest)"));
            Assert.True(call.IsNullSafeObjectOperation);
            Assert.True(((DirectVarUse)call.IsMemberOf).IsNullSafeObjectOperation);
            Assert.Equal("name", call.CallSignature.Parameters[0].Name.Value.Name.Value);
            Assert.True(call.CallSignature.Parameters[1].IsUnpack);

            // "(...)" as the argument list marks a first-class callable, both for plain functions
            // and for static methods.
            var callable = Assert.IsType<DirectFcnCall>(ParseExpr("strlen(...)"));
            Assert.True(callable.CallSignature.IsCallableConvert);
            Assert.True(Assert.IsType<DirectStMtdCall>(ParseExpr("A::m(...)")).CallSignature.IsCallableConvert);
        }

        [Fact]
        public void DestructuringTargetsAreLists()
        {
            // A short list on the left of "=" becomes an ArrayEx with Operation List, and the
            // nested list does too. The key 'k' is a StringLiteral index.
            var assign = Assert.IsType<ValueAssignEx>(ParseExpr("[$a, 'k' => [$b, $c]] = $arr"));
            var list = Assert.IsType<ArrayEx>(assign.LValue);
            Assert.Equal(Operations.List, list.Operation);
            Assert.Equal(Operations.List, ((ArrayEx)list.Items[1].Value).Operation);
            Assert.Equal("k", ((StringLiteral)list.Items[1].Index).Value);

            // The skipped first element of "list(, $second)" is a null item, so item indices still
            // match element positions.
            var old = Assert.IsType<ValueAssignEx>(ParseExpr("list(, $second) = $arr"));
            var items = ((ArrayEx)old.LValue).Items;
            Assert.Null(items[0]);
            Assert.Equal("second", ((DirectVarUse)items[1].Value).VarName.Value);

            // The value target is a destructuring list, and "&$y" marks its second item as by
            // reference.
            var code = "<?php foreach ($pairs as $k => [$x, &$y]) {}";
            var loop = Assert.IsType<ForeachStmt>(Assert.Single(Parse(code, out _).Statements));
            Assert.Equal("k", ((DirectVarUse)loop.KeyVariable.Variable).VarName.Value);
            Assert.True(loop.ValueVariable.List.Items[1].IsByRef);
        }

        [Fact]
        public void InterpolatedStringsAreConcatenatedPieces()
        {
            // The string becomes a ConcatEx of its pieces in order: the literal "a ", variable $b,
            // then, after the space literal, the braced "{$c->d}" at index 3.
            var quoted = Assert.IsType<EncapsedExpression.DoubleQuotedExpression>(ParseExpr("\"a $b {$c->d} {$e[0]}\""));
            var concat = Assert.IsType<ConcatEx>(quoted.Expression);
            Assert.Equal("a ", ((StringLiteral)concat.Expressions[0]).Value);
            Assert.Equal("b", ((DirectVarUse)concat.Expressions[1]).VarName.Value);
            Assert.IsType<EncapsedExpression.BracesExpression>(concat.Expressions[3]);

            // The quoted label makes this a nowdoc. "$x" stays literal text, the body is one
            // StringLiteral without its surrounding newlines, and OpenLabel keeps the quotes.
            var heredoc = Assert.IsType<EncapsedExpression.HereDocExpression>(ParseExpr("<<<'EOT'\nraw $x\nEOT\n"));
            Assert.Equal("<<<'EOT'", heredoc.OpenLabel);
            Assert.Equal("raw $x", Assert.IsType<StringLiteral>(heredoc.Expression).Value);
        }
    }
}
