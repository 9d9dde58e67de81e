/*
 * Creates a block processor for each project and file, and returns block color entries for a
 * language.
 */
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Editor.Language
{
    public interface IEditorLanguageProvider
    {
        IEditorBlocks CreateBlocksProcessor(IProject project, string filename);

        EditorWordColor[] GetBlockColors(string language);
    }
}
