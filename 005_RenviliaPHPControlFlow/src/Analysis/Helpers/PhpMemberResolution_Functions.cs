/*
 * Builds method-call and function lookup on top of the shared member resolution. ResolveMethodCall
 * resolves a method by name, with __call or __callStatic as the magic fallback depending on
 * IsStaticCall. It then narrows several candidates to those that fit the call's static context and
 * argument count. GetMethod and GetFunction ask the main tables first and fall back to the tables
 * of undefined symbols, with isdefined telling whether the main tables answered.
 */
#nullable enable
#pragma warning disable CS1591

using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Collections.Generic;
using SyntaxTypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers;

public static partial class PhpMemberResolution
{
    public static ResolveMemberResult ResolveMethodCall(IRoutine routine, ClassRefGraph graph, TypeRefContext ctx,
        List<ResolvedMember<ITableFunction>> members, TypeRefMask ofType, SyntaxTypeRef? staticTypeRef, Name name, CallSignature callSignature)
    {
        // A static call falls back to the static magic method; instance calls and calls where
        // IsStaticCall returns null use the instance one.
        var result = ResolveMember(routine, graph, ctx, members, ofType, staticTypeRef,
             static (_node, _name) => _node.GetMethod(_name, null), name,
             IsStaticCall(routine, graph, staticTypeRef) == true ? Name.SpecialMethodNames.CallStatic : Name.SpecialMethodNames.Call);

        // Filtering starts at index 0, so entries already in the list before this call are
        // filtered too. The returned MembersFound still holds the count from before this
        // filtering.
        if (members.Count > 1)
        {
            // select only the ones that are able to receive passed parameters
            if (!FilterMembers(members, 0, members.Count, static (info, arg) =>
                   IsValidMethodCall(arg.Item1!, arg.Item2!, info.Member, info.MixinFlags, arg.Item3, arg.Item4), (routine, graph, staticTypeRef, callSignature), out var invalid))
            {
                // none of the members is valid, keep them all
                members.AddRange(invalid);
            }
        }

        return result;
    }

    /// <summary>
    /// The method <paramref name="name"/> of the type <paramref name="typeName"/> (its bases
    /// included, as the type resolves it); isdefined tells whether the type is in the main tables,
    /// the table of undefined symbols is consulted when it is not.
    /// </summary>
    public static ITableFunction? GetMethod(ITables tables, ITables? tablesWithUndefinedSymbols, QualifiedName typeName, Name name, ref bool isdefined)
    {
        // isdefined is false both when only the undefined-symbol table knows the type and when no
        // table does.
        var type = tables.GetClass(typeName);
        isdefined = type is not null;
        type ??= tablesWithUndefinedSymbols?.GetClass(typeName);
        return type?.GetMethod(name);
    }

    /// <summary>
    /// Tries the name, then the fallback name when one exists and differs. isdefined reflects only
    /// the main tables.
    /// </summary>
    public static ITableFunction? GetFunction(this ITables tables, ITables? tablesWithUndefinedSymbols, TranslatedQualifiedName name, out bool isdefined)
    {
        var fallbackNameUsed = false;
        var function = tables.GetFunction(name.Name.QualifiedName);
        if (function is null)
        {
            if (name.FallbackName.HasValue)
            {
                if (name.FallbackName.Value != (QualifiedName)name.Name)
                {
                    fallbackNameUsed = true;
                    function = tables.GetFunction(name.FallbackName.Value);
                }
            }
        }
        isdefined = function is not null;
        if (function is null && tablesWithUndefinedSymbols is not null)
        {
            function = tablesWithUndefinedSymbols.GetFunction(name.Name.QualifiedName);
            // The undefined-symbol table gets the fallback name only if the main tables also tried
            // it.
            if (function is null && fallbackNameUsed)
                function = tablesWithUndefinedSymbols.GetFunction(name.FallbackName!.Value);
        }
        return function;
    }
}
