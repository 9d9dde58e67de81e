/*
 * Describes a model field whose expected type is worked out on demand rather than stored.
 * GetExpectedType first tries the stored type string, then the return type of the linked
 * relationship method, and falls back to any type. The relationship method also supplies the
 * node's source span.
 */
using System;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    /// <summary>
    /// Represents Eloquent Model's field (columns/properties).
    /// Eg <c>@property</c>, <c>@property-read</c>.
    /// </summary>
    internal sealed class EloquentModelFieldNode : IFieldNode, INodeWithSpan
    {
        /// <summary>
        /// Optional. When set, its return type is the fallback for the field's type, and its span
        /// stands in for the field's own.
        /// </summary>
        private readonly IMethodNode _relationshipMethod;
        
        /// <summary>
        /// Type hint of the variable itself. In case of Eloquent Relationships, we expect PHPDoc
        /// with
        /// e.g. <code>@property-read \Illuminate\Database\Eloquent\Collection|\App\Post[] $posts</code>
        /// So the type-hint of <c>$posts</c> is a collection of <c>\App\Post</c>.
        /// </summary>
        private readonly string _typehint;

        public EloquentModelFieldNode(QualifiedName modelQN, string name, string typehint = null,
            IMethodNode relationshipMethod = null)
        {
            MemberOf = modelQN;
            MemberName = new Name(name);
            _typehint = typehint;
            _relationshipMethod = relationshipMethod;
        }
        public bool HasTypeHint => false;

        public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.None;

        public Name MemberName { get; }

        public QualifiedName MemberOf { get; }

        public string VariableKeyword => "model";

        public string InitialValue => null;

        public string Summary { get; } = null;

        public NodeKind Kind => NodeKind.Field;

        public string Name => MemberName.Value;

        /// <summary>
        /// The declared flag is not read; the result depends only on the type string, the
        /// relationship method and the context.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
        {
            if (_typehint != null)
            {
                if (PHPDoc.TryGetKnownTypeMask(ctx, _typehint.AsSpan(), null, out var m))
                {
                    return m;
                }

                // Reached when the string is not a known type. If parsing yields an empty name,
                // resolution drops through to the relationship method.
                var explicitQN = QualifiedName.Parse(_typehint, true);
                if (!explicitQN.IsEmpty())
                {
                    // A class name such as \App\Post yields that class's mask united with the null
                    // mask.
                    return ctx.GetTypeMask(explicitQN) | ctx.GetNullTypeMask();
                }
            }

            //
            if (_relationshipMethod != null)
            {
                var state = default(AnalysisContext);
                var rmethodReturnType = _relationshipMethod.GetReturnType(ctx, binding, ref state);
                // The context must be a TypeRefContext here, otherwise the cast throws
                // InvalidCastException.
                var tt = ((TypeRefContext)ctx).GetObjectTypes(rmethodReturnType);
                if (tt.IsSingle)
                {
                    // get generic type argument if any (collection type)
                    var it = tt.FirstOrDefault();
                    // If the return type resolves to exactly one object type with arguments
                    // [Post], the field's type is Post. A union, or a type without arguments,
                    // falls back to any type.
                    if (it.TypeArguments.Length >= 1)
                    {
                        return it.TypeArguments[0];
                    }
                }
            }

            return TypeRefMask.AnyType;
        }

        INodeSpan INodeWithSpan.NodeSpan => (_relationshipMethod as INodeWithSpan)?.NodeSpan;
    }
}
