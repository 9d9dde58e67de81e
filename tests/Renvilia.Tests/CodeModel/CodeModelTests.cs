/*
 * Tests of the PHP code model. Most tests build a TestProject, add PHP or config files under its
 * ProjectDir, and then query what the project derives from them: the class and function tables,
 * the inheritance graph, the detected frameworks, or a flow analysis of one function. The
 * manual-library tests need no project and read the shared book of LibraryNodesProvider instead.
 * Each test checks a single rule of resolution or detection.
 */
using System;
using System.IO;
using System.Linq;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Xunit;
using State = Renvilia.PHP.ControlFlow.Analysis.State;

namespace Renvilia.Tests.CodeModel
{
    public class CodeModelTests
    {
        [Fact]
        public void AClassIsResolvedWithItsBaseAndInterfacesAcrossFiles()
        {
            // The three declarations are in separate files, so resolving Circle's base class and
            // interface relies on the tables joining names across files.
            var project = new TestProject();
            project.AddFile(project.ProjectDir + "/Shape.php", "<?php namespace App; interface Shape { function area(): float; }");
            project.AddFile(project.ProjectDir + "/Base.php", "<?php namespace App; abstract class Base { public $name; function describe() { return $this->name; } }");
            project.AddFile(project.ProjectDir + "/Circle.php", "<?php namespace App; class Circle extends Base implements Shape { function area(): float { return 3.14; } }");

            var circle = project.Tables.GetClass(QualifiedName.Parse("App\\Circle", true));
            Assert.NotNull(circle);
            Assert.Equal("App\\Base", circle.BaseClassName.QualifiedName.ToString());
            Assert.Equal(new[] { "App\\Shape" }, circle.Implements.Select(i => i.QualifiedName.ToString()));

            var shape = project.Tables.GetClass(circle.Implements[0].QualifiedName);
            Assert.True(shape.IsInterface);
            Assert.NotNull(shape.GetMethod(new Name("area")));

            var baseClass = project.Tables.GetClass(circle.BaseClassName.QualifiedName);
            Assert.True(baseClass.IsAbstract);
            Assert.NotNull(baseClass.GetMethod(new Name("DESCRIBE")));   // method names ignore case
            Assert.NotNull(baseClass.GetField(new VariableName("name")));
            Assert.NotNull(circle.GetMethod(new Name("area")));
            Assert.Null(circle.GetMethod(new Name("missing")));

            // the inheritance graph links the subclass back from its base class and its interface
            var graph = (ITypeInheritanceGraph)project;
            Assert.Contains(graph.GetSubTypes(QualifiedName.Parse("App\\Base", true)), t => t.QualifiedName.ToString() == "App\\Circle");
            Assert.Contains(graph.GetSubTypes(QualifiedName.Parse("App\\Shape", true)), t => t.QualifiedName.ToString() == "App\\Circle");

            // Removing the file must also drop its class from the tables, so the tables track
            // removals as well as additions.
            project.RemoveNode(project.ProjectDir + "/Circle.php");
            Assert.Null(project.Tables.GetClass(QualifiedName.Parse("App\\Circle", true)));
        }

        [Fact]
        public void ATraitMethodLeftOutByInsteadofIsListedOnlyUnderItsAlias()
        {
            var project = new TestProject();
            // Hello::greet wins the conflict by insteadof, and Hi::greet stays reachable only as
            // wave. The method list should therefore hold greet once and wave once, not greet
            // twice.
            project.AddFile(project.ProjectDir + "/Greets.php", "<?php namespace App; trait Hello { function greet() {} } trait Hi { function greet() {} } class Greeter { use Hello, Hi { Hello::greet insteadof Hi; Hi::greet as wave; } }");

            var greeter = (TypeNode)project.Tables.GetClass(QualifiedName.Parse("App\\Greeter", true));
            // Sorting the names makes the assertion independent of the order in which GetMethods
            // lists the trait members.
            Assert.Equal(new[] { "greet", "wave" }, greeter.GetMethods().Select(m => m.Name).OrderBy(n => n));
        }

        [Fact]
        public void DeclaredAndDocPropertiesAreOfTheFieldKind()
        {
            var project = new TestProject();
            // age exists only in the class docblock's @property tag, while name is a declared
            // field.
            project.AddFile(project.ProjectDir + "/User.php", "<?php /** @property int $age */ class User { public $name; }");

            var user = project.Tables.GetClass(QualifiedName.Parse("User", true));
            // Both properties are expected to have the Field kind, so a docblock property counts
            // as a real field.
            Assert.Equal(NodeKind.Field, ((INode)user.GetField(new VariableName("name"))).Kind);
            Assert.Equal(NodeKind.Field, ((INode)user.GetField(new VariableName("age"))).Kind);
        }

