/*
 * Mutable record for one language block inside source text: the language name, a start offset and
 * length, and prefix and suffix strings.
 */
namespace Renvilia.PHP.Editor.Language
{
    public class EditorBlock
    {
        public string Language;

        public int Start;
        public int Length;

        public string Prefix;
        public string Suffix;

        public EditorBlock() { }
        /// <summary>
        /// Fields are copied as given; neither constructor checks offsets, lengths or nulls.
        /// </summary>
        public EditorBlock(string language, int start, int length, string prefix, string suffix)
            : this()
        {
            Language = language;
            this.Start = start;
            this.Length = length;
            Prefix = prefix;
            Suffix = suffix;
        }
    }
}
