using Renvilia.PHP.Profiler.Cachegrind.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Profiler.Cachegrind.Model
{
    /// <summary>
    /// Represents single &quot;<c>fn</c>&quot; entry within the Cachegrind file.
    /// </summary>
    public class Fn
    {
        /// <summary>
        /// Path to source file where this function is implemented.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Name of the function.
        /// </summary>
        public string Name { get; }

        ///<summary>The source file line number where the function is declared.</summary>
        public int Line { get; }

        ///<summary>Gets value indicating the function is <c>php:internal</c> code.</summary>
        public bool IsPhpInternal => Path == Facts.php_internal;

        /// <summary>
        /// How many times the function was called.
        /// </summary>
        public int CallCount { get; internal set; }

        /// <summary>
        /// Summed across every callsite of this function.
        /// </summary>
        public long SelfCost { get; internal set; }

        /// <summary>
        /// Summed across every callsite of this function.
        /// </summary>
        public long SelfMemory { get; internal set; }

        /// <summary>
        /// Gets calls to other functions (callees).
        /// In other words the cost of this function, spent on callees.
        /// </summary>
        /// <returns>Cost attributed to the callees.</returns>
        public IEnumerable<Call<Fn>> EnumerateCalls(ICachegrindFile model)
        {
            // Each call is lifted from callsite level to function level, so calls from different
            // callsites of this function are listed separately and not merged.
            return from callsite in EnumerateCallSites(model)
                   from call in callsite.EnumerateCalls(model)
                   select new Call<Fn>(call.Callee.Callee, call.Line, call.CallCount, call.Cost, call.Memory);
        }

        /// <summary>
        /// Get all call sites using this function.
        /// For each call site get all calls (attributed cost)
        /// Returns cost of this function attributed to callee functions
        /// </summary>
        public IEnumerable<FnCallSite> EnumerateCallSites(ICachegrindFile model)
        {
            // The model is the container that owns the list indexes; a model from another parse
            // gives wrong or out-of-range results.
            return ((ILinkedItemContainer<FnCallSite>)model).Enumerate(_callsites_list_head);
        }

        public bool HasCalls(ICachegrindFile model)
        {
            return EnumerateCallSites(model).Any(x => x.HasCalls);
        }

        /// <summary>For UI non-related purposes.</summary>
        public override string ToString() => Name;

        internal int _callsites_list_head = -1; // list of callsites instances pointing to this function

        /// <summary>
        /// A single function that appears in several files under the same name maps to one Fn, with
        /// the path and line of its first appearance.
        /// </summary>
        internal Fn(string Path, string name, int Line) => (this.Path, Name, this.Line) = (Path, name, Line);
    }
}
