/*
 * Walks a parsed PHP syntax tree depth-first through double dispatch. VisitElement hands a node to
 * its own VisitMe, which calls back the matching Visit method, as the type references do. Each
 * Visit method then passes the node's children to VisitElement or VisitList in the order it lists
 * them. Null children and null lists are skipped, so optional parts need no checks. Many specific
 * methods forward to a shared one (every literal to VisitLiteral, class and global constants to
 * VisitConstantDecl), so overriding the shared method covers all of them. The base walker keeps no
 * state.
 */
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Walks the syntax tree. Each method visits the children of its node; derived classes override
    /// the methods of the nodes they handle and call the base method to go on into the children.
    /// </summary>
    public class TreeVisitor
    {
        /// <summary>Visits an element, if not <c>null</c>.</summary>
        public virtual void VisitElement(ILangElement element)
        {
            // Every child passes through here, so an override of this method sees each node before
            // it is dispatched by type.
            element?.VisitMe(this);
        }

        /// <summary>Visits the elements of a list.</summary>
        public void VisitList<T>(IEnumerable<T> list) where T : ILangElement
        {
            // A null list is treated as empty rather than throwing.
            if (list != null)
            {
                foreach (var element in list)
                {
                    // Items go through the virtual VisitElement, so null entries are skipped and
                    // an override of VisitElement still applies to list items.
                    VisitElement(element);
                }
            }
        }

        /// <summary>
        /// Reads Count on the returned collection without a check, so GetAttributes must return a
        /// non-null collection.
        /// </summary>
        protected void VisitAttributes(LangElement element)
        {
            var attrs = element.GetAttributes();
            for (int i = 0; i < attrs.Count; i++)
            {
                VisitElement(attrs[i]);
            }
        }

        /// <summary>
        /// Private and not virtual: derived classes only see doc blocks by overriding
        /// VisitPHPDocBlock.
        /// </summary>
        void VisitPHPDoc(LangElement element)
        {
            var phpdoc = element.GetPHPDoc();
            if (phpdoc != null)
            {
                // The base VisitPHPDocBlock is empty, so doc blocks are reached but nothing inside
                // them is walked.
                VisitPHPDocBlock(phpdoc);
            }
        }

        /// <summary>
        /// Shared by attributes, function and method calls, and new expressions, which all carry
        /// arguments the same way.
        /// </summary>
        protected void VisitCallSignature(CallSignature signature) => VisitList(signature.Parameters);

        /// <summary>
        /// Used for functions, methods, property hooks and lambdas. It visits formal parameters
        /// only.
        /// </summary>
        void VisitSignature(Signature signature) => VisitList(signature.FormalParams);

        #region Declarations

        /// <summary>
        /// The statements are visited in the order they are listed.
        /// </summary>
        public virtual void VisitGlobalCode(GlobalCode x) => VisitList(x.Statements);

        public virtual void VisitNamespaceDecl(NamespaceDecl x) => VisitElement(x.Body);

        /// <summary>
        /// Intentionally a leaf. Both attached doc blocks (through VisitPHPDoc) and standalone ones
        /// (through VisitPHPDocStmt) end here, so one override sees all of them.
        /// </summary>
        public virtual void VisitPHPDocBlock(IDocBlock x)
        {
        }

        public virtual void VisitPHPDocStmt(PHPDocStmt x) => VisitPHPDocBlock(x.PHPDoc);

        public virtual void VisitAttributeGroup(AttributeGroup x) => VisitList(x.Attributes);

        /// <summary>
        /// The class reference is visited before the arguments.
        /// </summary>
        public virtual void VisitAttribute(AttributeElement x)
        {
            VisitElement(x.ClassRef);
            VisitCallSignature(x.CallSignature);
        }

        /// <summary>
        /// Order: doc block, attributes, base class, interfaces, enum backing type, then members.
        /// VisitElement skips the backing type when it is null.
        /// </summary>
        public virtual void VisitTypeDecl(TypeDecl x)
        {
            VisitPHPDoc(x);
            VisitAttributes(x);
            VisitElement(x.BaseClass);
            VisitList(x.ImplementsList);
            VisitElement(x.GetEnumBackingType());
            VisitList(x.Members);
        }

        /// <summary>
        /// Named and anonymous declarations both forward to VisitTypeDecl. Overriding either one
        /// without calling base stops the descent for that kind only.
        /// </summary>
        public virtual void VisitNamedTypeDecl(NamedTypeDecl x) => VisitTypeDecl(x);

        public virtual void VisitAnonymousTypeDecl(AnonymousTypeDecl x) => VisitTypeDecl(x);

        /// <summary>
        /// Same order as VisitMethodDecl. Body goes through VisitElement, so a null body is
        /// skipped.
        /// </summary>
        public virtual void VisitFunctionDecl(FunctionDecl x)
        {
            VisitPHPDoc(x);
            VisitAttributes(x);
            VisitSignature(x.Signature);
            VisitElement(x.ReturnType);
            VisitElement(x.Body);
        }

        public virtual void VisitMethodDecl(MethodDecl x)
        {
            VisitPHPDoc(x);
            VisitAttributes(x);
            VisitSignature(x.Signature);
            VisitElement(x.ReturnType);
            VisitElement(x.Body);
        }

        /// <summary>
        /// Attributes, type hint, default value, then property hooks.
        /// </summary>
        public virtual void VisitFormalParam(FormalParam x)
        {
            VisitAttributes(x);
            VisitElement(x.TypeHint);
            VisitElement(x.InitValue);
            VisitList(x.PropertyHooks);
        }

        /// <summary>
        /// The shared type is visited once for the whole list, before the individual fields.
        /// </summary>
        public virtual void VisitFieldDeclList(FieldDeclList x)
        {
            VisitPHPDoc(x);
            VisitAttributes(x);
            VisitElement(x.Type);
            VisitList(x.Fields);
        }

        /// <summary>
        /// Only the initializer is walked. The field name is not a node here.
        /// </summary>
        public virtual void VisitFieldDecl(FieldDecl x) => VisitElement(x.Initializer);

        public virtual void VisitPropertyDecl(PropertyDecl x)
        {
            VisitPHPDoc(x);
            VisitAttributes(x);
            VisitElement(x.Type);
            VisitElement(x.InitialValue);
            VisitList(x.PropertyHooks);
        }

        public virtual void VisitPropertyHookDecl(PropertyHookDecl x)
        {
            VisitAttributes(x);
            VisitSignature(x.Signature);
            VisitElement(x.Body);
        }

        /// <summary>
        /// Unlike VisitGlobalConstDeclList, this list also visits its doc block.
        /// </summary>
        public virtual void VisitConstDeclList(ConstDeclList x)
        {
            VisitPHPDoc(x);
            VisitAttributes(x);
            VisitElement(x.Type);
            VisitList(x.Constants);
        }

        /// <summary>Visits the value of a constant; class and global constants come here.</summary>
        public virtual void VisitConstantDecl(ConstantDecl x) => VisitElement(x.Initializer);

        /// <summary>
        /// Class constants and global constants both converge on VisitConstantDecl.
        /// </summary>
        public virtual void VisitClassConstantDecl(ClassConstantDecl x) => VisitConstantDecl(x);

        public virtual void VisitGlobalConstDeclList(GlobalConstDeclList x)
        {
            VisitAttributes(x);
            VisitList(x.Constants);
        }

        public virtual void VisitGlobalConstantDecl(GlobalConstantDecl x) => VisitConstantDecl(x);

        /// <summary>
        /// The case value goes through VisitElement, so a case without a value is simply not
        /// descended.
        /// </summary>
        public virtual void VisitEnumCaseDecl(EnumCaseDecl x)
        {
            VisitAttributes(x);
            VisitElement(x.Expression);
        }

        public virtual void VisitTraitsUse(TraitsUse x)
        {
            VisitList(x.TraitsList);
            VisitElement(x.TraitAdaptationBlock);
        }

        public virtual void VisitTraitAdaptationBlock(TraitAdaptationBlock x) => VisitList(x.Adaptations);

        /// <summary>
        /// Only Item1 of the member-name tuple is visited, followed by the types listed in
        /// IgnoredTypes.
        /// </summary>
        public virtual void VisitTraitAdaptationPrecedence(TraitsUse.TraitAdaptationPrecedence x)
        {
            VisitElement(x.TraitMemberName.Item1);
            VisitList(x.IgnoredTypes);
        }

        /// <summary>
        /// As with precedence, only Item1 of the member name is walked.
        /// </summary>
        public virtual void VisitTraitAdaptationAlias(TraitsUse.TraitAdaptationAlias x) => VisitElement(x.TraitMemberName.Item1);

        /// <summary>
        /// A leaf: nothing under a use statement is visited.
        /// </summary>
        public virtual void VisitUseStatement(UseStatement x)
        {
        }

        #endregion

        #region Statements

        public virtual void VisitBlockStmt(BlockStmt x) => VisitList(x.Statements);

        public virtual void VisitExpressionStmt(ExpressionStmt x) => VisitElement(x.Expression);

        public virtual void VisitEmptyStmt(EmptyStmt x)
        {
        }

        public virtual void VisitEchoStmt(EchoStmt x) => VisitList(x.Parameters);

        /// <summary>
        /// Only the conditions list is walked here. Each entry's condition and statement are
        /// handled by VisitConditionalStmt.
        /// </summary>
        public virtual void VisitIfStmt(IfStmt x) => VisitList(x.Conditions);

        public virtual void VisitConditionalStmt(ConditionalStmt x)
        {
            VisitElement(x.Condition);
            VisitElement(x.Statement);
        }

        /// <summary>
        /// A do-while visits its body before its condition, matching source order. Other loop types
        /// visit the condition first.
        /// </summary>
        public virtual void VisitWhileStmt(WhileStmt x)
        {
            if (x.LoopType == WhileStmt.Type.Do)
            {
                VisitElement(x.Body);
                VisitElement(x.CondExpr);
            }
            else
            {
                VisitElement(x.CondExpr);
                VisitElement(x.Body);
            }
        }

        /// <summary>
        /// Init, condition and action expressions are visited before the body. This is source
        /// order, so the action comes before the body it follows at run time.
        /// </summary>
        public virtual void VisitForStmt(ForStmt x)
        {
            VisitList(x.InitExList);
            VisitList(x.CondExList);
            VisitList(x.ActionExList);
            VisitElement(x.Body);
        }

        /// <summary>
        /// Key and value variables go through VisitElement, so an absent key is skipped.
        /// </summary>
        public virtual void VisitForeachStmt(ForeachStmt x)
        {
            VisitElement(x.Enumeree);
            VisitElement(x.KeyVariable);
            VisitElement(x.ValueVariable);
            VisitElement(x.Body);
        }

        public virtual void VisitForeachVar(ForeachVar x) => VisitElement(x.Target);

        public virtual void VisitSwitchStmt(SwitchStmt x)
        {
            VisitElement(x.SwitchValue);
            VisitList(x.SwitchItems);
        }

        public virtual void VisitSwitchItem(SwitchItem x) => VisitList(x.Statements);

        /// <summary>
        /// The case value is visited first. Statements come from VisitSwitchItem, so an override of
        /// VisitSwitchItem also covers case and default items.
        /// </summary>
        public virtual void VisitCaseItem(CaseItem x)
        {
            VisitElement(x.CaseVal);
            VisitSwitchItem(x);
        }

        public virtual void VisitDefaultItem(DefaultItem x) => VisitSwitchItem(x);

        /// <summary>
        /// The optional expression is skipped when null.
        /// </summary>
        public virtual void VisitJumpStmt(JumpStmt x) => VisitElement(x.Expression);

        public virtual void VisitGlobalStmt(GlobalStmt x) => VisitList(x.VarList);

        public virtual void VisitStaticStmt(StaticStmt x) => VisitList(x.StVarList);

        public virtual void VisitStaticVarDecl(StaticVarDecl x) => VisitElement(x.Initializer);

        public virtual void VisitUnsetStmt(UnsetStmt x) => VisitList(x.VarList);

        /// <summary>
        /// Order: try body, each catch clause, then finally. VisitElement skips a null finally.
        /// </summary>
        public virtual void VisitTryStmt(TryStmt x)
        {
            VisitElement(x.Body);
            VisitList(x.Catches);
            VisitElement(x.FinallyItem);
        }

        public virtual void VisitCatchItem(CatchItem x)
        {
            VisitElement(x.TargetType);
            VisitElement(x.Variable);
            VisitElement(x.Body);
        }

        public virtual void VisitFinallyItem(FinallyItem x) => VisitElement(x.Body);

        public virtual void VisitThrowStmt(ThrowStmt x) => VisitElement(x.Expression);

        public virtual void VisitDeclareStmt(DeclareStmt x)
        {
            VisitList(x.Decls);
            VisitElement(x.Statement);
        }

        /// <summary>
        /// Goto and label statements are leaves.
        /// </summary>
        public virtual void VisitGotoStmt(GotoStmt x)
        {
        }

        public virtual void VisitLabelStmt(LabelStmt x)
        {
        }

        #endregion

        #region Expressions

        /// <summary>Visits the object a member belongs to.</summary>
        public virtual void VisitVarLikeConstructUse(VarLikeConstructUse x) => VisitElement(x.IsMemberOf);

        /// <summary>
        /// VisitVarLikeConstructUse visits the IsMemberOf expression. Direct, indirect, item and
        /// direct or indirect call uses all start there, so the object is visited before the
        /// member.
        /// </summary>
        public virtual void VisitDirectVarUse(DirectVarUse x) => VisitVarLikeConstructUse(x);

        /// <summary>
        /// The object is visited before the expression that yields the variable name.
        /// </summary>
        public virtual void VisitIndirectVarUse(IndirectVarUse x)
        {
            VisitVarLikeConstructUse(x);
            VisitElement(x.VarNameEx);
        }

        /// <summary>
        /// Order: the owning object, then the array, then the index.
        /// </summary>
        public virtual void VisitItemUse(ItemUse x)
        {
            VisitVarLikeConstructUse(x);
            VisitElement(x.Array);
            VisitElement(x.Index);
        }

        /// <summary>
        /// Only the target type is walked. The field name is not a node.
        /// </summary>
        public virtual void VisitDirectStFldUse(DirectStFldUse x) => VisitElement(x.TargetType);

        public virtual void VisitIndirectStFldUse(IndirectStFldUse x)
        {
            VisitElement(x.TargetType);
            VisitElement(x.FieldNameExpr);
        }

        /// <summary>
        /// Visits only the arguments. Each call kind visits its own target and name first, then
        /// calls this.
        /// </summary>
        public virtual void VisitFunctionCall(FunctionCall x) => VisitCallSignature(x.CallSignature);

        public virtual void VisitDirectFcnCall(DirectFcnCall x)
        {
            VisitVarLikeConstructUse(x);
            VisitFunctionCall(x);
        }

        /// <summary>
        /// Order: owning object, name expression, then arguments.
        /// </summary>
        public virtual void VisitIndirectFcnCall(IndirectFcnCall x)
        {
            VisitVarLikeConstructUse(x);
            VisitElement(x.NameExpr);
            VisitFunctionCall(x);
        }

        public virtual void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            VisitElement(x.TargetType);
            VisitFunctionCall(x);
        }

        /// <summary>
        /// Order: target type, method-name expression, then arguments.
        /// </summary>
        public virtual void VisitIndirectStMtdCall(IndirectStMtdCall x)
        {
            VisitElement(x.TargetType);
            VisitElement(x.MethodNameExpression);
            VisitFunctionCall(x);
        }

        public virtual void VisitActualParam(ActualParam x) => VisitElement(x.Expression);

        /// <summary>
        /// A leaf: no children are walked.
        /// </summary>
        public virtual void VisitGlobalConstUse(GlobalConstUse x)
        {
        }

        /// <summary>
        /// Direct, indirect and pseudo class-constant uses all pass through here for the target
        /// type.
        /// </summary>
        public virtual void VisitClassConstUse(ClassConstUse x) => VisitElement(x.TargetType);

        public virtual void VisitDirectClassConstUse(DirectClassConstUse x) => VisitClassConstUse(x);

        /// <summary>
        /// The target type comes first, then the expression that gives the constant name.
        /// </summary>
        public virtual void VisitIndirectClassConstUse(IndirectClassConstUse x)
        {
            VisitClassConstUse(x);
            VisitElement(x.NameExpression);
        }

        public virtual void VisitPseudoClassConstUse(PseudoClassConstUse x) => VisitClassConstUse(x);

        public virtual void VisitPseudoConstUse(PseudoConstUse x)
        {
        }

        /// <summary>
        /// A leaf that all six literal kinds forward to, so one override covers every literal.
        /// </summary>
        public virtual void VisitLiteral(Literal x)
        {
        }

        public virtual void VisitLongIntLiteral(LongIntLiteral x) => VisitLiteral(x);

        public virtual void VisitDoubleLiteral(DoubleLiteral x) => VisitLiteral(x);

        public virtual void VisitStringLiteral(StringLiteral x) => VisitLiteral(x);

        public virtual void VisitBinaryStringLiteral(BinaryStringLiteral x) => VisitLiteral(x);

        public virtual void VisitBoolLiteral(BoolLiteral x) => VisitLiteral(x);

        public virtual void VisitNullLiteral(NullLiteral x) => VisitLiteral(x);

        /// <summary>
        /// VisitListEx walks Items the same way, so array literals and destructuring targets share
        /// traversal but can be overridden separately.
        /// </summary>
        public virtual void VisitArrayEx(ArrayEx x) => VisitList(x.Items);

        /// <summary>Visits the target of a destructuring assignment, <c>list(...)</c> or <c>[...] = </c>.</summary>
        public virtual void VisitListEx(ArrayEx x) => VisitList(x.Items);

        /// <summary>
        /// The index is visited before the value. A null index is skipped.
        /// </summary>
        public virtual void VisitArrayItem(ArrayItem x)
        {
            VisitElement(x.Index);
            VisitElement(x.Value);
        }

        public virtual void VisitBinaryEx(BinaryEx x)
        {
            VisitElement(x.LeftExpr);
            VisitElement(x.RightExpr);
        }

        public virtual void VisitUnaryEx(UnaryEx x) => VisitElement(x.Expr);

        public virtual void VisitIncDecEx(IncDecEx x) => VisitElement(x.Variable);

        /// <summary>
        /// Visits only the target. The value and reference forms below add the right-hand side
        /// after it.
        /// </summary>
        public virtual void VisitAssignEx(AssignEx x) => VisitElement(x.LValue);

        public virtual void VisitValueAssignEx(ValueAssignEx x)
        {
            VisitAssignEx(x);
            VisitElement(x.RValue);
        }

        public virtual void VisitRefAssignEx(RefAssignEx x)
        {
            VisitAssignEx(x);
            VisitElement(x.RValue);
        }

        public virtual void VisitConcatEx(ConcatEx x) => VisitList(x.Expressions);

        /// <summary>
        /// Each branch goes through VisitElement, so a null branch is skipped.
        /// </summary>
        public virtual void VisitConditionalEx(ConditionalEx x)
        {
            VisitElement(x.CondExpr);
            VisitElement(x.TrueExpr);
            VisitElement(x.FalseExpr);
        }

        public virtual void VisitEncapsedExpression(EncapsedExpression x) => VisitElement(x.Expression);

        /// <summary>
        /// An anonymous class reaches its body through the class reference, by way of
        /// VisitAnonymousTypeRef.
        /// </summary>
        public virtual void VisitNewEx(NewEx x)
        {
            VisitElement(x.ClassNameRef);
            VisitCallSignature(x.CallSignature);
        }

        public virtual void VisitInstanceOfEx(InstanceOfEx x)
        {
            VisitElement(x.Expression);
            VisitElement(x.ClassNameRef);
        }

        public virtual void VisitIssetEx(IssetEx x) => VisitList(x.VarList);

        public virtual void VisitEmptyEx(EmptyEx x) => VisitElement(x.Expression);

        /// <summary>
        /// The property name is used as declared.
        /// </summary>
        public virtual void VisitExitEx(ExitEx x) => VisitElement(x.ResulExpr);

        public virtual void VisitEvalEx(EvalEx x) => VisitElement(x.Code);

        public virtual void VisitIncludingEx(IncludingEx x) => VisitElement(x.Target);

        public virtual void VisitShellEx(ShellEx x) => VisitElement(x.Command);

        public virtual void VisitAssertEx(AssertEx x) => VisitElement(x.CodeEx);

        public virtual void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
        {
            VisitElement(x.StringExpr);
            VisitElement(x.KeyExpr);
        }

        /// <summary>
        /// The key is visited before the value. Either is skipped when null.
        /// </summary>
        public virtual void VisitYieldEx(YieldEx x)
        {
            VisitElement(x.KeyExpr);
            VisitElement(x.ValueExpr);
        }

        public virtual void VisitYieldFromEx(YieldFromEx x) => VisitElement(x.ValueExpr);

        public virtual void VisitThrowEx(ThrowEx x) => VisitElement(x.Expression);

        public virtual void VisitMatchEx(MatchEx x)
        {
            VisitElement(x.MatchValue);
            VisitList(x.MatchItems);
        }

        /// <summary>
        /// All conditions of the arm are visited before its result expression.
        /// </summary>
        public virtual void VisitMatchItem(MatchArm x)
        {
            VisitList(x.ConditionList);
            VisitElement(x.Expression);
        }

        /// <summary>
        /// Both Expression and Body are passed on. Whichever is null is skipped, so one override
        /// handles both lambda forms.
        /// </summary>
        public virtual void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            VisitAttributes(x);
            VisitSignature(x.Signature);
            VisitList(x.UseParams);
            VisitElement(x.ReturnType);
            VisitElement(x.Expression);
            VisitElement(x.Body);
        }

        #endregion

        #region Type references

        /// <summary>
        /// A leaf for named type references. Class, primitive, reserved and translated references
        /// forward here. For a translated reference, OriginalType is not walked.
        /// </summary>
        public virtual void VisitTypeRef(TypeRef x)
        {
        }

        public virtual void VisitClassTypeRef(ClassTypeRef x) => VisitTypeRef(x);

        public virtual void VisitPrimitiveTypeRef(PrimitiveTypeRef x) => VisitTypeRef(x);

        public virtual void VisitReservedTypeRef(ReservedTypeRef x) => VisitTypeRef(x);

        public virtual void VisitNullableTypeRef(NullableTypeRef x) => VisitElement(x.TargetType);

        /// <summary>
        /// Union members are visited in order.
        /// </summary>
        public virtual void VisitMultipleTypeRef(MultipleTypeRef x) => VisitList(x.MultipleTypes);

        /// <summary>
        /// An intersection dispatches here rather than to VisitMultipleTypeRef, even though its
        /// class derives from MultipleTypeRef. Overriding one method does not cover the other.
        /// </summary>
        public virtual void VisitIntersectionTypeRef(IntersectionTypeRef x) => VisitList(x.MultipleTypes);

        public virtual void VisitTranslatedTypeRef(TranslatedTypeRef x) => VisitTypeRef(x);

        /// <summary>
        /// The generic type is visited first, then each type argument.
        /// </summary>
        public virtual void VisitGenericTypeRef(GenericTypeRef x)
        {
            VisitElement(x.TargetType);
            VisitList(x.GenericParams);
        }

        /// <summary>
        /// This is how the body of a new class {...} expression is walked: it goes to VisitElement
        /// and from there into the type declaration.
        /// </summary>
        public virtual void VisitAnonymousTypeRef(AnonymousTypeRef x) => VisitElement(x.TypeDeclaration);

        /// <summary>
        /// The expression that gives the class name or object at run time.
        /// </summary>
        public virtual void VisitIndirectTypeRef(IndirectTypeRef x) => VisitElement(x.ClassNameVar);

        #endregion
    }
}
