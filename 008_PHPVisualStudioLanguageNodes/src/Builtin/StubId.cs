#nullable enable

using System;

using System.Diagnostics;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// Represents a library stub.
    /// </summary>
    [DebuggerDisplay("{name,nq}@{version,nq}")]
    public struct StubId : IEquatable<StubId>
    {
        /// <summary>Package name.</summary>
        public string? name { get; set; }

        /// <summary>Version.</summary>
        public string? version { get; set; }

        /// <summary>
        /// Gets file name in format {name}.{version}.json.gz or just {name}.json.gz if version is empty.
        /// </summary>
        public string ToJsonGzFileName() => string.IsNullOrEmpty(version) ? $"{name}.json.gz" : $"{name}.{version}.json.gz";

        /// <inheritdoc/>
        public bool Equals(StubId other) => name == other.name && version == other.version;

        /// <inheritdoc/>
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(name ?? string.Empty) ^ StringComparer.Ordinal.GetHashCode(version ?? string.Empty);
    }

    /// <summary>
    /// Element of the server's get response pairing a stub id with its JSON text.
    /// </summary>
    internal struct StubContent
    {
        public StubId stub { get; set; }
        public string content { get; set; }
    }
}
