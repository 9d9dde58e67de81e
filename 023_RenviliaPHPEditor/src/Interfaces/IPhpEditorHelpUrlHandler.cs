/*
 * Maps an untyped node object to the help URL string for it.
 */
namespace Renvilia.PHP.Editor.Interfaces
{
    public interface IPhpEditorHelpUrlHandler
    {
        string GetHelpUrl(object node);
    }
}
