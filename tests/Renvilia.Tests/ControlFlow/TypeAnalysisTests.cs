/*
 * Tests the control-flow type analysis by parsing a small PHP snippet, analysing its first
 * top-level function against the empty NoTables lookups, and reading back the inferred type of one
 * local variable as the type context prints it. The node factory used for parsing turns doc
 * comments into tag blocks, which is how @var and @param reach the analysis. The last test works
 * differently: it builds a test project and asks the class graph which base method a method
 * overrides.
 */
using System.Linq;
using System.Text;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Xunit;
using State = Renvilia.PHP.ControlFlow.Analysis.State;

namespace Renvilia.Tests.ControlFlow
{
    public class TypeAnalysisTests
    {
        /// <summary>Symbols of no project: every lookup fails.</summary>
        internal sealed class NoTables : ITables
        {
            public int Version => 0;
            /// <summary>
            /// Each lookup returns null, so a name is known only if the snippet or the analysis
            /// itself supplies its type, as with literals, tags, closures and isset here.
            /// </summary>
            public ITableType GetClass(QualifiedName qname) => null;
            public ITableFunction GetFunction(QualifiedName qname) => null;
            public ITableConstant GetConstant(QualifiedName qname) => null;
            public ITableVar GetGlobalVar(VariableName name) => null;
            public IFileInfo GetFile(string fname) => null;
        }

        /// <summary>Makes the nodes, with doc comments parsed into their tags.</summary>
        sealed class DocNodesFactory : BasicNodesFactory
        {
            public DocNodesFactory(SourceUnit unit) : base(unit) { }

            public override IDocBlock CreateDocBlock(Span span, string source) => PHP.DocComments.DocBlockFactory.Instance.CreateDocBlock(span, source);
        }

        /// <summary>Parses the code and analyses its first function.</summary>
        internal static RoutineAnalysis AnalyseFunction(string code, IErrorsHandler handler = null, ErrorAnalysisSettings.Flags flags = ErrorAnalysisSettings.Flags.All)
        {
            var unit = new CodeSourceUnit(code, "test.php", Encoding.UTF8, Lexer.LexicalStates.INITIAL, LanguageFeatures.Latest);
            unit.Parse(new DocNodesFactory(unit), null);
            // First() throws when the snippet declares no function, and only the first one is
            // analysed; a closure inside it stays part of its body.
            var function = unit.Ast.Statements.OfType<FunctionDecl>().First();
            var analysis = State.CreateAnalysis(RoutineFactory.CreateRoutine(function), new NoTables(),
                new ErrorAnalysisSettings(flags, handler), null, default(AnalysisContext));

            // The result of the first pass alone is returned only when that pass asks for no
            // second one.
            analysis.AnalyseRoutine(false, out var need2ndPass);
            if (need2ndPass)
            {
                analysis.Analyse2ndPass();
            }

            return analysis;
        }

        /// <summary>
        /// The variable is named without its $, and its type in the analysis table is printed
        /// through the routine's own type context, e.g. "int|string" for a union or "int[]" for an
        /// array.
        /// </summary>
        static string TypeOf(RoutineAnalysis analysis, string variable)
            => analysis.TypeRefContext.ToString(analysis.Table.GetVarType(new VariableName(variable)));

        [Fact]
        public void AssignmentsGiveTheUnionOfTheAssignedTypes()
        {
            var analysis = AnalyseFunction("<?php function f($c) { $x = 1; if ($c) { $x = 'a'; } return $x; }");

            // $x holds 1 on entry and 'a' on one branch only, so both reach the return and their
            // types merge into int|string.
            Assert.Equal("int|string", TypeOf(analysis, "x"));
        }

        [Fact]
        public void ArrayLiteralGivesArrayOfItsElements()
        {
            var analysis = AnalyseFunction("<?php function f() { $a = [1, 2]; return $a; }");

            // Both elements are ints, so the array prints as int[].
            Assert.Equal("int[]", TypeOf(analysis, "a"));
        }

        [Fact]
        public void VarTagOverridesTheAssignedType()
        {
            var analysis = AnalyseFunction("<?php function f($v) { /** @var string $s */ $s = $v; return $s; }");

            // $v has no known type; the @var tag alone makes $s a string.
            Assert.Equal("string", TypeOf(analysis, "s"));
        }

        [Fact]
        public void ParamTagTypesTheParameter()
        {
            var analysis = AnalyseFunction("<?php /** @param int $n */ function f($n) { $m = $n; return $m; }");

            // The parameter has no declared type, so the int comes from @param and flows to $m by
            // assignment.
            Assert.Equal("int", TypeOf(analysis, "m"));
        }

        [Fact]
        public void TypeKeywordInATagIgnoresCase()
        {
            var analysis = AnalyseFunction("<?php /** @param Int $n */ function f($n) { $m = $n; return $m; }");

            // "Int" in capitals still maps to the int keyword.
            Assert.Equal("int", TypeOf(analysis, "m"));
        }

        [Fact]
        public void CallOfLambdaGivesItsReturnType()
        {
            var analysis = AnalyseFunction("<?php function f() { $g = function (): float { return 1.5; }; $r = $g(); return $r; }");

            // Calling the closure stored in $g gives its declared float return type, not the type
            // of 1.5 it returns.
            Assert.Equal("float", TypeOf(analysis, "r"));
        }

        [Fact]
        public void LooseComparisonWithAConstantKeepsTheVariablesType()
        {
            // Contains lets other types join $t, as long as string stays among them.
            var analysis = AnalyseFunction("<?php function f(string $s) { if ($s == 0) { $t = $s; return $t; } return ''; }");

            // "0", " 0" and "0.0" all equal 0: $s is still a string
            Assert.Contains("string", TypeOf(analysis, "t"));
        }

        [Fact]
        public void CallOfIntrinsicFunctionGivesItsType()
        {
            // isset gives bool even though NoTables finds no function of any name.
            var analysis = AnalyseFunction("<?php function f($v) { $b = isset($v); return $b; }");

            Assert.Equal("bool", TypeOf(analysis, "b"));
        }

        [Fact]
        public void PrivateBaseMethodIsNoPrototype()
        {
            var project = new CodeModel.TestProject();
            project.AddFile(project.ProjectDir + "/A.php", "<?php class Top { private function run() {} } class Mid extends Top { function run() {} } class Low extends Mid { function run() {} }");

            // Top::run is private, so Mid::run is the only prototype of Low::run; Assert.Single
            // fails if Top's method is returned too.
            var prototype = Assert.Single(ClassRefGraph.Get(project.Tables).TryFindPrototypes(QualifiedName.Parse("Low", true), new Name("run")));
            Assert.Equal("Mid", prototype.MemberOf.ToString());
        }
    }
}
