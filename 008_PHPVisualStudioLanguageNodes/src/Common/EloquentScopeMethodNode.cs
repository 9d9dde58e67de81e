using System;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    /// <summary>
    /// A method with attribute <c>#[Scope]</c> or starting with <c>scope</c> (with capital letter following).
    /// When called on Eloquent model, it is considered a part of the accompanying Query Builder
    /// and the resulting node is not stored in the base model's method table,
    /// but in the Query Builder's method table instead (so like in the vanilla PHP implementation).
    /// </summary>
    /// <remarks>
    /// If the method is found to be a scope method not by the presence of PHPDoc (which are parsed during indexing
    /// process, but by the presence of attribute or the name format) they will be recognized only after the indexing
    /// has finished (which causes a need to reindex).
    /// </remarks>
    internal sealed class EloquentScopeMethodNode : AliasedMethodNode, INodeWithCompletionProperties
    {
        public static string s_ScopePrefix => "scope";


        /// <summary>
        /// Maps the PHP method name to the name called on the builder. Example: "scopeActive"
        /// becomes "active"; names without the prefix only get their first letter lowered.
        /// </summary>
        private static string AsLocalScopeName(string originalName)
        {
            if (!originalName.StartsWith(s_ScopePrefix, StringComparison.Ordinal))
            {
                return originalName.ToLowerFirstChar();
            }
            else
            {
                return originalName.Substring(s_ScopePrefix.Length).ToLowerFirstChar();
            }
        }

        /// <summary>
        /// A scope method can be called in these possible combinations, where <c>Query</c> denotes builtin
        /// <c>Illuminate\Database\Query\Builder</c>. Aliases considered.
        /// <list type="table">
        /// <listheader>
        /// <term>Calling object</term><term>Called method</term><term>Resulting object</term>
        /// </listheader>
        ///
        /// <item><term>User</term><term>where</term><term>Query</term></item>
        /// <item><term>Query</term><term>where</term><term>Query</term></item>
        /// <item><term>HasMany</term><term>where</term><term>Query</term></item>
        /// <item><term>BelongsTo</term><term>first</term><term>User</term></item>
        /// </list>
        /// The only interesting ones are model usages. Considering the combinations:
        /// <list type="bullet">
        /// <item>Cardinality (<c>1:1</c> x <c>1:M</c> etc) is irrelevant, because even though e.g.
        /// <c>User->first()</c> returns a <c>User</c> instance, <c>HasMany-&gt;whereX</c> returns a
        /// <c>Builder</c> instance. </item>
        /// <item>Therefore, no model usages (neither builder nor model methods) other than
        /// <c>Model::whereX</c> need our attention.</item>
        /// </list>
        /// </summary>
        public static bool IsScopeMethod(IMethodNode method)
        {
            // A scope always receives the query builder as its first parameter, so a method with
            // none cannot be a scope.
            if (method == null || method.ParamsCount == 0)
            {
                return false;
            }

            // A name matches only when an uppercase letter follows the prefix, so "scope" alone or
            // "scoped" is rejected.
            if (method.Name.StartsWith(s_ScopePrefix, StringComparison.Ordinal)
                && method.Name.Length > s_ScopePrefix.Length && char.IsUpper(method.Name[s_ScopePrefix.Length]))
            {
                return true;
            }

            // Attribute-marked scopes need an element to read attributes from and a visibility
            // flag; the name is not checked on this path.
            if (method is INodeWithElement methodElem
                && method.MemberAttributes.Visibility() is not 0
                && methodElem.Element.GetAttributes().HasAttribute(LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Attributes_Scope, out _))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Re-exposed as a static member of the Query Builder under its local scope name, so
        /// Model::active() resolves there.
        /// </summary>
        public EloquentScopeMethodNode(IMethodNode method) : base(method, AsLocalScopeName(method.Name),
            newMemberAttributes: PhpMemberAttributes.Static,
            newMemberOf: LaravelFrameworkExtensions.s_Illuminate_Database_Query_Builder)
        {
        }

        // Even though it is an instance method, the resulting Builder should get returned.
        bool INodeWithCompletionProperties.CompleteAsInstanceMember => true;

        // Tho, it is a static call, the inference should follow the call after its resolving.
        // See Model::whereX returning Builder.whereX.
        bool INodeWithCompletionProperties.CompleteAsStaticMember => true;

        /// <summary>
        /// Returns Builder parameterized with the declaring model, for example Builder&lt;User&gt;
        /// for a scope on User.
        /// </summary>
        public override TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state)
        {
            return ctx.GetTypeMask(LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder, null, null,
                new[] { ctx.GetTypeMask(_method.MemberOf) });
        }

        public override TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Default)
        {
            return new TypeHintValue($"{LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder}<{_method.MemberOf}>",
                null, TypeContextExtensions.EmptyTypeContext);
        }

        /// <summary>
        /// The builder parameter is filled implicitly by the framework, so callers see one
        /// parameter fewer; zero stays zero.
        /// </summary>
        public override int ParamsCount => Math.Max(0, base.ParamsCount - 1);

        /// <summary>
        /// All parameter queries shift by one to skip the hidden builder parameter; caller index 0
        /// is the scope's second PHP parameter.
        /// </summary>
        public override TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding) => base.GetExpectedParamType(ctx, index + 1, binding);

        public override string GetParameterInitValue(int index) => base.GetParameterInitValue(index + 1);

        public override string GetParameterName(int index) => base.GetParameterName(index + 1);

        public override string GetParameterSummary(int index) => base.GetParameterSummary(index + 1);

        public override TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Default) => base.GetParameterType(index + 1, kind);

        public override bool IsParamByRef(int index) => base.IsParamByRef(index + 1);

        public override bool IsParamVariadic(int index) => base.IsParamVariadic(index + 1);

        public override int RequiredParamsCount => Math.Max(0, base.RequiredParamsCount - 1);

        /// <summary>
        /// A name that resolves to the hidden builder parameter (index 0) is reported as not found,
        /// so it cannot be passed by name.
        /// </summary>
        public override bool TryGetParamByName(string name, out int index)
        {
            if (base.TryGetParamByName(name, out index) && index >= 1)
            {
                index--;
                return true;
            }

            return false;
        }
    }
}
