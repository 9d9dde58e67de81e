namespace Renvilia.PHP.Editor.Extension.CustomLanguage
{
    /// <summary>
    /// Classifier of words.
    /// </summary>
    public interface IEditorClassifier
    {
        /// <summary>
        /// classification (WordColors)
        /// </summary>
        EditorWordColor[] GetColors(string classifier);
    }
}
