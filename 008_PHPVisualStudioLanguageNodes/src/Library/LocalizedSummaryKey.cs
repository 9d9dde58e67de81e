using System;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Identifies the summary of a library symbol in one language.
    /// </summary>
    public readonly struct LocalizedSummaryKey : IEquatable<LocalizedSummaryKey>
    {
        /// <summary>Full name of the symbol (<c>strlen</c>, <c>ArrayObject::count</c>).</summary>
        public string Name { get; }

        /// <summary>Language code of the summary (<c>en</c>, <c>de</c>).</summary>
        public string Language { get; }

        public LocalizedSummaryKey(string name, string language)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Language = language ?? throw new ArgumentNullException(nameof(language));
        }

        public bool Equals(LocalizedSummaryKey other) =>
            string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Language, other.Language, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is LocalizedSummaryKey k && Equals(k);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Language ?? string.Empty);
    }
}
