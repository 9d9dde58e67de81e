using Renvilia.PHP.Profiler.Cachegrind.Collections;
using System.Collections.Generic;

#nullable enable

namespace Renvilia.PHP.Profiler.Cachegrind.Model
{
    /// <summary>
    /// A model representing Cachegrind file as introduced at https://valgrind.org/docs/manual/cl-format.html.
    /// </summary>
    public interface ICachegrindFile : ILinkedItemContainer<Call<FnCallSite>>, ILinkedItemContainer<FnCallSite>
    {
        /// <summary>
        /// Path to the profiled file.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Gets optional mapping between headers and values like <c>version:</c> or <c>pid:</c>.
        /// </summary>
        bool TryGetHeader(string header, out string value);

        /// <summary>
        /// List of events as represented by Cachegrind file <c>event:</c> header.
        /// </summary>
        string[] Events { get; } // LINQ-ed Split of TryGetHeader("events", out string events)

        /// <summary>
        /// All functions listed in Cachegrind file within &quot;fn&quot; positions.
        /// </summary>
        IReadOnlyList<Fn> Functions { get; }

        /// <summary>
        /// Callsites to <c>{main}</c> function.
        /// </summary>
        IReadOnlyList<FnCallSite> Roots { get; }
    }
}

#nullable disable
