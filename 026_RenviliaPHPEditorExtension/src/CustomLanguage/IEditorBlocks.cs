namespace Renvilia.PHP.Editor.Extension.CustomLanguage
{
    /// <summary>
    /// Implemented by add-ons; the editor calls GetBlocks during its background parse task, when a
    /// keyword returned by GetTriggers appears.
    /// </summary>
    public interface IEditorBlocks
    {
        /// <summary>
        /// (visual editor background parse task) parses blocks within the code and colorize them
        /// </summary>
        EditorBlock[] GetBlocks(string source);

        /// <summary>
        /// The keywords on which to trigger the <see cref="GetBlocks(string)"/> method.
        /// </summary>
        string[] GetTriggers();
    }
}
