namespace PHP.VisualStudio.Language.Editor.Structure
{
    /// <summary>
    /// Kind of a <see cref="PhpBlockTag"/> block.
    /// </summary>
    public enum BlockTypes
    {
        /// <summary>A statement block (<c>if</c>, loops, <c>switch</c>, ...).</summary>
        Code,
        Comment,
        DocComment,
        /// <summary>A class, interface, trait or enum.</summary>
        Class,
        /// <summary>A function or a method.</summary>
        Function,
        Namespace,
        /// <summary>A <c>#region</c> ... <c>#endregion</c> comment pair.</summary>
        Region,
        /// <summary>A <c>&lt;?php ... ?&gt;</c> script block.</summary>
        ScriptBlock,
        /// <summary>A trait use with adaptations.</summary>
        TraitUse,
        /// <summary>
        /// A block of a template language (Twig) outlined in its template.
        /// </summary>
        inline,
    }
}
