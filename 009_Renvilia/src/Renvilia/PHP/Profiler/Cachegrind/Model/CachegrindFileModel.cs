using Renvilia.PHP.Profiler.Cachegrind.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Profiler.Cachegrind.Model
{
    /// <summary>
    /// A class representing Cachegrind file data.
    /// </summary>
    internal class CachegrindFileModel : ICachegrindFile
    {
        /// <summary>
        /// All functions listed in Cachegrind file.
        /// </summary>
        public IReadOnlyList<Fn> Functions { get; }

        /// <summary>
        /// Callsites to <c>{main}</c> function.
        /// </summary>
        public IReadOnlyList<FnCallSite> Roots { get; }

        /// <summary>
        /// Path to the profiled file.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Mapping between headers like <c>version:</c> or <c>pid:</c> and recorded values.
        /// </summary>
        private readonly Dictionary<string, string> _headers;

        bool ICachegrindFile.TryGetHeader(string header, out string value) => _headers.TryGetValue(header, out value);

        private readonly LinkedItemContainer<Call<FnCallSite>> _list_call_fncallsite;
        readonly LinkedItemContainer<FnCallSite> _list_fncallsite;

        internal CachegrindFileModel(
            string path, IEnumerable<Fn> callsites, IEnumerable<FnCallSite> roots,
            Dictionary<string, string> headers,
            LinkedItemContainer<Call<FnCallSite>> list_call_fncallsite, LinkedItemContainer<FnCallSite> list_fncallsite)
        {
            // Parse(string, IEnumerable<string>) passes null through, so a null name fails here.
            this.Path = path ?? throw new ArgumentNullException(nameof(path));
            // The parameter named callsites holds the functions, in dictionary order.
            this.Functions = callsites.ToArray();
            // Roots are the callsites that were never consumed as callees of another callsite.
            this.Roots = roots.ToArray();
            _headers = headers ?? throw new ArgumentNullException(nameof(headers));
            // Event names are split on spaces; empty entries from repeated spaces are removed.
            _events = headers.TryGetValue("events", out var events) ? events.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();

            _list_call_fncallsite = list_call_fncallsite;
            _list_fncallsite = list_fncallsite;
        }

        /// <summary>
        /// List of events as represented by Cachegrind file <c>event:</c> header.
        /// </summary>
        private readonly string[] _events;

        /// <summary>
        /// The array is shared, not copied, so a caller that changes it changes the model.
        /// </summary>
        string[] ICachegrindFile.Events => _events;

        /// <summary>
        /// Enumerate the list created by <see cref="LinkedItemContainer{T}"/>.
        /// </summary>
        IEnumerable<Call<FnCallSite>> ILinkedItemContainer<Call<FnCallSite>>.Enumerate(int head_index) => _list_call_fncallsite.Enumerate(head_index);

        /// <summary>
        /// Enumerate the list created by <see cref="LinkedItemContainer{T}"/>.
        /// </summary>
        IEnumerable<FnCallSite> ILinkedItemContainer<FnCallSite>.Enumerate(int head_index) => _list_fncallsite.Enumerate(head_index);
    }
}
