namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Kind of a <see cref="WpfToken"/>; chooses the classification the token is drawn with.
    /// </summary>
    internal enum WpfTokenType
    {
        /// <summary>Plain text, drawn with the default text properties.</summary>
        Text = 0,
        Keyword,
        /// <summary>A name of a function, constant or member.</summary>
        Name,
        TypeName,
        VariableName,
        Comment,
        /// <summary>Documentation text.</summary>
        Doc,
        /// <summary>Inline code in documentation.</summary>
        Code,
    }
}
