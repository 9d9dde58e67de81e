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
    };
}
