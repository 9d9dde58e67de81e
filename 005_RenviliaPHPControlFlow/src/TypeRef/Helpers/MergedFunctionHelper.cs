/*
 * Narrows a set of function overloads to the one that fits a call, using three stages in order:
 * argument count, target platform, then rough argument type checks. It returns as soon as exactly
 * one candidate remains. If several remain but at least one was filtered out, they are merged into
 * a single function entry. Otherwise it reports failure with a null result. Stages that empty the
 * candidate list restart from the full overload set.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers;

/// <summary>
/// Additional functions on <see cref="MergedFunction"/>.
/// </summary>
public static class MergedFunctionHelper
{
    /// <summary>
    /// For given list of <see cref="ITableFunction"/> filter out those that are not valid in given call context.
    /// </summary>
    /// <param name="overloads"></param>
    /// <param name="id"></param>
    /// <param name="callsignature"></param>
    /// <param name="appliable"></param>
    /// <returns>Whether the overload was resolved.</returns>
    public static bool TrySelectBestOverload(IReadOnlyList<ITableFunction> overloads, PhpEnvironmentId id, CallSignature callsignature, ITypeRefContext? ctxOptional, out ITableFunction appliable)
    {
        // prepare the list:
        List<ITableFunction> list;

        // The list is pooled and returned when the scope ends, which is why the merge below copies
        // it with ToArray first.
        using (var scope = ListPool<ITableFunction>.Scoped(out list))
        {
            // By parameter count
            if (!callsignature.IsCallableConvert)
            {
                // An overload is kept when the argument count lies between its required and total
                // parameter counts. For example, 2 arguments keep an overload with 1 required of
                // 3, but drop one with 3 required.
                int pcount = callsignature.Parameters.GetParamsCount();
                for (int i = 0; i < overloads.Count; i++)
                {
                    var x = overloads[i];
                    if (x.RequiredParamsCount <= pcount && x.ParamsCount >= pcount)
                        list.Add(x);
                }
                
                if (list.Count == 1)
                {
                    // good, we have found the best overload, no further check needed
                    appliable = list[0];
                    return true;
                }
            }

            // Reached when the count stage was skipped for a callable conversion or rejected
            // everything; all overloads are reconsidered.
            if (list.Count == 0)
            {
                list.AddRange(overloads);
            }

            // By target platform
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] is INodePlatform p && p.CheckTargetPlatform(ref id, out _, out _) == TargetPlatformResult.Failed)
                {
                    list.RemoveAt(i);
                }
            }

            if (list.Count == 1)
            {
                appliable = list[0];
                return true;
            }

            // By parameter compatibility
            if (!callsignature.IsEmpty && !callsignature.IsCallableConvert)
            {
                // If the platform stage removed everything, every overload is checked here
                // instead.
                if (list.Count == 0) list.AddRange(overloads); // no more overloads, consider all

                for (int li = list.Count - 1; li >= 0; li--)
                {
                    bool isok = true;
                    var f = list[li];
                    for (int i = 0; i < callsignature.Parameters.Length && isok; i++)
                    {
                        // Positional arguments map to the parameter at the same index. A named
                        // argument is remapped by name, and an unknown name rejects the overload.
                        int index = i;
                        var ap = callsignature.Parameters[i];

                        // Arguments without an expression are not checked.
                        if (ap.Expression != null)
                        {
                            if (ap.IsNamedArgument)
                            {
                                if (f.TryGetParamByName(ap.Name!.Value.Name.Value, out index) == false)
                                {
                                    // not compatible
                                    isok = false;
                                    break;
                                }
                            }

                            // A fresh context is created for each argument so that the
                            // expected-type mask can be inspected on its own.
                            var ctx = new TypeRefContext();
                            var expected_type = f.GetExpectedParamType(ctx, index);
                            // Only a single concrete expected type is tested, and only two
                            // mismatches reject: a string literal for an array parameter, or an
                            // array expression for a string parameter.
                            if (!expected_type.IsVoidOrAnyType && expected_type.IsSingleType)
                            {                                
                                if (ctx.IsArray(expected_type) && ap.Expression is StringLiteral)
                                {
                                    isok = false;
                                    break;
                                }
                                if (ctx.IsString(expected_type) && ap.Expression is ArrayEx)
                                {
                                    isok = false;
                                    break;
                                }
                            }
                        }
                    }

                    if (!isok)
                    {
                        list.RemoveAt(li);
                    }
                }

                if (list.Count == 1)
                {
                    appliable = list[0];
                    return true;
                }
            }

            // Partial result
            if (list.Count > 1 && list.Count < overloads.Count)
            {
                appliable = MergedTableNode<MergedFunction, ITableFunction>.Merge(list.ToArray());
                return true;
            }
        }

        appliable = null;
        return false;
    }
}
