/*
 * Represents a method declared inside a type, as a node whose scope is always the containing
 * TypeNode. Most members read from the MethodDecl. The doc block comes from
 * ExpectedRoutineDocType, and doc return and parameter types come from TypeNameAndContext's
 * recursive resolvers. To decide whether the method returns the calling type, the table check
 * tries three sources in order: the declared return type, the @return tag and ReturnsStaticTag.
 * Serialization adds a line anchor and member attributes derived from modifiers and Kind flags.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Common;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    public sealed class MethodNode : BaseFunctionNode, IMethodNode
    {
        public MethodDecl MethodDecl { get; }

        public override LangElement Element => MethodDecl;

        /// <summary>
        /// The cast holds because the constructor only accepts a TypeNode as scope.
        /// </summary>
        public TypeNode TypeNode => (TypeNode)Scope;

        public MethodNode(MethodDecl method, TypeNode scope)
            : base(scope)
        {
            MethodDecl = method;

            ResolveExtraFlags();
        }

        /// <summary>
        /// The bare method name without the type; QualifiedName wraps that same single name.
        /// </summary>
        public override string Name => MethodDecl.Name.Name.Value;

        public override QualifiedName QualifiedName => new QualifiedName(MethodDecl.Name.Name);

        public override NodeKind Kind => NodeKind.Method | this.ExtraNodeKind;

        public override IDocBlock PHPDocBlock
        {
            get
            {
                // Resolved on every access from the project tables rather than read from
                // MethodDecl, and not cached.
                return ExpectedRoutineDocType.Resolve(null, this.Project.Tables, this.MethodDecl).DocBlock;
            }
        }

        public override Signature GetSignature() => MethodDecl.Signature;

        protected override IBlockStatement Body => MethodDecl.Body;

        /// <summary>
        /// Methods share the naming context of their containing type.
        /// </summary>
        public override NamingContext Naming => this.TypeNode.Naming;

        public override IRoutine Routine
        {
            get
            {
                return RoutineFactory.CreateRoutine(MethodDecl);
            }
        }

        protected override TypeRef ReturnTypeRef => MethodDecl.ReturnType;

        protected override bool ReturnsStaticByTypeRef
        {
            get
            {
                // A static return type always counts. A self return type counts only when there is
                // no body, as for abstract or interface methods. For example, "function f():
                // self;" gives true, while "function f(): self { ... }" gives false.
                if (this.ReturnTypeRef.IsStatic() || (Body == null && this.ReturnTypeRef.IsSelf()))
                {
                    return true;
                }

                return false;
            }
        }

        bool Renvilia.PHP.Nodes.Tables.ITableFunction.ReturnsStatic
        {
            get
            {
                if (this.ReturnsStaticByTypeRef)
                {
                    return true;
                }

                // Fallback to the @return tag, compared exactly. "static" or "$this" match, but
                // "static|null" does not.
                var phpdoc = this.PHPDocBlock;
                if (phpdoc != null)
                {
                    var tag = phpdoc.GetReturn();
                    if (tag != null && (tag.TypeName == "static" || tag.TypeName == "$this"))
                    {
                        return true;
                    }
                }

                // Last resort: a ReturnsStaticTag attached to the declaration.
                if (ReturnsStaticTag.Has(MethodDecl))
                {
                    return true;
                }

                return false;
            }
        }

        protected override TypeNameAndContext GetReturnDocType(ICallSiteContext binding)
        {
            return TypeNameAndContext.ResolveReturnTypeNameRecursively(this, binding);
        }

        protected override TypeNameAndContext GetParamDocType(ICallSiteContext binding, int pindex)
        {
            return TypeNameAndContext.ResolveParameterTypeNameRecursively(this, binding, pindex);
        }

        public override string Summary
        {
            get
            {
                string summaryResult;
                // A failed resolution yields null rather than an empty string.
                if (!NodeHelpers.TryResolveSummary(this, this.Project, out summaryResult))
                {
                    return null;
                }

                return summaryResult;
            }
        }

        /// <summary>
        /// Interface methods get Abstract added to their declared modifiers.
        /// </summary>
        public PhpMemberAttributes MemberAttributes => MethodDecl.Modifiers | (TypeNode.IsInterface ? PhpMemberAttributes.Abstract : PhpMemberAttributes.None);

        Name Renvilia.PHP.Nodes.Tables.ITableTypeMember.MemberName => MethodDecl.Name.Name;

        Renvilia.PHP.Syntax.QualifiedName Renvilia.PHP.Nodes.Tables.ITableTypeMember.MemberOf => TypeNode.QualifiedName;

        public override Renvilia.PHP.Manual.Model.Function Serialize()
        {
            var model = base.Serialize();
            // The anchor is "#" plus the line, for example "#42". It is null when no position is
            // found.
            model.Uri = NodeHelpers.TryGetPosition(this, out int line, out int _)
                ? $"#{line}"
                : null;
            model.Attributes = MemberAttributes.AsMemberAttributes();
            // The Deprecated and Constructor kind bits map onto the Obsolete and Constructor model
            // attributes.
            if ((this.Kind & NodeKind.Deprecated) != 0)
            {
                model.Attributes |= Renvilia.PHP.Manual.Model.MemberAttributes.Obsolete;
            }

            if ((this.Kind & NodeKind.Constructor) != 0)
            {
                model.Attributes |= Renvilia.PHP.Manual.Model.MemberAttributes.Constructor;
            }

            return model;
        }
    }
}
