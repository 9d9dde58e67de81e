/*
 * Adds Livewire's chainable methods to Laravel's view contract for PHP code analysis. The resolver
 * hands PhpFrameworkEnabler the name "Livewire", a factory that builds a LivewireFramework for a
 * project, and two Livewire qualified names. The framework exposes one fake type, shared
 * statically across all instances, which it lists in Types and returns from GetClass by name. That
 * fake type carries two fake methods, layout and title, and both report the view contract as their
 * return type so calls can be chained.
 */
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.FakeNodes;
using PHP.VisualStudio.Language.Nodes.Frameworks.Helpers;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    internal sealed class LivewireFrameworkResolver : IPhpFrameworkResolver
    {
        /// <summary>
        /// The lambda is static and captures nothing, so the enabler decides when a framework
        /// instance is created for the project it passes in.
        /// </summary>
        IProjectFrameworks IPhpFrameworkResolver.ResolveFrameworks(IProject a)
            => new PhpFrameworkEnabler("Livewire", a, static p => new LivewireFramework(p), [LaravelFrameworkExtensions.s_Livewire_Livewire, LaravelFrameworkExtensions.s_Livewire_Component]);
    }

    internal sealed class LivewireFramework : BasePhpFramework, IReference, INodesCollection, ITables
    {
        /// <summary>
        /// The project argument is not stored, because everything the framework exposes is static.
        /// </summary>
        public LivewireFramework(IProject a)
        {
        }

        #region IReference

        public IReference[] References => EmptyArray<IReference>.Instance;

        #endregion

        #region INodesCollection

        public IEnumerable<IFunctionNode> Functions => EmptyArray<IFunctionNode>.Instance;

        /// <summary>
        /// A new collection holding the single shared fake view type is built on each read.
        /// </summary>
        public IEnumerable<ITypeNode> Types =>
        [
            s_view,
        ];

        public IEnumerable<IConstantNode> Constants => EmptyArray<IConstantNode>.Instance;

        public IEnumerable<IVariableNode> GlobalVars => EmptyArray<IVariableNode>.Instance;

        public int Version => 1;

        #endregion

        #region ITables

        /// <summary>
        /// This lookup only recognises the fake view type's name; every other name yields null, as
        /// do the other table lookups below.
        /// </summary>
        public ITableType GetClass(QualifiedName a)
        {
            if (s_view.QualifiedName.Equals(a))
            {
                return s_view;
            }

            return null;
        }

        public ITableConstant GetConstant(QualifiedName a) => null;

        public IFileInfo GetFile(string a) => null;

        public ITableFunction GetFunction(QualifiedName a) => null;

        public ITableVar GetGlobalVar(VariableName a) => null;

        #endregion

        #region Fake View

        /// <summary>
        /// Static and read-only, so every LivewireFramework instance and every lookup returns this
        /// same node.
        /// </summary>
        private static readonly ITypeNode s_view = new FakeViewTypeNode();

        private sealed class FakeViewTypeNode : FakeTypeNode
        {
            public override QualifiedName QualifiedName => LaravelFrameworkExtensions.s_Illuminate_Contracts_View_View;

            private readonly IMethodNode[] _methods;

            public FakeViewTypeNode()
            {
                // Each method is built with this type as its owner, so the array must be filled in
                // the constructor, where this is available.
                _methods =
                [
                    new FakeLayoutMethod(this),
                    new FakeTitleMethod(this),
                ];
            }

            public override IEnumerable<IMethodNode> Methods => _methods;
        }

        private sealed class FakeLayoutMethod(ITypeNode a) : FakeMethodNode(a)
        {
            /// <summary>
            /// With two parameters and one required, layout can be called with just the view name.
            /// </summary>
            public override int ParamsCount => 2;
            public override int RequiredParamsCount => 1;

            public override string Name => "layout";
            public override bool ReturnsStatic => true;

            /// <summary>
            /// A type hint is produced only when the requested kind includes the Return bit; any
            /// other request gets TypeHintValue.Default.
            /// </summary>
            public override TypeHintValue GetReturnType(TypeHintKind a = TypeHintKind.AllReturn)
            {
                if ((a & TypeHintKind.Return) != 0)
                {
                    return new TypeHintValue(LaravelFrameworkExtensions.s_Illuminate_Contracts_View_View.ToString(), null, TypeContextExtensions.EmptyTypeContext);
                }
                return TypeHintValue.Default;
            }

            /// <summary>
            /// The call site and analysis context are ignored, so every call resolves to the view
            /// contract's type mask.
            /// </summary>
            public override TypeRefMask GetReturnType(ITypeRefContext a, ICallSiteContext b, ref AnalysisContext c)
                => a.GetTypeMask(LaravelFrameworkExtensions.s_Illuminate_Contracts_View_View, TypeContextExtensions.EmptyTypeContext);

            /// <summary>
            /// Index 0 is the required string parameter "view". Index 1 is "data", and it is the
            /// only parameter given a d value, "[]". Any other index fails with all outputs left
            /// null or false.
            /// </summary>
            protected override bool TryGetParamInfo(int a, out string b, out string c, out string d, out bool e, out string f)
            {
                b = null;
                c = null;
                d = null;
                e = false;
                f = null;
                switch (a)
                {
                    case 0:
                        b = "view";
                        c = "string";
                        return true;
                    case 1:
                        b = "data";
                        d = "[]";
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Same pattern as layout, but with a single required string parameter.
        /// </summary>
        private sealed class FakeTitleMethod(ITypeNode a) : FakeMethodNode(a)
        {
            public override int ParamsCount => 1;
            public override int RequiredParamsCount => 1;

            public override string Name => "title";
            public override bool ReturnsStatic => true;

            public override TypeHintValue GetReturnType(TypeHintKind a = TypeHintKind.AllReturn)
            {
                if ((a & TypeHintKind.Return) != 0)
                {
                    return new TypeHintValue(LaravelFrameworkExtensions.s_Illuminate_Contracts_View_View.ToString(), null, TypeContextExtensions.EmptyTypeContext);
                }
                return TypeHintValue.Default;
            }

            public override TypeRefMask GetReturnType(ITypeRefContext a, ICallSiteContext b, ref AnalysisContext c)
                => a.GetTypeMask(LaravelFrameworkExtensions.s_Illuminate_Contracts_View_View, TypeContextExtensions.EmptyTypeContext);

            protected override bool TryGetParamInfo(int a, out string b, out string c, out string d, out bool e, out string f)
            {
                b = null;
                c = null;
                d = null;
                e = false;
                f = null;
                // Only index 0 is defined, which matches ParamsCount of 1.
                if (a == 0)
                {
                    b = "title";
                    c = "string";
                    return true;
                }
                return false;
            }
        }

        #endregion
    }
}
