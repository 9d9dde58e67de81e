using System;

namespace Renvilia.PHP.Blade
{
    /// <summary>
    /// Defines type/meaning of semantic token.
    /// </summary>
    public enum BladeTokenType
    {
        /// <summary>
        /// End of file.
        /// </summary>
        EOL = 0,

        /// <summary>
        /// Block of HTML.
        /// </summary>
        HTML = 1,

        /// <summary>
        /// 'Opening tag`, `closing tag` or `unput tag`char in general html text.
        /// </summary>
        Tag = 2,

        /// <summary>
        /// The directive `@char`.
        /// </summary>
        At = 3,

        /// <summary>
        /// The directive `attribute`.
        /// </summary>
        Attribute = 4,

        /// <summary>
        /// Open and close kinds share one high bit per construct, and the low bits tell them apart.
        /// For example, TextOpen is 8 and TextClose is 9.
        /// </summary>
        TextOpen = 1 << 3,
        TextClose = 1 << 3 | 1,

        EscapedTextOpen = 1 << 4,
        EscapedTextClose = 1 << 4 | 1,

        RawTextOpen = 1 << 5,
        RawTextClose = 1 << 5 | 1,

        ContentTextOpen = 1 << 6,
        /// <summary>
        /// Content text has no close kind of its own. Its closing token is reported as TextClose,
        /// which is 9.
        /// </summary>
        ContentTextClose = TextClose,

        CommentOpen = 1 << 7,
        CommentClose = 1 << 7 | 1,

        PhpOpen = 1 << 8,
        /// <summary>
        /// PhpClose sets the two low bits (1 &lt;&lt; 8 | 3), so its value is 259, while the other
        /// closers add only 1.
        /// </summary>
        PhpClose = 1 << 8 | 3,
    }
}
