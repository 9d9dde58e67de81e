using Renvilia.PHP.Profiler.Cachegrind.Collections;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Profiler.Cachegrind.Model
{
    /// <summary>
    /// Represents single &quot;<c>cfn</c>&quot; entry within the Cachegrind file.
    /// </summary>
    public class FnCallSite
    {
        /// <summary>
        /// The function which is being called.
        /// </summary>
        public Fn Callee { get; }

        /// <summary>
        /// Gets enumeration of calls from this function.
        /// Returns cost attributed to the callees.
        /// </summary>
        public IEnumerable<Call<FnCallSite>> EnumerateCalls(ICachegrindFile model)
        {
            return ((ILinkedItemContainer<Call<FnCallSite>>)model).Enumerate(this._calls_list_head);
        }

        /// <summary>
        /// -1 is the end-of-chain index used by LinkedItemContainer.
        /// </summary>
        public bool HasCalls => this._calls_list_head != -1;

        ///<summary>Function name of the callsite, alias for <see cref="Callee"/>'s <see cref="Fn.Name"/>.</summary>
        public string Name => Callee.Name;

        /// <summary>
        /// For UI non-related purposes.
        /// </summary>
        public long SelfCost { get; private set; }

        /// <summary>
        /// For UI non-related purposes.
        /// </summary>
        public long SelfMemory { get; internal set; }

        /// <summary>For UI non-related purposes.</summary>
        public override string ToString() => Name;

        internal int _calls_list_head = -1; // list of <see cref="Call{FnCallSite}"/> instances pointing to this instance

        internal FnCallSite(Fn callee, long selfcost, long selfmem)
        {
            this.Callee = callee ?? throw new ArgumentNullException(nameof(callee));
            this.SelfCost = selfcost;
            this.SelfMemory = selfmem;
        }
    }
}
