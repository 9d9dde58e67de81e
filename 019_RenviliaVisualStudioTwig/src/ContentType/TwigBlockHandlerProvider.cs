#nullable disable
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.Formatting;
using Renvilia.VisualStudio.Twig.SplitView;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Def;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.ContentType
{
    /// <summary>
    /// Exported for the "Twig" content type with an empty body, so it adds no members of its own.
    /// </summary>
    [ContentType("Twig")]
    [Export(typeof(ILanguageBlockHandlerProvider))]
    internal class TwigBlockHandlerProvider : ILanguageBlockHandlerProvider
    {
    }
}
