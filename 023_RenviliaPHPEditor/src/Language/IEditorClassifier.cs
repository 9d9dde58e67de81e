/*
 * Returns the word and type color entries for a named classifier.
 */
namespace Renvilia.PHP.Editor.Language
{
    public interface IEditorClassifier
    {
        EditorWordColor[] GetColors(string classifier);
    }
}
