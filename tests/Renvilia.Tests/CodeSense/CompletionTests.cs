/*
 * Tests completion and inlay hints over one parsed PHP string with no project behind it. A '|' in
 * the code marks the caret. Parse gets the code with the mark removed, while
 * CompletionContextTests.At gets it with the mark to build the completion info. SourceTables turns
 * each class of the parsed file into a SourceType and each function into a SourceFunction, which
 * gives the resolvers a table of declarations. SourceType builds its methods and fields again from
 * the class declaration every time they are asked for. Complete ties these steps together and
 * filters the completed names by a typed prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.InlayHints;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Xunit;
using State = Renvilia.PHP.ControlFlow.Analysis.State;

namespace Renvilia.Tests.CodeSense
{
    /// <summary>
    /// Completion and inlay hints through code sense (003). The code model (008) is not below 003, so the declarations
    /// come from a small collection over the parsed file (<see cref="SourceTables"/>).
    /// </summary>
    public class CompletionTests
    {
        /// <summary>
        /// The class has one public and one private field, one instance method with a parameter and
        /// one static method. Two functions follow it, and the trailing space lets tests append
        /// code directly.
        /// </summary>
        const string Declarations = "<?php class Account { public $owner; private $secret; function deposit($amount) {} static function open() {} } function strlen_utf($s) {} function other() {} ";

        [Fact]
        public void ArrowListsObjectMembers()
        {
            // The caret follows '->' on a variable assigned a new Account, so only what is visible
            // from outside the class on an instance should be listed.
            var names = Complete(Declarations + "$acc = new Account; $acc->|");

            Assert.Contains("owner", names);
            Assert.Contains("deposit", names);
            Assert.DoesNotContain("secret", names);   // private, accessed from outside the class
            Assert.DoesNotContain("open", names);     // static
        }

        [Fact]
        public void ThisInsideClassListsPrivateMembers()
        {
            // The caret is inside a method of the class, so $this reaches the private field as
            // well.
            var names = Complete("<?php class Account { private $secret; function show() { $this->| } }");

            Assert.Contains("secret", names);
            Assert.Contains("show", names);
        }

        [Fact]
        public void NamePrefixListsFunctionsAndClasses()
        {
            // Complete keeps only names that start with the prefix, ignoring case, so 'other' is
            // left out even if completion returned it.
            var names = Complete(Declarations + "$x = str|", "str");

            Assert.Contains("strlen_utf", names);
            Assert.DoesNotContain("other", names);

            Assert.Contains("Account", Complete(Declarations + "$x = Acc|", "Acc"));
        }

        [Fact]
        public void CompletionListHoldsOneItemOfEachName()
        {
            // the language server appends the expected nodes to the completed ones, so a name comes twice
            const string code = Declarations + "$acc = new Account; $acc->|";
            var tables = new SourceTables(Parse(code.Replace("|", "")).Ast);
            var info = CompletionContextTests.At(code);

            // Both duplicity modes are checked. Whichever copy of a name is kept, the list must
            // hold 'deposit' exactly once.
            foreach (var handling in new[] { NodeCompletionList.DuplicityHandling.First, NodeCompletionList.DuplicityHandling.Last })
            {
                var list = new NodeCompletionList();
                // The same completion is run twice and the results are concatenated, so every name
                // arrives twice before PopulateNodes.
                list.PopulateNodes(NodeCompletion.CompleteNodes(tables, info).Concat(NodeCompletion.CompleteNodes(tables, info)), info, handling);
                Assert.Single(list.Nodes, n => n.DisplayText == "deposit");
            }
        }

        [Fact]
        public void StaticFieldIsListedWithDollar()
        {
            const string code = "<?php class Counter { public static $count; public $name; } Counter::|";
            // The fields come straight from the only class in the parsed code.
            var fields = new SourceTables(Parse(code.Replace("|", "")).Ast).Types.Single().Fields;

            // The filter is empty, and the expected order matches declaration order. The static
            // field is shown with a leading '$' and the instance field without one.
            var items = NodeItemList.CreateDeclarations(fields, "", CompletionContextTests.At(code).Context).Items;

            Assert.Equal(new[] { "$count", "name" }, items.Select(i => i.DisplayText));
        }

        [Fact]
        public void DocMemberOfQualifiedClassNameInNamespaceResolves()
        {
            // There are two namespace blocks, so the class is App\Models\Account and the doc
            // reference Models\Account sits inside namespace App. The caret is inside 'count'.
            const string code = "<?php namespace App\\Models; class Account { public static $count; } namespace App; /** @see Models\\Account::co|unt */ function f() {}";
            var tables = new SourceTables(Parse(code.Replace("|", "")).Ast);

            // Resolves the name under the caret with MatchMode.Default. Exactly one node, named
            // count without '$', must come back.
            var nodes = NodeResolver.ResolveNodes(tables, CompletionContextTests.At(code, MatchMode.Default));

            Assert.Equal("count", Assert.Single(nodes).Name);
        }

        [Fact]
        public void DollarListsVariablesInScope()
        {
            // The caret is inside f, whose scope holds its parameter and its local but not the
            // global $outer.
            var names = Complete("<?php $outer = 1; function f($param) { $inner = 2; echo $|; }");

            Assert.Contains("param", names);
            Assert.Contains("inner", names);
            Assert.DoesNotContain("outer", names);   // global code is another scope
        }

        [Fact]
        public void InlayHintsNameCallParameters()
        {
            // deposit(10) and strlen_utf('x') take one parameter each and other() takes none, so
            // the test expects exactly two hints.
            var code = Declarations + "$acc = new Account; $acc->deposit(10); other(); strlen_utf('x');";
            var unit = Parse(code);
            var tables = new SourceTables(unit.Ast);
            // The file wrapper carries only the AST. Its node arrays are empty and it has no
            // project.
            var file = new CompletionContextTestsFile(unit.Ast);
            // All three delegates ignore the project. The first analyses a routine against the
            // tables and returns its locals, and the other two both hand out the same
            // SourceTables.
            var resolver = new InlayHintsResolver(
                (project, routine) => Analyse(routine, tables),
                project => tables,
                project => tables);

            // The span covers the whole code, and only named-parameter hints are asked for.
            var hints = resolver.Resolve(file, new Span(0, code.Length), InlayHintsFeatures.NamedParameter);

            // Each hint sits at the start of its argument and is labelled with the parameter name
            // followed by ': '.
            Assert.Contains(hints, h => h.Label == "s: " && h.Position == code.IndexOf("'x'"));
            Assert.Contains(hints, h => h.Label == "amount: " && h.Position == code.IndexOf("10"));
            Assert.Equal(2, hints.Count);
        }

        /// <summary>
        /// Runs the flow analysis of one routine against the given tables with default settings and
        /// context. It returns the locals table the analysis filled and throws away the out value.
        /// </summary>
        static LocalsTable Analyse(IRoutine routine, ITables tables)
        {
            var analysis = State.CreateAnalysis(routine, tables, default(ErrorAnalysisSettings), null, default(AnalysisContext));
            analysis.AnalyseRoutine(false, out _);
            return analysis.Table;
        }

        /// <summary>
        /// Names completed at <c>|</c> of <paramref name="code"/>, filtered by the typed <paramref name="prefix"/>.
        /// </summary>
        static List<string> Complete(string code, string prefix = "")
        {
            // The mark is stripped for parsing but kept for At, which needs it to place the caret.
            var tables = new SourceTables(Parse(code.Replace("|", "")).Ast);
            var info = CompletionContextTests.At(code);
            // A null info means no completion context was found at the caret, so the test fails
            // here rather than inside CompleteNodes.
            Assert.NotNull(info);

            // Null names are dropped before the prefix test. An empty prefix keeps every other
            // name, because StartsWith("") is always true.
            return NodeCompletion.CompleteNodes(tables, info)
                .Select(n => n.Name)
                .Where(n => n != null && n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Parses with the latest language features from the initial lexer state and sends errors
        /// to a sink that drops them. The file name is the same one CompletionContextTestsFile
        /// reports.
        /// </summary>
        static CodeSourceUnit Parse(string code)
            => CodeSourceUnit.ParseCode(code, "/src/file.php", new IgnoreErrors(), null, LanguageFeatures.Latest, Lexer.LexicalStates.INITIAL, 0);

        /// <summary>
        /// Discards every parse error reported to it, so code that ends at the caret still gives a
        /// test an AST to work on.
        /// </summary>
        sealed class IgnoreErrors : IErrorSink<Span>
        {
            public void Error(Span span, Renvilia.PHP.Errors.ErrorInfo info, params string[] argsOpt) { }
        }

        sealed class CompletionContextTestsFile : IFileInfo
        {
            public CompletionContextTestsFile(GlobalCode ast) { Ast = ast; }
            public string FileName => "/src/file.php";
            public GlobalCode Ast { get; }
            public IFunctionNode[] Functions => Array.Empty<IFunctionNode>();
            public IConstantNode[] Constants => Array.Empty<IConstantNode>();
            public ITypeNode[] Types => Array.Empty<ITypeNode>();
            public IProject Project => null;
        }

        /// <summary>
        /// Declarations of one parsed file: its classes with their methods and fields, and its functions.
        /// </summary>
        sealed class SourceTables : INodesCollection, IGlobalNodesCollection
        {
            readonly List<SourceType> _types = new List<SourceType>();
            readonly List<SourceFunction> _functions = new List<SourceFunction>();

            /// <summary>
            /// Each element that is a named type becomes a SourceType. Each function declaration
            /// becomes a SourceFunction with no owning class and no modifiers, and every other
            /// element is skipped.
            /// </summary>
            public SourceTables(GlobalCode ast)
            {
                foreach (var e in ast.Elements())
                {
                    if (e is NamedTypeDecl t) _types.Add(new SourceType(t));
                    else if (e is FunctionDecl f) _functions.Add(new SourceFunction(f.Name.Name, f.QualifiedName, f.Signature, f.ReturnType, default, 0));
                }
            }

            public int Version => 1;
            /// <summary>
            /// Both lookups compare qualified names exactly and return the first match, or null
            /// when none matches.
            /// </summary>
            public ITableType GetClass(QualifiedName name) => _types.FirstOrDefault(t => t.QualifiedName == name);
            public ITableFunction GetFunction(QualifiedName name) => _functions.FirstOrDefault(f => f.QualifiedName == name);
            /// <summary>
            /// Constants, global variables and files are not modelled. Their lookups always give
            /// null and their lists are empty.
            /// </summary>
            public ITableConstant GetConstant(QualifiedName name) => null;
            public ITableVar GetGlobalVar(VariableName name) => null;
            public IFileInfo GetFile(string fname) => null;
            public IEnumerable<ITypeNode> Types => _types;
            public IEnumerable<IFunctionNode> Functions => _functions;
            public IEnumerable<IConstantNode> Constants => Array.Empty<IConstantNode>();
            public IEnumerable<IVariableNode> GlobalVars => Array.Empty<IVariableNode>();

            public IEnumerable<IVariableNode> AutoGlobalVars => Array.Empty<IVariableNode>();
            public IEnumerable<IKeywordNode> Keywords => Array.Empty<IKeywordNode>();
            public IEnumerable<IKeywordNode> PHPDocKeywords => Array.Empty<IKeywordNode>();
            public IKeywordNode GetSelfNode(TypeDecl type) => null;
            public IKeywordNode GetParentNode(TypeDecl type) => null;
            public IKeywordNode GetStaticNode(TypeDecl type) => null;
            public IEnumerable<IFunctionNode> MagicFunctions => Array.Empty<IFunctionNode>();
            public IEnumerable<IMethodNode> MagicMethods => Array.Empty<IMethodNode>();
            /// <summary>
            /// The global-collection view of MagicMethods returns the same empty list, typed as
            /// functions.
            /// </summary>
            IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicMethods => MagicMethods;
        }

        sealed class SourceType : ITypeNode
        {
            readonly NamedTypeDecl _decl;

            public SourceType(NamedTypeDecl decl) { _decl = decl; }

            public string Name => _decl.Name.Value;
            public string Summary => null;
            public NodeKind Kind => NodeKind.Class;
            public QualifiedName QualifiedName => _decl.QualifiedName;
            public TypeAliasRef[] TypeArguments => Array.Empty<TypeAliasRef>();
            public QualifiedNameSpec BaseClassName => default;
            public QualifiedNameSpec[] Implements => Array.Empty<QualifiedNameSpec>();
            /// <summary>
            /// The flags are read from the declaration's member attributes. IsClass is true for
            /// anything that is neither an interface nor a trait, abstract classes included.
            /// </summary>
            public bool IsInterface => (_decl.MemberAttributes & PhpMemberAttributes.Interface) != 0;
            public bool IsEnum => false;
            public bool IsTrait => (_decl.MemberAttributes & PhpMemberAttributes.Trait) != 0;
            public bool IsFinal => (_decl.MemberAttributes & PhpMemberAttributes.Final) != 0;
            public bool IsAbstract => (_decl.MemberAttributes & PhpMemberAttributes.Abstract) != 0;
            public bool IsAnonymous => false;
            public bool IsClass => !IsInterface && !IsTrait;

            /// <summary>
            /// Each MethodDecl becomes a SourceFunction whose qualified name is only the method
            /// name and whose MemberOf is this class, which makes its Kind a Method.
            /// </summary>
            public IEnumerable<IMethodNode> Methods => _decl.Members.OfType<MethodDecl>()
                .Select(m => new SourceFunction(m.Name.Name, new QualifiedName(m.Name.Name), m.Signature, m.ReturnType, QualifiedName, m.Modifiers));

            /// <summary>
            /// A list such as 'public static $a, $b' has one set of modifiers, and every
            /// SourceField built from the list gets that set.
            /// </summary>
            public IEnumerable<IFieldNode> Fields => _decl.Members.OfType<FieldDeclList>()
                .SelectMany(list => list.Fields.Select(f => new SourceField(f, list.Modifiers, QualifiedName)));

            public IEnumerable<IConstantNode> Constants => Array.Empty<IConstantNode>();

            /// <summary>
            /// Method names are matched ignoring case, as in PHP.
            /// </summary>
            public ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited = null) => Methods.FirstOrDefault(m => m.Name.Equals(name.Value, StringComparison.OrdinalIgnoreCase));
            /// <summary>
            /// Field names are compared with ==, so this lookup is case-sensitive.
            /// </summary>
            public ITableVar GetField(VariableName name) => Fields.FirstOrDefault(f => f.Name == name.Value);
            public ITableConstant GetConstant(VariableName name) => null;

            public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => ctx.GetTypeMask(QualifiedName);
            /// <summary>
            /// No base class is modelled, so the parent type is AnyType.
            /// </summary>
            public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;
            public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask) { tmask = default; return false; }
        }

        sealed class SourceFunction : IMethodNode
        {
            readonly Signature _signature;
            readonly TypeRef _returnType;

            public SourceFunction(Name name, QualifiedName qname, Signature signature, TypeRef returnType, QualifiedName memberOf, PhpMemberAttributes attributes)
            {
                MemberName = name;
                QualifiedName = qname;
                _signature = signature;
                _returnType = returnType;
                MemberOf = memberOf;
                MemberAttributes = attributes;
            }

            /// <summary>
            /// A signature with no formal params counts as having none, so the counts and index
            /// checks below never see null.
            /// </summary>
            FormalParam[] Params => _signature.FormalParams ?? Array.Empty<FormalParam>();

            public string Name => MemberName.Value;
            public string Summary => null;
            /// <summary>
            /// The Kind is Method when MemberOf has a name value and Function otherwise.
            /// SourceTables passes default for top-level functions.
            /// </summary>
            public NodeKind Kind => MemberOf.Name.Value != null ? NodeKind.Method : NodeKind.Function;
            public QualifiedName QualifiedName { get; }
            public QualifiedName MemberOf { get; }
            public Name MemberName { get; }
            public PhpMemberAttributes MemberAttributes { get; }
            public TypeAliasRef[] TypeArguments => Array.Empty<TypeAliasRef>();
            public int ParamsCount => Params.Length;
            /// <summary>
            /// A parameter is required when it has no default value and is not variadic. For f($a,
            /// $b = 1, ...$c) this gives 1 out of 3.
            /// </summary>
            public int RequiredParamsCount => Params.Count(p => p.InitValue == null && !p.IsVariadic);
            public bool ReturnsByRef => false;
            public bool ReturnsStatic => false;
            public bool? IsPure => null;
            public NoReturnFlags NoReturnFlags => NoReturnFlags.None;
            public string ReturnSummary => null;

            /// <summary>
            /// Without a declared return type the result is AnyType.
            /// </summary>
            public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state) => _returnType != null ? ctx.GetTypeMask(_returnType) : TypeRefMask.AnyType;
            /// <summary>
            /// An index past the parameters, or a parameter with no type hint, gives AnyType.
            /// </summary>
            public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding = null) => index < Params.Length && Params[index].TypeHint != null ? ctx.GetTypeMask(Params[index].TypeHint) : TypeRefMask.AnyType;
            public bool IsParamByRef(int index) => index < Params.Length && Params[index].PassedByRef;
            public bool IsParamVariadic(int index) => index < Params.Length && Params[index].IsVariadic;

            public bool TryGetParamByName(string name, out int index)
            {
                // The match is exact and case-sensitive. FindIndex gives -1 when no name matches,
                // hence the >= 0 test.
                index = Array.FindIndex(Params, p => p.Name.Name.Value == name);
                return index >= 0;
            }

            public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.AnyTypeHint) => default;
            /// <summary>
            /// Returns the parameter's name, or null past the end. The inlay hint test expects 's'
            /// for $s.
            /// </summary>
            public string GetParameterName(int index) => index < Params.Length ? Params[index].Name.Name.Value : null;
            public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.AnyTypeHint) => default;
            public string GetParameterSummary(int index) => null;
            public string GetParameterInitValue(int index) => null;
        }

        sealed class SourceField : IFieldNode
        {
            readonly FieldDecl _decl;

            public SourceField(FieldDecl decl, PhpMemberAttributes attributes, QualifiedName memberOf)
            {
                _decl = decl;
                MemberAttributes = attributes;
                MemberOf = memberOf;
            }

            public string Name => _decl.Name.Value;
            public string Summary => null;
            public NodeKind Kind => NodeKind.Property;
            public QualifiedName MemberOf { get; }
            /// <summary>
            /// The Name is built again from the field name on every access.
            /// </summary>
            public Name MemberName => new Name(Name);
            public PhpMemberAttributes MemberAttributes { get; }
            public bool HasTypeHint => false;
            public string VariableKeyword => null;
            public string InitialValue => null;
            public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false) => TypeRefMask.AnyType;
        }
    }
}
