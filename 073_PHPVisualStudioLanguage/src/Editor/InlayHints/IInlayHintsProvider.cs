namespace PHP.VisualStudio.Language.Editor.InlayHints
{
    /// <summary>
    /// A MEF-exported source of additional inlay hints, handed to each <see cref="InlayHintsTagger"/>.
    /// </summary>
    public interface IInlayHintsProvider
    {
    }
}
