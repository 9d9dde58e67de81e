using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.VisualStudio.Profiler.Categories;
using Renvilia.VisualStudio.Profiler.Presentation;
using Renvilia.VisualStudio.Profiler.ViewWindow.TimelineControl;

namespace Renvilia.VisualStudio.Profiler.ViewWindow
{
    /// <summary>
    /// Adapts a loaded cachegrind file to the flame graph view; node objects handed back by the
    /// view are the FnCallSite instances this model created.
    /// </summary>
    class CachegrindFlameGraphModel
    {
        readonly ICachegrindFile _file;

        public CachegrindFlameGraphModel(ICachegrindFile file)
        {
            // Every other member reads the file, so it is required up front.
            _file = file ?? throw new ArgumentNullException(nameof(file));
        }

        static FlameGraphElement ToElement(FnCallSite node, long weight)
        {
            return new FlameGraphElement()
            {
                Node = node,
                Category = CategoriesResolver.GetCategory(node.Callee),
                Weight = weight,
                Memory = node.SelfMemory,
            };
        }

        /// <summary>
        /// Gets root nodes of the flame graph.
        /// </summary>
        public IEnumerable<FlameGraphElement> GetRootElements()
        {
            // A root's weight is its self cost plus the cost of every outgoing call; a root with
            // no calls weighs just its self cost.
            return _file.Roots.Select(x => ToElement(x, x.SelfCost + x.EnumerateCalls(_file).Sum(call => call.Cost)));
        }

        /// <summary>
        /// Gets children of a specified node.
        /// </summary>
        public IEnumerable<FlameGraphElement> GetChildElements(object node)
        {
            // A child is weighted by the cost of that particular call, not by the callee's total,
            // so a function called from several places splits its weight.
            return ((FnCallSite)node).EnumerateCalls(_file).Select(x => ToElement(x.Callee, x.Cost));
        }

        /// <summary>
        /// Gets text representation of a node.
        /// </summary>
        public string GetLabel(object node)
        {
            return Labels.GetFullLabel((FnCallSite)node);
        }

        /// <summary>
        /// Gets the time in seconds of given weight.
        /// </summary>
        public double ValueToSeconds(long weight)
        {
            return _file.TimeToSeconds(weight);
        }

        /// <summary>
        /// Gets the total memory usage of the file.
        /// </summary>
        public long GetMemoryUsage()
        {
            return _file.Memory_Bytes();
        }
    }
}
