using System;
using System.Diagnostics;
using System.Threading;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Holds contents of a GlobalCode in the AST tree additional behavior like cache and easier access to sorted elements inself.
    /// </summary>
    [DebuggerDisplay("{" + nameof(FileName) + "}")]
    public sealed class GlobalCodeNode : BaseAstNode, IRoutine, IFileInfo, ITypeContext
    {

        /// <summary>
        /// Built once on first read of Functions; after that every caller sees the same array
        /// instance.
        /// </summary>
        private FunctionNode[] _functions;

        private ConstantNode[] _constants;

        private TypeNode[] _types;

        /// <summary>AST element holding additional state.</summary>
        public GlobalCode Ast { get; }
        public override LangElement Element => this.Ast;

        public IRoutine Routine => this;

        /// <summary>
        /// Private so the only way to obtain a node is GetNode, which keeps a single instance per
        /// GlobalCode.
        /// </summary>
        private GlobalCodeNode(GlobalCode ast) : base(null)
        {
            this.Ast = ast;
        }

        /// <summary>
        /// Creates of gets cached <see cref="GlobalCodeNode"/> data holder for <paramref name="ast"/> and it's declarations.
        /// </summary>
        public static GlobalCodeNode GetNode(GlobalCode ast)
        {
            GlobalCodeNode node;
            // Double-checked: the unlocked read is the common path; the second check under the
            // lock stops two threads from each attaching their own node.
            if (!ast.TryGetProperty(out node))
                lock (ast)
                    if (!ast.TryGetProperty(out node))
                        ast.SetProperty<GlobalCodeNode>(node = new GlobalCodeNode(ast));

            return node;
        }

        /// <summary>
        /// Gets <see cref="FunctionNode"/> wrapper array for functions declared in the GlobalCode.
        /// </summary>
        public FunctionNode[] Functions => _functions ?? Interlocked.CompareExchange(ref _functions, FunctionNode.CreateArray(Ast.GetDeclaredFunctions(), this), null) ?? _functions;

        /// <summary>
        /// Gets <see cref="ConstantNode"/> wrapper array for constants declared in the GlobalCode.
        /// </summary>
        public ConstantNode[] Constants => _constants ?? Interlocked.CompareExchange(ref _constants, ConstantNode.CreateArray(Ast.GetDeclaredConstants(), this), null) ?? _constants;

        /// <summary>
        /// Gets <see cref="TypeNode"/> wrapper array for types declared in the GlobalCode.
        /// </summary>
        public TypeNode[] Types => _types ?? Interlocked.CompareExchange(ref _types, TypeNode.CreateArray(Ast.GetDeclaredTypes(), this), null) ?? _types;

        /// <summary>
        /// The file name of the source unit.
        /// </summary>
        public override string Name => FileName;

        /// <inheritdoc/>
        public override NodeKind Kind => NodeKind.File;

        #region IFileInfo

        string IFileInfo.FileName => FileName;

        GlobalCode IFileInfo.Ast => this.Ast;

        IFunctionNode[] IFileInfo.Functions => this.Functions;

        IConstantNode[] IFileInfo.Constants => this.Constants;

        ITypeNode[] IFileInfo.Types => this.Types;

        IProject IFileInfo.Project => Ast.GetProject();

        #endregion

        LangElement IRoutine.Element => this.Ast;

        /// <summary>
        /// Global code belongs to no class, so there is no declaring type to report.
        /// </summary>
        TypeDecl IRoutine.TypeCtx => null; // type of global code is unknown

        QualifiedName? IRoutine.NewScope => null;

        Signature IRoutine.Signature => default;

        Statement[] IRoutine.Body => Ast.Statements;

        /// <summary>
        /// Covers the whole file, from offset 0 to the total text length.
        /// </summary>
        Span IRoutine.BodySpan => new Span(0, Ast.ContainingSourceUnit.LineBreaks.TextLength);

        TypeRef IRoutine.ReturnType => null;

        QualifiedNameRef IRoutine.Name => new QualifiedNameRef(Span.Invalid, NameUtils.SpecialNames.globalcode);

        public NamingContext NamingCtx => NameUtils.GetNamingContext(null, this.Ast.ContainingSourceUnit);

        /// <summary>Obtains the AST's source unit.</summary>
        SourceUnit IRoutine.SourceUnit => this.Ast.ContainingSourceUnit;

        /// <summary>
        /// Outside a class, self and parent cannot be narrowed, so any type is allowed.
        /// </summary>
        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;
        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;
        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
        {
            // Only template variables declared on the file's own GlobalCode resolve here; any
            // other name reports false with an empty mask.
            if (TemplateTypeHelpers.TryGetTemplateVar(this.Ast, name, out var template))
            {
                var typeref = TypeAliasRef.Create(template.Tag, this.NamingCtx, this);

                // Imported aliases are looked up through the project's tables; when Project is
                // null, null tables are passed on.
                tmask = typeref.IsImportedType
                    ? ctx.GetImportedTypeMask(Project?.Tables, typeref)
                    : ctx.GetTypeMask(typeref);

                return true;
            }

            tmask = 0;
            return false;
        }
    }
}
