/*
 * Splits source text into language blocks and reports the block trigger strings.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.Editor.Language
{
    public interface IEditorBlocks
    {
        IEnumerable<EditorBlock> GetBlocks(string source);

        string[] GetTriggers();
    }
}
