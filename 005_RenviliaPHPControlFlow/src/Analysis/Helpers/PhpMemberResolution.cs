/*
 * Resolves PHP class members against a class-reference graph, using a caller-supplied resolver
 * that picks the member from each type's table, starting from a receiver's type mask or syntactic
 * type reference. The public ResolveMember gathers candidate class nodes from a named type
 * reference, the mask's types, or a trait's users for self/static. It walks each candidate's base
 * types under a fresh graph color, so no node is walked twice in one search, and appends matches
 * to the caller's list after its existing entries. It then filters by visibility and falls back to
 * a magic accessor method. ResolveClassNode narrows merged same-named declarations toward the one
 * enclosing the routine, and MergeType and FilterMembers work on sub-ranges of that list.
 */
#nullable enable
#pragma warning disable CS1591

using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using MixinFlags = Renvilia.PHP.ControlFlow.Nodes.MixinFlags;
using SyntaxTypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;
using StringComparison = System.StringComparison;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers;

public static partial class PhpMemberResolution
{
    /// <summary>
    /// Pairs a found member with the class it was reached through (CallingClass), the class that
    /// declares it, and the mixin flags in effect; Default has a null Member, so HasValue is false.
    /// </summary>
    public readonly struct ResolvedMember<TMember>
    {
        public static ResolvedMember<TMember> Default { get => default; }
        public readonly TMember Member;
        public readonly ClassRefNode CallingClass;
        public readonly ClassRefNode DeclaringClass;
        public readonly MixinFlags MixinFlags;
        public ResolvedMember(TMember member, ClassRefNode callingClass = null, ClassRefNode declaringClass = null, MixinFlags mixinFlags = default)
        {
            Member = member;
            CallingClass = callingClass;
            DeclaringClass = declaringClass;
            MixinFlags = mixinFlags;
        }
        public bool HasValue => Member != null;
        /// <summary>
        /// Builds the call-site context that MergeType hands to its getter: the declaring class as
        /// seen from the calling class.
        /// </summary>
        public ICallSiteContext CreateBinding() => DeclaringClass.With(CallingClass, null);
    }
    /// <summary>
    /// MembersFound counts entries added to the caller's list, after filtering or after restoring
    /// invisible ones. MagicAccessor is looked for only when nothing was found and a magic method
    /// name was given.
    /// </summary>
    public readonly struct ResolveMemberResult
    {
        public readonly bool ClassFound;
        public readonly int MembersFound;
        public readonly ResolvedMember<ITableFunction> MagicAccessor;
        public readonly bool IsDynamicClass;
        public ResolveMemberResult(bool classFound, int membersFound, ResolvedMember<ITableFunction> magicAccessor, bool isDynamicClass)
        {
            ClassFound = classFound;
            MembersFound = membersFound;
            MagicAccessor = magicAccessor;
            IsDynamicClass = isDynamicClass;
        }
    }

