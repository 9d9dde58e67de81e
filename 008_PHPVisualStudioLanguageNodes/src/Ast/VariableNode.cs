/*
 * Models PHP variables and class fields for the language service: their summary, keyword, initial
 * value and expected type. VariableNode supplies the PHPDoc-based summary and permissive defaults.
 * FieldNode builds the expected type from several sources in a fixed order (typehint, ORM mapping,
 * @var tag, null initializer, getter hook analysis, dynamic assignments) and serializes the result
 * into a manual model. The concrete subclasses differ mainly in which syntax element supplies the
 * typehint, doc block, name, initializer and modifiers: a field declaration list, a promoted
 * constructor parameter, or a property declaration with hooks; the promoted-parameter node
 * replaces the type chain with its own simpler lookup.
 */
using System;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Common;
using Manual = Renvilia.PHP.Manual;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Represents a solved symbol or expression in the analysis, which is deducted from the PHP syntax tree.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("var ${Name,nq}")]
    internal abstract class VariableNode : BaseAstNode, IVariableNode, ITableVar
    {
        protected VariableNode(BaseAstNode scope)
            : base(scope)
        {
        }

        #region BaseNode

        /// <summary>
        /// Plain variables report the global-variable kind; FieldNode overrides this with the field
        /// kind.
        /// </summary>
        public override NodeKind Kind => NodeKind.GlobalVariable;

        public override string? Summary
        {
            get
            {
                return TryGetSummary(out var result) ? result : null;
            }
        }

        public override bool TryGetSummary(out string? summary)
        {
            var phpdoc = this.PHPDocBlock;
            if (phpdoc != null)
            {
                // description
                summary = phpdoc.GetSummary();

                // extract @var
                var vartag = phpdoc.GetElementOfType<VarTag>() ?? (TypeVarDescTag?)phpdoc.GetElementOfType<StaticVarTag>();
                var vartag_descr = vartag?.Description;
                if (!string.IsNullOrWhiteSpace(vartag_descr))
                {
                    summary = string.IsNullOrWhiteSpace(summary) ? vartag_descr : $"{summary}\n\n{vartag_descr}";
                }
            }
            else
            {
                // Without a doc block there is no summary; whitespace-only text also counts as
                // none in the return value.
                summary = null;
            }

            //
            return string.IsNullOrWhiteSpace(summary) == false;
        }

        #endregion

        #region IVariableNode

        public virtual string? VariableKeyword => null;

        public virtual string? InitialValue => null;

        /// <summary>
        /// The base reports any type; subclasses narrow it.
        /// </summary>
        public virtual TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext? binding, bool declared = false) => TypeRefMask.AnyType;

        #endregion
    }

    [System.Diagnostics.DebuggerDisplay("var {TypeNode.Name,nq}::${Name,nq}")]
    internal abstract class FieldNode : VariableNode, IFieldNode, INodeWithDocBlock, ISerializableModel<Renvilia.PHP.Manual.Model.ConstantOrProperty>
    {
        /// <summary>
        /// The scope passed to the constructor is always a TypeNode, which keeps this cast valid.
        /// </summary>
        public TypeNode TypeNode => (TypeNode)Scope;

        public TypeDecl TypeDecl => TypeNode.TypeDecl;

        public NamingContext NamingContext => TypeNode.Naming;

        /// <summary>
        /// Typehint.
        /// Can be <c>null</c>.
        /// </summary>
        public abstract TypeRef? TypeRef { get; }

        public abstract PhpMemberAttributes MemberAttributes { get; }

        public virtual bool HasTypeHint => TypeRef != null;

        /// <summary>
        /// Gets value indicating the getter routine can be resolved.
        /// </summary>
        /// <param name="getterRoutine">Gets <c>_get</c> routine.</param>
        protected virtual bool TryGetGetter(out Renvilia.PHP.ControlFlow.Analysis.IRoutine getterRoutine)
        {
            // No getter by default, so GetExpectedType skips getter analysis; PropertyNode
            // overrides this for property hooks.
            getterRoutine = null!;
            return false;
        }

        /// <summary>
        /// Initialization expression.
        /// Can be <c>null</c>.
        /// </summary>
        public abstract IExpression? Initializer { get; }

        protected abstract LangElement DeclarationElement { get; }
        /// <summary>
        /// Each subclass points DeclarationElement at the list, parameter or property declaration
        /// that carries the doc comment.
        /// </summary>
        public override IDocBlock? PHPDocBlock => DeclarationElement.GetPHPDoc();

        public override string? InitialValue => AstHelpers.ToString(Initializer as Expression);

        #region INode

        public FieldNode(TypeNode scope)
            : base(scope)
        {
        }

        public override NodeKind Kind => NodeKind.Field;

        #endregion

        #region ITableTypeMember

        Name ITableTypeMember.MemberName => new Name(Name);

        QualifiedName ITableTypeMember.MemberOf => TypeNode.QualifiedName;

        #endregion

        #region IVariableNode

        /// <summary>
        /// Only the static modifier yields a keyword; instance fields report none.
        /// </summary>
        public override string? VariableKeyword => SyntaxFacts.IsStatic(MemberAttributes) ? "static" : null;

        public override string? Summary
        {
            get
            {
                return PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.TryResolveSummary(this, Project, out string summary) ? summary : null;
            }
        }

        /// <summary>
        /// Combines the declared type (tmask1) with the PHPDoc type (tmask2). A void declared type
        /// returns the doc type as is; an any declared type returns the doc type unless that is any
        /// or void. For a concrete doc type, an array typehint whose element type is unknown yields
        /// to the doc array, e.g. array with Foo[] gives Foo[], and a declared type assignable from
        /// the doc type yields to the narrower one, e.g. Base with Derived gives Derived.
        /// Everything else ends as the union of both masks.
        /// </summary>
        TypeRefMask MergeTypes(ITypeRefContext ctx, TypeRefMask tmask1, TypeRefMask tmask2)
        {
            if (tmask1.IsVoid)
                return tmask2;  // cannot merge with void

            if (tmask1.IsAnyType)
            {
                if (tmask2.IsAnyType || tmask2.IsVoid)
                {
                    return TypeRefMask.AnyType; // cannot merge
                }
                else
                {
                    return tmask2;  // do not merge anytype with typemask
                }
            }

            if (!tmask2.IsAnyType && !tmask2.IsVoid)
            {
                // ignore directive: array typehint with class[] docblock ~ check item type only:
                if (ctx.IsArray(tmask2) && ctx.IsArray(tmask1))
                {
                    var itemmask = ctx.GetElementType(tmask1);
                    if (itemmask.IsAnyType || itemmask.IsVoid)
                    {
                        return tmask2;
                    }
                }

                //
                var project = Project;
                // The assignability check needs a project for its class graph and a concrete
                // TypeRefContext; without either, the method falls through to the union.
                if (project != null && ctx is Renvilia.PHP.ControlFlow.TypeRef.TypeRefContext trctx && Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.IsAssignableFrom(tmask1, tmask2, trctx, Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraph.Get(project)))
                {
                    return tmask2;  // prefer more derived typed
                }
            }

            return tmask1 | tmask2;
        }

        /// <summary>
        /// wasresolved records whether a source produced usable type information; when it is set
        /// before the getter step, the getter and dynamic lookups are skipped.
        /// </summary>
        public override TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext? binding, bool declared = false)
        {
            bool wasresolved = false;
            var result = TypeRefMask.AnyType;

            //
            if (TypeRef != null)
            {
                // The typehint is resolved relative to the owning type node.
                result = ctx.GetTypeMask(TypeRef, TypeNode);
                wasresolved = true;
            }

            //
            if (this.DeclarationElement.TryResolve_ORM(out var relatedDoctrineEntity, out var repositoryClass))
            {
                // ORM results replace the typehint instead of merging with it, and both class
                // names are resolved with an empty type context; when both a relation and a
                // repository class are found, the repository type, assigned last, wins.
                if (!SyntaxFacts.IsEmpty(relatedDoctrineEntity))
                {
                    // ORM relation: T[] | ORM\Collection<T>
                    result = ctx.GetTypeMask(AstExtension.ORM_Collection, TypeContextExtensions.EmptyTypeContext) | ctx.GetArrayTypeMask(ctx.GetTypeMask(relatedDoctrineEntity, TypeContextExtensions.EmptyTypeContext));
                    wasresolved = true;
                }

                if (!SyntaxFacts.IsEmpty(repositoryClass))
                {
                    // repository type
                    result = ctx.GetTypeMask(repositoryClass, TypeContextExtensions.EmptyTypeContext);
                    wasresolved = true;
                }
            }

            //
            if (AstHelpers.GetTypeFromVarTag(PHPDocBlock) is string phpdoctype && phpdoctype.Length > 0)
            {
                // The doc type is marked with the hint flag before it is merged with what the
                // typehint or ORM mapping produced.
                var phpdocmask = Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.GetTypeMask(ctx, phpdoctype, NamingContext, TypeNode, binding, false).WithHintFlag;
                result = MergeTypes(ctx, result, phpdocmask);
                // After merging, resolution counts only when the result is neither void nor any,
                // so this step can also clear a flag set by the typehint.
                wasresolved = !result.IsVoid && !result.IsAnyType;
            }

            //
            if (AstHelpers.IsNull(this.Initializer) && result.IsAnyType == false) // consider explicit null initializer as nullable variable .. mark type with nullable flag
            {
                // The null type is added only when the initializer is a null literal, the type is
                // not already any, and the context reports the type as nullable.
                if (ctx.IsNullable(result))
                {
                    result |= ctx.GetNullTypeMask();    // make it (type|null)
                }
            }

            if (wasresolved)
            {
                // found relevant information, no need to resolve initializer or assignments
                return result;
            }

            // read initialized value type by getter analysis
            if (TryGetGetter(out var getterRoutine) && getterRoutine.Body != null)
            {
                // The analysis state is passed by reference so the call can report which routines
                // are still being analysed; the pending check below depends on it.
                var tcansstate = new Renvilia.PHP.Nodes.TypeRef.AnalysisContext();
                var analysis = this.Project.Analysis.EnsureRoutineAnalysed(getterRoutine, ref tcansstate);
                if (analysis != null)
                {
                    // The getter's result type belongs to the analysis' own type context, so it is
                    // imported into ctx before use.
                    result = ctx.AddToContext(analysis.TypeRefContext, analysis.GetResolvedResultType(getterRoutine), 0);

                    // note: „result“ field is initialized to void and not null

                    //result.IsUninitialized -> if the getter analysis is called from the method context where it's being currently analyzed:
                    if (result.IsUninitialized && tcansstate.IsPending(getterRoutine.Element))
                    {
                        result = TypeRefMask.AnyType;   // too early, result value is not initialized yet
                    }
                    else
                    {
                        wasresolved = true;
                    }
                }
            }

            // read initialized value type by dynamic analysis
            if (declared == false)
            {
                // Skipped when declared is true, as Serialize requests, so only declared
                // information reaches the manual model. When a dynamic property is found under
                // this class name and field name, its type replaces everything computed so far,
                // including a getter result.
                var project = this.Project;
                if (project != null && project.Analysis.Tables is Renvilia.PHP.ControlFlow.Analysis.Tables.IDynamicTables dtables) // read dynamic properties - $this->property = ANY; GLOBAL.PHP
                {
                    if (dtables.GetDynamicProperty(new Renvilia.PHP.ControlFlow.Analysis.Dynamic.DynamicPropertyKey(this.TypeNode.TypeDecl.QualifiedName, new VariableName(this.Name))) is IVariableNode dynproperty)
                    {
                        var dyntype = dynproperty.GetExpectedType(ctx, binding, false);
                        result = dyntype;
                    }
                }
            }

            //
            return result;
        }

        #endregion

        #region IHasDocBlock

        IDocBlock? INodeWithDocBlock.DocBlock => this.PHPDocBlock;

        #endregion

        #region ISerializableModel

        public Renvilia.PHP.Manual.Model.ConstantOrProperty Serialize()
        {
            // A fresh TypeRefContext owns the computed mask, so the string conversion below must
            // use this same context.
            var typectx = new TypeRefContext();
            var typeMask = this.GetExpectedType(typectx, null, true);
            // Any and void types are left out of the model as a null type; other masks are
            // rendered through the context that produced them.
            var razor = new Renvilia.PHP.Manual.Model.ConstantOrProperty
            {
                Name = this.Name,
                Attributes = this.MemberAttributes.AsMemberAttributes() | Renvilia.PHP.Manual.Model.MemberAttributes.Static,
                Summary = this.Summary.AsLocalizedString("en"),
                Type = typeMask.IsAnyType || typeMask.IsVoid != false ? null : typectx.ToString(typeMask, true, false, true, default, null, default, 3),
                SeeAlso = (this.PHPDocBlock?.GetElementOfType<SeeTag>())?.Text,
            };

            //
            return razor;
        }

        #endregion
    }

    /// <summary>
    /// Represents a field declared in syntax tree.
    /// </summary>
    internal class FieldDeclNode : FieldNode
    {
        public FieldDecl FieldDecl { get; }
        /// <summary>
        /// The containing element of a field is its declaration list, which holds the modifiers,
        /// type and doc comment shared by every field of one statement such as public int $a, $b.
        /// </summary>
        public FieldDeclList FieldDeclList => (FieldDeclList)FieldDecl.ContainingElement;

        public override TypeRef? TypeRef => this.FieldDeclList?.Type;

        public override LangElement Element => this.FieldDecl;

        public override string Name => this.FieldDecl.Name.Value;
        public override bool HasTypeHint => this.FieldDeclList != null && (this.FieldDeclList.Type != null || AstHelpers.GetTypeFromVarTag(this.FieldDeclList) != null);
        public override PhpMemberAttributes MemberAttributes => this.FieldDeclList.Modifiers | (PHPDocBlock?.GetElementOfType<ReadOnlyTag>() != null ? PhpMemberAttributes.ReadOnly : 0);
        public override IExpression? Initializer => FieldDecl.Initializer;

        /// <summary>
        /// The doc comment is attached to the list, not to the individual field.
        /// </summary>
        protected override LangElement DeclarationElement => FieldDeclList;

        public FieldDeclNode(FieldDecl fld, TypeNode scope) : base(scope)
        {
            this.FieldDecl = fld;
        }
    }

    /// <summary>
    /// Synthetic field node introduced to compiled code by constructor property promotion.
    /// </summary>
    internal class ConstructorPropertyNode : FieldNode
    {
        private readonly FormalParam _p;

        public override TypeRef? TypeRef => _p.TypeHint;

        public override bool HasTypeHint => TypeRef != null || (string.IsNullOrEmpty(DocTypeHint) == false);

        public override LangElement Element => _p;

        public override string Name => _p.Name.Name.Value;
        public override IExpression? Initializer => _p.InitValue;

        protected override LangElement DeclarationElement => _p;

        string? DocTypeHint
        {
            get
            {
                var tag = AstHelpers.GetTypeFromVarTag(_p);

                if (string.IsNullOrEmpty(tag))
                {
                    var paramTag = AstHelpers.GetParamTag(_p.GetPHPDoc(), _p.Name.Name) ?? Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.GetParamTag(Renvilia.PHP.ControlFlow.Analysis.RoutineHelpers.GetContainingRoutinePHPDoc(_p.ContainingElement), -1, _p.Name.Name);
                    tag = paramTag?.TypeName;
                }

                return tag;
            }
        }

        public ConstructorPropertyNode(FormalParam p, TypeNode scope) : base(scope)
        {
            this._p = p;
            // Starts from the parameter's promotion flags; a readonly class or a @readonly tag on
            // the parameter adds ReadOnly.
            this.MemberAttributes = p.ConstructorPropertyFlags;

            if (scope.IsReadOnly || p.GetPHPDoc()?.GetElementOfType<ReadOnlyTag>() != null)
            {
                this.MemberAttributes |= PhpMemberAttributes.ReadOnly;
            }
        }

        public override PhpMemberAttributes MemberAttributes { get; }

        /// <summary>
        /// Unlike the base chain, a doc type here replaces the typehint instead of merging with it,
        /// and ORM, null initializer, getter and dynamic lookups are not consulted.
        /// </summary>
        public override TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext? binding, bool declared = false)
        {
            if (!string.IsNullOrEmpty(DocTypeHint))
            {
                return Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.GetTypeMask(ctx, DocTypeHint, NamingContext, TypeNode, binding, false).WithHintFlag;
            }

            if (_p.TypeHint != null)
            {
                return ctx.GetTypeMask(_p.TypeHint, TypeNode);
            }

            return TypeRefMask.AnyType;
        }
    }

    /// <summary>
    /// Represents a field declared in syntax tree.
    /// </summary>
    internal class PropertyNode : FieldNode
    {
        public PropertyDecl PropertyDecl { get; }

        public override TypeRef? TypeRef => PropertyDecl.Type;

        public override LangElement Element => PropertyDecl;

        public override string Name => PropertyDecl.Name.Name.Value;
        public override bool HasTypeHint => this.TypeRef != null || AstHelpers.GetTypeFromVarTag(this.PropertyDecl) != null;
        /// <summary>
        /// Properties declared in an interface are reported as abstract even without that modifier.
        /// </summary>
        public override PhpMemberAttributes MemberAttributes => PropertyDecl.Modifiers | (TypeNode.IsInterface ? PhpMemberAttributes.Abstract : 0);
        public override IExpression? Initializer => PropertyDecl.InitialValue;

        protected override LangElement DeclarationElement => PropertyDecl;

        /// <summary>
        /// Searches for a <c>get</c> routine in the property hooks.
        /// </summary>
        protected override bool TryGetGetter(out Renvilia.PHP.ControlFlow.Analysis.IRoutine getterRoutine)
        {
            //
            var hooks = PropertyDecl.PropertyHooks;
            // Only the first hook named get is used; a property without one falls back to the
            // base, which reports no getter.
            for (int i = 0; i < hooks.Count; i++)
            {
                if (hooks[i].Name.Name.Equals(Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.@get))
                {
                    getterRoutine = Renvilia.PHP.ControlFlow.Analysis.RoutineFactory.CreateRoutine(hooks[i]);
                    return true;
                }
            }

            //
            return base.TryGetGetter(out getterRoutine);
        }

        public PropertyNode(PropertyDecl prop, TypeNode scope)
            : base(scope)
        {
            this.PropertyDecl = prop;
        }
    }
}
