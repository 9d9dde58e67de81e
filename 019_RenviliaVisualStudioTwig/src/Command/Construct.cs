using System;
using Renvilia.VisualStudio.Twig.Common;

namespace Renvilia.VisualStudio.Twig.Command
{
    /// <summary>
    /// Construct brace structs to be inserted after opening braces `{%` for intellisense
    /// </summary>
    struct Construct
    {
        /// <summary>
        /// Keyword tint for the construct
        /// </summary>
        public readonly string Keyword;

        /// <summary>
        /// Starting string that needs to be typed for construct (without keyword)
        /// </summary>
        public readonly string Params;

        /// <summary>
        /// Ending string indicating the conclusion for the construct
        /// </summary>
        public readonly string End;

        /// <summary>
        /// Complete string that is inserted and ignored when the user is typing
        /// </summary>
        public readonly string Complete;

        /// <summary>
        /// Caret offset from the current position to the first "enter by the user" position
        /// </summary>
        public readonly int CaretOffset;

        /// <summary>
        /// The keyword must not be null or empty and the parameters must not be null; end may be
        /// empty.
        /// </summary>
        public Construct(string construct, string parameters, string end, int caretOffset = 0)
        {
            EngineUtils.ThrowIf(String.IsNullOrEmpty(construct), nameof(construct));
            EngineUtils.ThrowIfNull(parameters, nameof(parameters));

            Keyword = construct;
            Params = parameters;
            // An empty end gives no closing tag; "endif" becomes "{% endif %}".
            End = String.IsNullOrEmpty(end) ? String.Empty : "{% " + end + " %}";
            // Example: parameters " x" and end "endif" give " x %}{% endif %}".
            Complete = Params + " %}" + End;
            CaretOffset = caretOffset;
        }

        public bool IsCompatible(string name)
        {
            // Null or empty names never match, and matching ignores case.
            return !String.IsNullOrEmpty(name) && Keyword.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
