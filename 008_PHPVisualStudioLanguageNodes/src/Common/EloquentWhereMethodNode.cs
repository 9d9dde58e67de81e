/*
 * Builds a synthetic method node for a model column. Its name is derived from the column with a
 * where prefix, and it belongs to the given type. It takes exactly one parameter, named value and
 * of any type, and returns an Eloquent Builder whose single type argument is that type. Both
 * completion flags are on, so it is offered for static and instance access alike.
 */
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    /// <summary>
    /// Represents static calls on Eloquent Model or its <c>Builder::whereX</c> (along with static calls of Query
    /// Builder's aliased methods; e.g. <code>User::find()</code> and <code>Builder::find()</code>).
    /// </summary>
    internal sealed class EloquentWhereMethodNode : BaseNode, IMethodNode, INodeWithCompletionProperties
    {
        private static string ValueParameterName => "value";

        private ITypeNode TypeNode { get; }

        /// <summary>
        /// scope must also be a BaseNode, because it is cast for the base constructor; any other
        /// implementation throws InvalidCastException.
        /// </summary>
        public EloquentWhereMethodNode(string column, string type, ITypeNode scope) : base((BaseNode)scope)
        {
            TypeNode = scope;
            // The column is appended to the where prefix using the camelCase convention of
            // AdjustIdentifier.
            MemberName = new Name(@"where".AdjustIdentifier(column, StringExtension.NamingConvention.camelCase));
        }

        public bool CompleteAsInstanceMember => true;

        public bool CompleteAsStaticMember => true;

        public new string ReturnSummary => null;

        public new bool ReturnsStatic => true;

        public bool ReturnsByRef => false;

        public bool? IsPure => true;

        public NoReturnFlags NoReturnFlags => NoReturnFlags.None;

        public int ParamsCount => 1;

        public int RequiredParamsCount => 1;

        public TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

        /// <summary>
        /// Holds only the method name, not the owning type; the owner is reported through MemberOf.
        /// </summary>
        public QualifiedName QualifiedName => new QualifiedName(MemberName);

        public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.None;

        public Name MemberName { get; }

        public QualifiedName MemberOf => TypeNode.QualifiedName;

        public override string Name => MemberName.Value;

        public override NodeKind Kind => NodeKind.StaticMtd;

        public TypeRefMask GetExpectedParamType(ITypeRefContext typeCtx, int index, ICallSiteContext binding) =>
            TypeRefMask.AnyType;

        public string GetParameterInitValue(int index) => null;

        /// <summary>
        /// Only index 0 has a name; any other index yields null, which matches ParamsCount of 1.
        /// </summary>
        public string GetParameterName(int index) => index == 0 ? ValueParameterName : null;

        public string GetParameterSummary(int index) => null;

        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Default) =>
            TypeHintValue.Default;

        /// <summary>
        /// Produces Builder with one type argument, the mask of the owning type resolved through
        /// TypeNode itself. The type hint overload below spells the same type as
        /// Builder&lt;Owner&gt;.
        /// </summary>
        public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state) =>
            ctx.GetTypeMask(LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder, null, null,
                new[] { ctx.GetTypeMask(TypeNode.QualifiedName, TypeNode) });

        public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Default) =>
            new TypeHintValue($"{LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder}<{TypeNode.QualifiedName}>",
                null, TypeContextExtensions.EmptyTypeContext);

        public bool IsParamByRef(int index) => false;

        public bool IsParamVariadic(int index) => false;

        /// <summary>
        /// Compares the name case-sensitively against value only; any other name sets index to -1.
        /// </summary>
        public bool TryGetParamByName(string name, out int index)
        {
            if (name == ValueParameterName)
            {
                index = 0;
                return true;
            }

            index = -1;
            return false;
        }

        public override bool TryGetSummary(out string summary)
        {
            summary = null;
            return false;
        }
    }
}
