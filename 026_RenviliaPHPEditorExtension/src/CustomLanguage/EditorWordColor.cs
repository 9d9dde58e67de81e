/*
 * Mutable, field-only pair of strings that IEditorClassifier.GetColors returns in arrays.
 */
using System;

namespace Renvilia.PHP.Editor.Extension.CustomLanguage
{
    public class EditorWordColor
    {
        public string Word;

        public string Type;
    }
}
