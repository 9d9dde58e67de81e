/*
 * Maps an untyped node object to the tooltip text shown for it.
 */
namespace Renvilia.PHP.Editor.Interfaces
{
    public interface IPhpEditorToolTipHandler
    {
        string GetToolTip(object node);
    }
}
