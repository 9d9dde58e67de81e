/*
 * Holds presentation rules shared by the profiler views: a text filter that decides whether a
 * function is shown, and a factory that turns the sorted column and direction into a comparison of
 * function models. The filter looks for a case-insensitive substring in the function's name or
 * path. The comparer picks one ascending comparison per column and negates it for descending
 * order.
 */
using System;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.VisualStudio.Profiler.ViewWindow;
using Renvilia.VisualStudio.Profiler.ViewWindow.DetailsControl;
using FunctionsControl = Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl;

namespace Renvilia.VisualStudio.Profiler.Presentation
{
    /// <summary>
    /// Application level semantics.
    /// </summary>
    static class Semantics
    {
        /// <summary>
        /// Gets value indicating whether the function matches given filter predicate applied over profilign data. Comparison is case insensitive.
        /// </summary>
        public static bool IsFilterMatch(this Fn fn, string filter)
        {
            // A null function or an empty filter counts as a match, so an empty filter shows
            // everything; otherwise filter "db" matches a name or path containing "DB", "Db" or
            // "db".
            return fn == null ||
                    string.IsNullOrEmpty(filter) ||
                    fn.Name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                    fn.Path.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Gets comparer of function node in list and respects sorting on UI.
        /// </summary>
        public static Comparison<FnModel> GetComparer(FunctionsControl.FunctionsColumn col, bool desc)
        {
            Comparison<FnModel> asc = null;
            switch (col)
            {
                case FunctionsControl.FunctionsColumn.Name:
                    asc = (a, b) => StringComparer.InvariantCultureIgnoreCase.Compare(a.Node.Name, b.Node.Name);
                    break;
                case FunctionsControl.FunctionsColumn.Called:
                    asc = (a, b) => a.Node.CallCount - b.Node.CallCount;
                    break;
                case FunctionsControl.FunctionsColumn.Time:
                    // Second differences are scaled by 100000 before truncation to int, so entries
                    // 0.00003 s apart compare as 3 rather than 0, while differences under 0.00001
                    // s compare as equal.
                    asc = (a, b) => (int)((a.Seconds - b.Seconds) * 100000);
                    break;
                case FunctionsControl.FunctionsColumn.SelfTime:
                    asc = (a, b) => (int)(a.Node.SelfCost - b.Node.SelfCost);
                    break;
                case FunctionsControl.FunctionsColumn.SelfMem:
                    asc = (a, b) => (int)(a.Node.SelfMemory - b.Node.SelfMemory);
                    break;
                case FunctionsControl.FunctionsColumn.Path:
                    asc = (a, b) => StringComparer.InvariantCultureIgnoreCase.Compare(a.Node.Path, b.Node.Path);
                    break;
                default:
                    // Unrecognized columns compare every pair as equal, so no column ordering is
                    // applied.
                    asc = (a, b) => 0;
                    break;
            }

            // Descending order reuses the ascending comparison and flips its sign, so equal items
            // (0) stay equal.
            return desc ? new Comparison<FnModel>((a, b) => -asc(a, b)) : asc;
        }
    }
}
