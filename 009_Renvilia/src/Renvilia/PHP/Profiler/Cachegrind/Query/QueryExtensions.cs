/*
 * Query helpers over a parsed profile that search functions by name, find calls into a function,
 * and walk the call graph depth-first from the root call sites. Calls are read through each
 * function's call sites from the model's linked lists, so every query needs the same model the
 * functions came from.
 */
using Renvilia.PHP.Profiler.Cachegrind.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Profiler.Cachegrind.Query
{
    /// <summary>
    /// Receives the caller (null at a root), the call edge (default at a root) and the function
    /// reached; returning false skips that function's callees.
    /// </summary>
    public delegate bool DfsCallback(Fn caller, Call<Fn> call, Fn fn);

    /// <summary>
    /// Various LINQ queries.
    /// </summary>
    public static class QueryExtensions
    {
        /// <summary>
        /// Selects functions having the <paramref name="query"/> in their name.
        /// </summary>
        public static IEnumerable<Fn> SelectFunctions(this ICachegrindFile model, string query = "")
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // A null or empty query returns every function; otherwise names are matched as
            // case-insensitive substrings.
            return string.IsNullOrEmpty(query)
                ? model.Functions
                : Enumerable.Where(model.Functions, fn => fn.Name.IndexOf(query, StringComparison.InvariantCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Selects calls into given function.
        /// </summary>
        public static IEnumerable<(Fn, Call<Fn> callers)> SelectCallsTo(this ICachegrindFile model, Fn callee)
        {
            // This is an iterator, so a null model throws only when enumeration starts, not at the
            // call.
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (callee == null) yield break;

            foreach (var fn in model.Functions)
            {
                foreach (var call in fn.EnumerateCalls(model))
                {
                    // Matching is by reference, so only an Fn from this same model can match.
                    if (object.ReferenceEquals(call.Callee, callee))
                    {
                        yield return (fn, call);
                    }
                }
            }
        }

        public static void DepthFirstSearch(this ICachegrindFile model, DfsCallback callback)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            foreach (var callsite in model.Roots)
            {
                // Each root gets its own fresh call stack set.
                DepthFirstSearch(model, callback, new HashSet<Fn>(), null, default(Call<Fn>), callsite.Callee);
            }
        }

        static void DepthFirstSearch(ICachegrindFile model, DfsCallback callback, HashSet<Fn> callstack, Fn caller, Call<Fn> call, Fn fn)
        {
            // A function already on the current path is skipped, which stops recursion cycles from
            // looping forever.
            if (callstack.Add(fn))
            {
                if (callback(caller, call, fn))
                {
                    foreach (var c in fn.EnumerateCalls(model))
                    {
                        DepthFirstSearch(model, callback, callstack, fn, c, c.Callee);
                    }
                }

                // Removing the function after its subtree lets it be visited again when reached
                // along another path.
                callstack.Remove(fn);
            }
        }
    }
}
