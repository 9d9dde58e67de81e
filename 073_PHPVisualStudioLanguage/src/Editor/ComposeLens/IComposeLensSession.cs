using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    /// <summary>
    /// The AI code suggestion shown inline in one view, as the command handler drives it.
    /// </summary>
    internal interface IComposeLensSession
    {
        /// <summary>Whether a suggestion is shown and selected.</summary>
        bool IsActive { get; }

        /// <summary>Where the suggestion starts in the current snapshot, if there is one.</summary>
        SnapshotPoint? Position { get; }

        /// <summary>
        /// Called before the view processes the typed character.
        /// Returns whether the character was consumed.
        /// </summary>
        bool HandleTypeChar(char ch);

        /// <summary>Hides the suggestion.</summary>
        void Dismiss();

        /// <summary>Inserts the selected suggestion; returns whether anything was inserted.</summary>
        bool Commit();
    }
}
