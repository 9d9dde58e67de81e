namespace Renvilia.VisualStudio.Composer
{
    /// <summary>
    /// The Composer integration of the IDE, as other parts of the extension look it up in the component model.
    /// </summary>
    public interface IComposerService
    {
    }
}
