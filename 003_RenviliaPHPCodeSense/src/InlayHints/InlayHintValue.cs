using System.Diagnostics;

namespace Renvilia.PHP.CodeSense.InlayHints
{
    /// <summary>
    /// Describes a single hint along with its position and exact value. 
    /// </summary>
    [DebuggerDisplay ("{Position}: {Label}")]
    public struct InlayHintValue
    {
        /// <summary>
        /// Display text for the hint.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Position in text corresponding to the hint.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// The feature responsible for generating hint.
        /// </summary>
        public InlayHintsFeatures Feature { get; set; }

        /// <summary>
        /// Tooltip text value.
        /// </summary>
        public string Tooltip { get; set; }
    }
}
