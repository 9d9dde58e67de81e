using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    internal static class InertBufferUtils
    {
        #region HtmlContentTypes

        /// <summary>
        /// Content type name for inert text regions.
        /// </summary>
        public static string InertContentTypeName { get { return "inert"; } }

        #endregion

        #region INERT Blocks

        // Must exclude the HTML-close->PHP-open or this.Classifier will not classify that HTML block.
        //
        // We can safely create an "inert" block that encompasses (at least) the '<?php open, end, and possibly both.
        //
        // In the one edge case that we cannot create such an inert block, we can classify the text between as
        // ContentType PHP.
        public const string INERTSTRING = "\n<!-- EXTERNAL PHP INERT -->\n";

        /// <summary>Number of modified span chars (positions) - physical length of the text insert (keep both sides!)</summary>
        public static int InertSpanLength { get { return INERTSTRING.Length; } }

        #endregion
    }
}
