using PHP.VisualStudio.Language.Nodes;
using System;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Section of LSP CodeAction.
    /// </summary>
    public struct CodeActionInfo : IEquatable<CodeActionInfo>
    {
        /// <summary>
        /// Identification of action, used in <see cref="CodeAction"/> class name.
        /// </summary>
        public readonly string Id;

        /// <summary>
        /// Convention name of the action, used in LSP client configuration.
        /// </summary>
        public readonly string ConventionName;

        /// <summary>
        /// Description of the action used in UI.
        /// </summary>
        public string Description;

        /// <summary>
        /// Represents the kind of the action.
        /// </summary>
        public readonly CodeActionType Type;

        /// <summary>
        /// Defines if the code action is preferred.
        /// The preferred action is returned when multiple choices are available.
        /// </summary>
        public readonly bool IsPreferred;

        /// <summary>
        /// The action may change what the code does, so it is not applied without the user's consent
        /// (not a quick fix, not a hint).
        /// </summary>
        public readonly bool IsUnsafe;

        public CodeActionInfo(string id, CodeActionType type = CodeActionType.Refactor, bool preferred = false, bool @unsafe = false)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Type = type;
            IsPreferred = preferred;
            IsUnsafe = @unsafe;
            // Computed once from id, so every instance with the same Id has the same
            // ConventionName.
            ConventionName = "php_" + id.ToSnakeCase();
            // Stays null until WithDescription sets it.
            Description = null;
        }

        public CodeActionInfo WithDescription(string desc)
        {
            // The struct is copied, so the original keeps its Description and only the returned
            // value carries the new one.
            var copy = this;
            copy.Description = desc;
            return copy;
        }

        #region IEquatable<CodeActionInfo>

        /// <summary>
        /// default(CodeActionInfo) skips the constructor and leaves Id null, so it hashes to 0.
        /// Hashing only Id keeps equal instances with equal hashes.
        /// </summary>
        public override int GetHashCode() => Id?.GetHashCode() ?? 0;

        public override bool Equals(object obj) => obj is CodeActionInfo && Equals((CodeActionInfo)obj);

        /// <summary>
        /// Gets value indicating whether two instances of <see cref="CodeActionInfo"/> class are equal.
        /// </summary>
        /// <param name="other">The other instance to compare to.</param>
        /// <returns>Value indicating whether two instances are equal.</returns>
        /// <remarks>Checks only <see cref="Id"/>.</remarks>
        public bool Equals(CodeActionInfo other) => Id == other.Id;
        /// <summary>
        /// Compares only Id, so instances differing in Description, Type or IsPreferred are still
        /// equal.
        /// </summary>
        public static bool operator ==(CodeActionInfo a, CodeActionInfo b) => a.Equals(b);
        public static bool operator !=(CodeActionInfo a, CodeActionInfo b) => !a.Equals(b);

        #endregion
    }
}
