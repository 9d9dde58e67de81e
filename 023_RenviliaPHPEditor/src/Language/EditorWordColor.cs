/*
 * Plain pair linking a word to a type name, exposed as public mutable fields.
 */
using System;

namespace Renvilia.PHP.Editor.Language
{
    public class EditorWordColor
    {
        public string Word;
        public string Type;

        /// <summary>
        /// Leaves both fields null until they are assigned.
        /// </summary>
        public EditorWordColor() { }
        public EditorWordColor(string word, string type) : this()
        {
            Word = word;
            Type = type;
        }
    }
}
