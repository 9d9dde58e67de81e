/*
 * Wraps a parsed top-level function declaration as a language node whose name, signature, body,
 * return type reference and doc block are all read from that declaration. Return and parameter
 * types from doc comments go through TypeNameAndContext.ResolveTypeNameRecursively. Each call
 * passes a callback that reads the matching PHPDoc tag and turns its type name into a
 * TypeHintValue. Serialization keeps the model built by the base class and sets its Uri.
 */
using System;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    public class FunctionNode : BaseFunctionNode
    {
        public FunctionDecl FunctionDecl { get; }

        public override LangElement Element => FunctionDecl;

        public override Renvilia.PHP.Ast.DocBlock.IDocBlock PHPDocBlock => FunctionDecl.PHPDoc;

        public override NamingContext Naming => NameUtils.GetNamingContext(FunctionDecl);

        public FunctionNode(FunctionDecl fdecl, BaseAstNode scope)
            : base(scope)
        {
            // Stored before ResolveExtraFlags runs, because every overridden member that reads
            // declaration data (Element, Body, Naming, signature and so on) goes through
            // FunctionDecl.
            FunctionDecl = fdecl;

            ResolveExtraFlags();
        }

        internal static FunctionNode[] CreateArray(FunctionDecl[] decls, BaseAstNode scope)
        {
            // Null or empty input gives the shared empty instance, so callers always get an array,
            // never null.
            if (decls == null || decls.Length == 0)
            {
                return EmptyArray<FunctionNode>.Instance;
            }
            else
            {
                // One node per declaration, in the same order, all with the given scope.
                FunctionNode[] nodes = new FunctionNode[decls.Length];
                for (int i = 0; i < nodes.Length; i++)
                {
                    nodes[i] = new FunctionNode(decls[i], scope);
                }

                return nodes;
            }
        }

        /// <summary>
        /// Name is the text of QualifiedName, so both come from NameHelpers.GetQualifiedName.
        /// </summary>
        public override string Name => QualifiedName.ToString();

        public override QualifiedName QualifiedName => NameHelpers.GetQualifiedName(FunctionDecl);

        /// <summary>
        /// The Function flag is combined with ExtraNodeKind bits.
        /// </summary>
        public override NodeKind Kind => NodeKind.Function | this.ExtraNodeKind;

        public override Signature GetSignature() => FunctionDecl.Signature;

        protected override IBlockStatement Body => FunctionDecl.Body;

        public override IRoutine Routine
        {
            get
            {
                // Not cached here: every read calls the factory again.
                return RoutineFactory.CreateRoutine(FunctionDecl);
            }
        }

        protected override TypeRef ReturnTypeRef => FunctionDecl.ReturnType;

        protected override TypeNameAndContext GetReturnDocType(ICallSiteContext binding)
        {
            // The callback gets this node as _self plus a doc block. It returns the default hint
            // when the @return tag is absent or its type name is null or empty, and otherwise a
            // hint bound to the node's naming context.
            return TypeNameAndContext.ResolveTypeNameRecursively(this.FunctionDecl, GetTypeContext(binding), binding, (_self, phpdoc) =>
            {
                var returnTag = phpdoc.GetReturn();
                var typeName = returnTag?.TypeName;
                return (typeName == null || String.IsNullOrEmpty(typeName))
                    ? TypeHintValue.Default
                    : new TypeHintValue(typeName, _self.Naming, _self);
            }, this);
        }

        protected override TypeNameAndContext GetParamDocType(ICallSiteContext binding, int pindex)
        {
            // The node and parameter index travel as the tuple state (this, pindex). The callback
            // looks up the @param tag from the formal parameter list and that index.
            return TypeNameAndContext.ResolveTypeNameRecursively(this.FunctionDecl, GetTypeContext(binding), binding, (arg, phpdoc) =>
            {
                var typeName = phpdoc.GetParamTag(arg.Item1.GetSignature().FormalParams, arg.Item2)?.TypeName;
                return typeName == null ? TypeHintValue.Default : new TypeHintValue(typeName, arg.Item1.Naming, arg.Item1);
            }, (this, pindex));
        }

        public override Renvilia.PHP.Manual.Model.Function Serialize()
        {
            var model = base.Serialize();
            // Only Uri is changed; it is set to the node's relative URI.
            model.Uri = this.GetRelativeUri();
            return model;
        }
    }
}
