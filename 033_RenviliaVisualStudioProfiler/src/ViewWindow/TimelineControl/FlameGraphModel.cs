/*
 * Adapts a loaded cachegrind profile for the flame graph. It turns the root functions into
 * top-level calls carrying their inclusive cost, expands a call site into its child calls,
 * converts cost weights to seconds and reports total memory. Category lookup goes through
 * CategoriesResolver, and a call site is categorised by its callee.
 */
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.VisualStudio.Profiler.Categories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.TimelineControl
{
    public class FlameGraphModel
    {
        public ICachegrindFile File { get; }
        /// <summary>
        /// A null file is rejected here, so the other members can use File without checking it.
        /// </summary>
        public FlameGraphModel(ICachegrindFile file) => File = file ?? throw new ArgumentNullException(nameof(file));
        public CategoriesEnum GetCategory(FnCallSite callsite) => GetCategory(callsite.Callee);
        public CategoriesEnum GetCategory(Fn fn) => CategoriesResolver.GetCategory(fn);

        public IEnumerable<Call<FnCallSite>> GetRootElements()
        {
            // A missing or empty root list gives an empty sequence instead of an error.
            if (File.Roots == null || File.Roots.Count == 0)
            {
                yield break;
            }

            foreach (var fn in File.Roots)
            {
                // Inclusive cost is the self cost plus the cost of each outgoing call: a self cost
                // of 5 with calls costing 10 and 20 gives 35.
                yield return new Call<FnCallSite>(fn, -1, 1, fn.SelfCost + fn.EnumerateCalls(File).Sum(call => call.Cost), fn.SelfMemory);
            }
        }

        public IEnumerable<Call<FnCallSite>> GetChildElements(FnCallSite callsite)
            => callsite.EnumerateCalls(File);

        public IReadOnlyList<Fn> GetAllElements()
            => File.Functions;

        public double ValueToSeconds(long weight)
            => File.TimeToSeconds(weight);

        public long GetMemoryUsage()
            => File.Memory_Bytes();
    }
}