    /// <summary>
    /// Forwards the reference's qualified name and type arguments.
    /// </summary>
    public static ClassRefNode ResolveClassNode(IRoutine routine, ClassRefGraph graph, TypeRefContext ctx, ITypeRef tref) => ResolveClassNode(routine, graph, ctx, tref.QualifiedName, tref.TypeArguments);
    /// <summary>
    /// Accepts a declaration that is the routine's own type declaration, or one starting at the
    /// same offset in a file whose path matches case-insensitively; otherwise it accepts only
    /// declarations from the IDE helper files named below.
    /// </summary>
    private static bool IsBestChoice(IRoutine routine, ITableType tinfo)
    {
        if (tinfo is INodeWithElement node && node.Element is TypeDecl type)
        {
            ReadOnlySpan<char> typesFilename = (type.ContainingSourceUnit?.FilePath).AsSpan();
            if (type == routine.TypeCtx ||
                (type.Span.Start == routine.TypeCtx!.Span.Start && typesFilename.Equals(routine.SourceUnit.FilePath.AsSpan(), StringComparison.InvariantCultureIgnoreCase)))
                return true;

            // Cheap ordinal substring test before the more costly path-segment checks.
            if (typesFilename.IndexOf("ide".AsSpan(), StringComparison.Ordinal) >= 0)
            {
                // Last resort, try to resolve by hard-coded file names
                if (PathUtils.IndexOfPathSegment(typesFilename, "_laravel_idea".AsSpan(), StringComparison.Ordinal) >= 0 ||
                    PathUtils.IndexOfPathSegment(typesFilename, "_laravel_ide".AsSpan(), StringComparison.Ordinal) >= 0 ||
                    PathUtils.GetFileName(typesFilename).StartsWith("_ide_helper".AsSpan(), StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// When the name maps to a merged node of fewer than 4 declarations and the routine sits inside
    /// that class, keeps the declarations IsBestChoice accepts. For example, with 3 declarations
    /// allMask is 0b111; if only index 1 passes, checkMask is 0b010 and the node is replaced by one
    /// for that subset. If none or all pass, the merged node stays. Generic arguments are bound
    /// last.
    /// </summary>
    public static ClassRefNode ResolveClassNode(IRoutine routine, ClassRefGraph graph, TypeRefContext ctx, QualifiedName qname, TypeRefMask[]? typeArguments = null)
    {
        var type = graph[qname];
        if (type.Exists)
        {
            if (MergedTableNode<MergedClass, ITableType>.IsMerged(type.TypeInfo, out var merged) && routine.TypeCtx is not null && routine.TypeCtx.QualifiedName == qname && merged.Count < 4)
            {
                uint checkMask = 0;
                uint allMask = (uint)(1 << merged.Count) - 1;
                for (int i = 0; i < merged.Count; i++)
                {
                    var tinfo = merged[i];
                    if (IsBestChoice(routine, tinfo))
                        checkMask |= (uint)(1 << i);
                }
                if (checkMask != 0 && checkMask != allMask)
                    type = graph.GetNodeForTableType((MergedTableNode<MergedClass, ITableType>.Merge(merged, checkMask)));
            }
            if (typeArguments is not null)
                type = type.Bind(graph, ctx, typeArguments);
        }
        return type;
    }
    /// <summary>
    /// Whole-list overload.
    /// </summary>
    public static TypeRefMask? MergeType<TMember, TArg>(TypeRefContext ctx, List<ResolvedMember<TMember>> list, Func<ResolvedMember<TMember>, ICallSiteContext, TArg, TypeRefMask> getter, TArg arg0) => MergeType(ctx, list, 0, list.Count, getter, arg0);
    /// <summary>
    /// Returns null when count is not positive, so callers can tell "no members" apart from an
    /// empty mask; otherwise folds the getter's type for each member in [from, from+count) with
    /// MergeMixedAware, starting from mask 0.
    /// </summary>
    public static TypeRefMask? MergeType<TMember, TArg>(TypeRefContext ctx, List<ResolvedMember<TMember>> list, int from, int count, Func<ResolvedMember<TMember>, ICallSiteContext, TArg, TypeRefMask> getter, TArg arg0)
    {
        if (count <= 0) return null;
        var mask = (TypeRefMask)0ul;
        for (int i = 0; i < count; i++)
        {
            var info = list[i + from];
            mask = ctx.MergeMixedAware(mask, getter(info, info.CreateBinding(), arg0));
        }
        return mask;
    }
    /// <summary>
    /// Copies just the Member of each entry in [from, from+count) into a new array.
    /// </summary>
    private static TMember[] ToMemberArray<TMember>(List<ResolvedMember<TMember>> list, int from, int count)
    {
        var array = new TMember[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = list[i + from].Member;
        }
        return array;
    }
    /// <summary>
    /// Removes in place every entry in the range that fails the predicate and collects it in
    /// invalid. Walking backwards keeps RemoveAt from shifting entries not yet visited. Returns
    /// true when at least one entry stays: with count 3 and two failures, 2 &lt; 3 gives true; a
    /// count of 0 gives false.
    /// </summary>
    public static bool FilterMembers<TMember, TArg>(List<ResolvedMember<TMember>> list, int from, int count, Func<ResolvedMember<TMember>, TArg, bool> predicate, TArg arg0, out ValueList<ResolvedMember<TMember>> invalid)
    {
        invalid = default;
        for (int i = count - 1; i >= 0; i--)
        {
            int index = i + from;
            if (!predicate(list[index], arg0))
            {
                invalid.Add(list[index]);
                list.RemoveAt(index);
            }
        }
        return invalid.Count < count;
    }

    /// <summary>
    /// Returns false for a call without a class reference (an instance call on an object). It
    /// returns true for code outside any class or for a plain class reference. Reserved references
    /// (self, static, parent) take the routine's own staticness. It returns null when a non-static
    /// routine names a class that the graph reports assignable from its own class, as such a call
    /// may be either.
    /// </summary>
    public static bool? IsStaticCall(IRoutine routine, ClassRefGraph graph, SyntaxTypeRef? callerTypeRef)
    {
        if (callerTypeRef is not null)
        {
            var thisType = routine.TypeCtx;
            if (thisType == null) // non-OOP code
                return true;

            // Methods use their static modifier and lambdas their static flag; any other element
            // counts as static.
            var routineIsStatic = routine.Element is MethodDecl method
                ? method.IsStatic()
                : routine.Element is not ILambdaExpression lambda || lambda.IsStatic;
                
            // true if the caller is declaring a static context:
            if (callerTypeRef is TranslatedTypeRef { OriginalType: ReservedTypeRef } ||
                callerTypeRef is ReservedTypeRef)
                return routineIsStatic;

            if (callerTypeRef is INamedTypeRef namedCallerType)
            {
                if (routine is not null && !routineIsStatic)
                {
                    bool isSelf = graph.IsAssignableFrom(namedCallerType.ClassName, thisType.QualifiedName);
                    if (isSelf) return null;
                }
            }

            // it's a class of type
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects a non-static method in a static call unless the mixin flags or completion properties
    /// allow static completion. Then, unless the signature is a callable conversion, it checks the
    /// argument count: with 2 required of 3 parameters and no variadic last one, 1 argument fails,
    /// 3 passes and 4 fails.
    /// </summary>
    private static bool IsValidMethodCall(IRoutine routine, ClassRefGraph graph, ITableFunction function, MixinFlags mixinFlags, SyntaxTypeRef? staticTypeRef, CallSignature callSignature)
    {
        if (function is ITableTypeMember functionMember && !functionMember.MemberAttributes.IsStatic() && !mixinFlags.CompleteAsStaticMember() &&
            IsStaticCall(routine, graph, staticTypeRef) == true && functionMember is not INodeWithCompletionProperties { CompleteAsStaticMember: true })
            return false;

        if (!callSignature.IsCallableConvert && callSignature.Parameters != null)
        {
            int requiredParamsCount = function.RequiredParamsCount;
            int parameterCount = SemanticUtils.GetParamsCount(callSignature.Parameters);
            if (parameterCount < requiredParamsCount)
                return false;
            if (parameterCount > requiredParamsCount && parameterCount > function.ParamsCount && !function.IsParamVariadic(function.ParamsCount - 1))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Matches are appended after the list's current count (startedWith), so everything below only
    /// looks at entries from that index on.
    /// </summary>
    public static ResolveMemberResult ResolveMember<TMember, TArg>(IRoutine routine, ClassRefGraph graph, TypeRefContext ctx, List<ResolvedMember<TMember>> list, TypeRefMask ofType, SyntaxTypeRef? ofTypeRef, Func<ITableType, TArg, TMember?> resolver, TArg arg0, Name magicAccessorMethod = default) where TMember : class
    {
        int startedWith = list.Count;
        bool anyTypeResolved = false;
        bool hasLargeHierarchy = false;
        var magicAccessor = new ResolvedMember<ITableFunction>();
        bool isDynamicClass = false;
        // The candidate list comes from a pool and goes back to it when the scope ends.
        using (var sink = ListPool<MixinClassRefNode>.Scoped(out var classes))
        {
            // The mask carries no usable type but the syntax names a class, so that class is the
            // only candidate.
            if (ofType.IsVoidOrAnyType && ofTypeRef is INamedTypeRef namedTypeRef)
            {
                classes.Add(ResolveClassNode(routine, graph, ctx, namedTypeRef.ClassName));
            }
            else
            {
                if (ofType.IsUninitialized)
                    ofType = ctx.AsObjectTypeMask(ofTypeRef, routine, graph, object_semantic: true);
                // Inside a trait, self and static with an untyped mask mean every class using the
                // trait plus the trait itself. Any other reserved type yields no candidates.
                if (ofType.IsAnyType && ofTypeRef is ReservedTypeRef reservedTypeRef && routine.TypeCtx is { MemberAttributes: var mattrs } && mattrs.IsTrait())
                {
                    switch (reservedTypeRef.Type)
                    {
                        case ReservedTypeRef.ReservedType.self or ReservedTypeRef.ReservedType.@static:
                            // PHP allows `static` and `self` in Traits and trait users are considered a valid value
                            var traitUsers = graph.SubTypes?.GetTraitUsers(routine.TypeCtx.QualifiedName);
                            if (traitUsers != null)
                                for (int i = 0; i < traitUsers.Length; i++)
                                    classes.Add(graph[traitUsers[i]]);
                            classes.Add(ResolveClassNode(routine, graph, ctx, routine.TypeCtx.QualifiedName));
                            goto doneCollectingClasses;
                        default:
                            goto doneCollectingClasses;
                    }
                }
                foreach (var t in ctx.GetTypes(ofType))
                {
                    classes.Add(ResolveClassNode(routine, graph, ctx, t));
                }
            }
        doneCollectingClasses:

            var classCount = classes.Count;
            // The fresh color tags visited nodes for this search only, so a class reached through
            // several candidates or bases is walked once.
            var color = graph.GetNewColor();
            // With a single candidate, every match, mixin ones included, records that candidate as
            // its calling class; with several, each records the node it was found through.
            var mergedMemberType = classCount == 1 ? classes[0].ClassRefNode : null; // when the search is into a single type, we can check it's members with deeper accuracy

            // classes can grow while looping because mixins are appended to it; the cap of 32
            // bounds that growth.
            for (int classRefIx = 0; classRefIx < classes.Count && classRefIx < 32 /*when there're too many potential members, just refuse to continue*/ ; classRefIx++)
            {
                var mixinNode = classes[classRefIx];
                // Skips classes the graph does not know and nodes already tagged with this
                // search's color.
                if (mixinNode.ClassRefNode.Exists == false || mixinNode.ClassRefNode.OriginalNode.Tag == color)
                {
                    continue;
                }
                anyTypeResolved = true;

                // Only the original candidates receive the class list. So only they collect mixins
                // and update the trait and dynamic-class flags; mixins appended during the loop
                // are resolved without expanding further.
                ResolveMember<TMember, TArg>(routine, graph, ctx, list, classRefIx < classCount ? classes : null, resolver, arg0,
                    mixinNode, mergedMemberType, color, ref hasLargeHierarchy, ref isDynamicClass);
            }

            // When a trait was walked and nothing was found, each trait candidate's users are
            // searched too, still under the same color. Their dynamic-class result is discarded.
            if (hasLargeHierarchy && list.Count <= startedWith)
            {
                // if the static member resolution of traits didn't yield any results, resolve
                // all trait users as we consider whole complex hierarchy when accessing statics
                for (int i = 0; i < classCount; i++)
                {
                    if (classes[i].ClassRefNode.IsTrait)
                    {
                        var traitUsers = graph.SubTypes.GetTraitUsers(classes[i].ClassRefNode.QualifiedName);
                        if (traitUsers.Length > 0)
                        {
                            for (int j = 0; j < traitUsers.Length; j++)
                            {
                                bool traitUserIsDynamic = false;
                                ResolveMember<TMember, TArg>(routine, graph, ctx, list, null, resolver, arg0,
                                    graph[traitUsers[j]], mergedMemberType, color, ref hasLargeHierarchy, ref traitUserIsDynamic);
                            }
                        }
                    }
                }
            }

            // Filter out members that are not callable in this context:
            FilterMembers(list, startedWith, list.Count - startedWith, static (info, self) =>
            {
                // Non-type members such as global functions always pass; type members are checked
                // against the routine's class and scope. The state travels as a tuple so the
                // lambda can stay static.
                bool isVisible =
                    !(info.Member is ITableTypeMember member) ||
                    TypeHelpers.IsVisible(member, info.DeclaringClass.QualifiedName, self.Item1?.TypeCtx, self.Item1?.NewScope, self.Item2);
                return isVisible;
            }, (routine, graph), out var invalidMembers);

            // Try to resolve magic accessor method:
            if (list.Count <= startedWith && !NameUtils.IsEmpty(magicAccessorMethod))
            {
                // Needs a new color because the member search already tagged these nodes.
                color = graph.GetNewColor();
                for (int classRefIx = 0; classRefIx < classes.Count && classRefIx < 32 && !magicAccessor.HasValue; classRefIx++)
                {
                    var mixinNode = classes[classRefIx];
                    var node = mixinNode.ClassRefNode;
                    if (node.Exists && node.OriginalNode.Tag != color)
                    {
                        // Tagged by hand here, since this loop does not walk base types through
                        // the graph.
                        node.OriginalNode.Tag = color;
                        var accessor = node.GetMethod(magicAccessorMethod, false, graph, null);
                        if (accessor.HasValue)
                            magicAccessor = new ResolvedMember<ITableFunction>(accessor.Member, node, accessor.ContainingClass, mixinNode.MixinFlags);
                    }
                }
            }

            // If every match was invisible, they are restored, in reverse order, so callers still
            // get candidates. The magic accessor has already been looked up by then.
            if (list.Count <= startedWith && invalidMembers.Count != 0)
            {
                list.AddRange(invalidMembers);
            }

            return new ResolveMemberResult(anyTypeResolved, list.Count - startedWith, magicAccessor, isDynamicClass);
        }
    }
    /// <summary>
    /// Walks the node and its base types, adding each resolver hit with the base type that declared
    /// it. traitFound and isDynamicClass are only updated when mixins is non-null.
    /// </summary>
    private static void ResolveMember<TMember, TArg>(IRoutine routine, ClassRefGraph graph, TypeRefContext ctx,
        List<ResolvedMember<TMember>> list, List<MixinClassRefNode>? mixins, Func<ITableType, TArg, TMember?> resolver, TArg arg0,
        MixinClassRefNode node, ClassRefNode? callee, int color, ref bool traitFound, ref bool isDynamicClass) where TMember : class
    {
        callee ??= node.ClassRefNode;
        var step = graph.GetBaseTypes(node.ClassRefNode, color).GetEnumerator();
        try
        {
            // The body runs once before the first MoveNext; a null Current or TypeInfo is skipped.
            do
            {
                var tinfo = step.Current?.TypeInfo;
                if (tinfo != null)
                {
                    if (mixins != null)
                    {
                        traitFound |= tinfo.IsTrait;
                        if (tinfo is IClassWithMixins mixedIn)
                            mixedIn.CollectMixins(mixins, graph, step.Current!, node.ClassRefNode, node.MixinFlags);
                        if (!isDynamicClass)
                        {
                            // The class counts as dynamic when any walked type's simple name
                            // equals stdClass, SimpleXMLElement or ArrayObject.
                            if (tinfo.QualifiedName.IsSimpleName)
                                isDynamicClass = tinfo.QualifiedName.Equals(NameUtils.SpecialNames.stdClass) ||
                                tinfo.QualifiedName.Equals(NameUtils.SpecialNames.SimpleXMLElement) ||
                                tinfo.QualifiedName.Equals(NameUtils.SpecialNames.ArrayObject);
                        }
                    }

                    // resolve the member from type info
                    var value = resolver(tinfo, arg0);

                    if (value is not null)
                    {
                        // A merged result becomes one entry per underlying declaration.
                        if (value is IMergedTableNode<TMember> merged)
                        {
                            for (int i = 0; i < merged.Nodes.Count; i++)
                            {
                                var mergedNode = merged.Nodes[i];
                                list.Add(new ResolvedMember<TMember>(mergedNode, callee, step.Current!, node.MixinFlags));
                            }
                        }
                        else
                        {
                            list.Add(new ResolvedMember<TMember>(value, callee, step.Current!, node.MixinFlags));
                        }

                        // Members from doc comments do not stop the walk, so a real declaration
                        // higher in the hierarchy is still collected beside them.
                        if (!(value is INodeFromDocComment))
                            break; // stop at the first member that does not come from a doc comment
                    }
                }
            } while (step.MoveNext());
        }
        finally
        {
            // The enumerator is disposed even when the resolver throws.
            step.Dispose();
        }
    }
}
