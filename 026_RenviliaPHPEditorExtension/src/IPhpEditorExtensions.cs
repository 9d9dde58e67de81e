using Renvilia.PHP.Editor.Interfaces;
using Renvilia.PHP.Editor.Language;

namespace Renvilia.PHP.Editor.Extension
{
    /// <summary>
    /// The editor extensions that a project declares in PHP, reached through one object; the
    /// members give nothing when the project has no extension of their kind.
    /// </summary>
    public interface IPhpEditorExtensions : IPhpEditorCodeSense, IPhpEditorSnippets, IPhpEditorValidator, IEditorBlocks, IEditorClassifier
    {
    }

    /// <summary>
    /// Tooltips and help links of code elements.
    /// </summary>
    public interface IPhpEditorCodeSense : IPhpEditorToolTipHandler, IPhpEditorHelpUrlHandler
    {
    }

    /// <summary>
    /// Code snippets.
    /// </summary>
    public interface IPhpEditorSnippets
    {
    }

    /// <summary>
    /// Code validation.
    /// </summary>
    public interface IPhpEditorValidator
    {
    }
}
