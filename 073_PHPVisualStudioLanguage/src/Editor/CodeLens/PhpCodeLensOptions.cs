using Microsoft.VisualStudio.Text.Editor;
using System;

namespace PHP.VisualStudio.Language.Editor.CodeLens
{
    /// <summary>
    /// Reads the editor-wide CodeLens setting instead of defining a separate one, so a single
    /// switch covers this editor as well.
    /// </summary>
    internal static class PhpCodeLensOptions
    {
        /// <summary>
        /// The key for enabling/disabling CodeLens support.
        /// </summary>
        public static string IsCodeLensEnabledOptionId => "IsCodeLensEnabled";

        /// <summary>
        /// The option key for enabling/disabling CodeLens support.
        /// </summary>
        /// <remarks>The value is copied from "Microsoft.VisualStudio.Language.Intellisense.CodeLensOptions.IsCodeLensEnabledOptionKey"
        /// so user does not have to change any settings just because this already exists in VS>= 16.9 or newer.</remarks>
        public static EditorOptionKey<bool> IsCodeLensEnabledOptionKey { get; } = new EditorOptionKey<bool>(IsCodeLensEnabledOptionId);

        /// <summary>
        /// Determines whether CodeLens should be enabled based on the given option.
        /// </summary>
        public static bool IsCodeLensEnabled(IEditorOptions options)
        {
            // Reads the current value on every call; nothing is cached.
            return options.GetOptionValue(IsCodeLensEnabledOptionKey);
        }

        public static bool IsOptionsAffected(EditorOptionChangedEventArgs e)
        {
            // Compares the option id by exact ordinal match, so ids that differ only in case are
            // treated as other options.
            return string.Equals(e.OptionId, IsCodeLensEnabledOptionId, StringComparison.Ordinal);
        }
    }
}
