using System;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Flags that can be combined; Default enables caret matching while ignoring whitespace.
    /// </summary>
    [Flags]
    public enum MatchMode 
    {
        MouseMode = 1,
		CaretMode = 2,
        IgnoreWhitespace = 4,

		CompletionMode = 8,

		/// <summary>
		/// Default modes.
		/// </summary>
        Default = CaretMode | IgnoreWhitespace,

        /// <summary>
        /// The name of the called function at its exact position (signature help, named arguments).
        /// </summary>
        CallableName = MouseMode,
        MatchHierarchy = MouseMode,

        /// <summary>
        /// A file path: the portion at the caret when completing, or the whole path.
        /// </summary>
        NodeNameInside = CompletionMode,
        FileNameOnly = CaretMode,
        /// <summary>
        /// Names the editor (073) uses for the modes above: caret matching for navigation and
        /// peek, the called name for signature help and F1, completion matching for completion.
        /// </summary>
        EnclosingOrPrevious = CaretMode,
        PositionInclusive = IgnoreWhitespace,
        NodeStartToNodeEnd = Default,
        NameOrVariable = Default,
        /// <summary>
        /// Names the language server (052) uses: the name under the mouse for hover, the caret
        /// position for navigation.
        /// </summary>
        NameMatch = MouseMode,
        PointAndCallback = Default,
        MethodCall = CallableName,
        StrictMatch = IgnoreWhitespace,
        Accurate = CallableName,
        DefaultExtended = Default | CompletionMode,
    };
}