        [Fact]
        public void PhpStormMetaOverridesApplyToTheClassAndItsSubclasses()
        {
            var project = new TestProject();
            // The first override makes Box::get return the type named by its argument 0. The
            // second maps the array key 'k' of a Box to Foo.
            project.AddFile(project.ProjectDir + "/.phpstorm.meta.php", "<?php namespace PHPSTORM_META { override(\\Box::get(0), type(0)); override(new \\Box, map(['k' => \\Foo::class])); }");
            // $a calls get on Crate, a subclass of Box, so the first override must carry over to
            // subclasses. $b indexes a Box with 'k', which the map turns into Foo.
            project.AddFile(project.ProjectDir + "/a.php", "<?php class Box { function get($n) {} } class Crate extends Box {} class Foo {} function f() { $a = (new Crate)->get(Foo::class); $b = (new Box)['k']; }");

            var f = (BaseFunctionNode)project.Tables.GetFunction(QualifiedName.Parse("f", true));
            // The analysis runs over f's routine with every error-analysis flag set. Afterwards
            // the inferred variable types are read from its table.
            var analysis = State.CreateAnalysis(f.Routine, project.Tables, new ErrorAnalysisSettings(ErrorAnalysisSettings.Flags.All, null), null, default);
            analysis.AnalyseRoutine(false, out _);
            Assert.Equal("\\Foo", analysis.TypeRefContext.ToString(analysis.Table.GetVarType(new VariableName("a"))));
            Assert.Equal("\\Foo", analysis.TypeRefContext.ToString(analysis.Table.GetVarType(new VariableName("b"))));
        }

        [Fact]
        public void TheManualLibraryGivesAFunctionSignature()
        {
            Assert.True(LibraryNodesProvider.Instance.TryGetBook(LibraryNodesProvider.DefaultBookName, out var manual));

            var strReplace = manual.Functions.Single(f => f.Name == "str_replace");
            // The signature has 4 parameters, but only 3 are required, because the last one,
            // count, has a default value.
            Assert.Equal(4, strReplace.ParamsCount);
            Assert.Equal(3, strReplace.RequiredParamsCount);
            Assert.Equal(new[] { "search", "replace", "subject", "count" }, Enumerable.Range(0, 4).Select(strReplace.GetParameterName));
            // The default value comes back as the source text "null", not as a null reference.
            Assert.Equal("null", strReplace.GetParameterInitValue(3));

            Assert.Contains(manual.Types, t => t.Name == "Exception");
        }

        [Fact]
        public void PhpStanTypeAliasesComeFromIncludedConfigsThatIncludeEachOtherBack()
        {
            var project = new TestProject();
            Directory.CreateDirectory(Path.Combine(project.ProjectDir, "conf"));
            // The root config includes conf/custom.neon, and that file includes the root config
            // back, forming a cycle of includes.
            File.WriteAllText(Path.Combine(project.ProjectDir, "phpstan.neon"), "includes:\n    - conf/custom.neon\nparameters:\n    level: 5\n");
            // the included file is in a folder without a config of its own, and includes the first one back
            File.WriteAllText(Path.Combine(project.ProjectDir, "conf", "custom.neon"), "includes:\n    - ../phpstan.neon\nparameters:\n    typeAliases:\n        UserId: 'int'\n");

            var phpstan = project.TryGetFramework<IPhpStanFramework>();
            // The context is asked for the conf folder, which has no config of its own. Exactly
            // one alias is expected, so the cyclic includes must neither loop forever nor add the
            // alias twice.
            var alias = Assert.Single(phpstan.GetContext(Path.Combine(project.ProjectDir, "conf").AsMemory()).TypeDefs);
            Assert.Equal("int", alias.TypeName);
        }

        [Fact]
        public void TheManualLibraryDecodesTheEscapesOfAStringConstant()
        {
            Assert.True(LibraryNodesProvider.Instance.TryGetBook(LibraryNodesProvider.DefaultBookName, out var manual));

            var eol = (ITableConstant)manual.Constants.Single(c => c.Name == "PHP_EOL");
            Assert.True(eol.TryGetValue(out var value));
            // The escape in the manual's value must be decoded into a real newline character, not
            // left as a backslash and an n.
            Assert.Equal("\n", value);
        }

        [Fact]
        public void PestIsRecognisedOnceItsTestSuiteClassIsDeclared()
        {
            var project = new TestProject();
            project.AddFile(project.ProjectDir + "/tests/ExampleTest.php", "<?php test('x', function () { expect(true)->toBeTrue(); });");
            // A test file that calls Pest's functions is not enough on its own for the framework
            // to be detected.
            Assert.DoesNotContain(project.Frameworks, f => f.Name == "PestFramework");

            // Pest is detected only once a file declaring Pest\TestSuite is added under the vendor
            // path.
            project.AddFile(project.ProjectDir + "/vendor/pestphp/pest/src/TestSuite.php", "<?php namespace Pest; final class TestSuite { }");
            Assert.Contains(project.Frameworks, f => f.Name == "PestFramework");
        }
    }
}
