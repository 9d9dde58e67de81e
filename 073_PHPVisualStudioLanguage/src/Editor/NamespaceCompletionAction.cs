namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// What committing a completion of a name from another namespace inserts.
    /// </summary>
    public enum NamespaceCompletionAction
    {
        /// <summary>Chosen by the context.</summary>
        Auto = 0,
        /// <summary>The short name, and a <c>use</c> of the full name at the top of the file.</summary>
        CompleteWithUse,
        /// <summary>The fully qualified name.</summary>
        CompleteWithFullName,
        /// <summary>The short name alone.</summary>
        InsertNameOnly,
        /// <summary>Names that would need a <c>use</c> are not offered.</summary>
        HideInaccessible,
    }
}
