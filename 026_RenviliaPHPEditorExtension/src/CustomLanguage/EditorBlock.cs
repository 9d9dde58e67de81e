/*
 * Mutable, field-only record that IEditorBlocks.GetBlocks returns in arrays for a given source
 * string.
 */
namespace Renvilia.PHP.Editor.Extension.CustomLanguage
{
    public class EditorBlock
    {
        public string Language;
        public int Start;
        public int Length;

        public string Prefix;
        public string Suffix;
    }
}
