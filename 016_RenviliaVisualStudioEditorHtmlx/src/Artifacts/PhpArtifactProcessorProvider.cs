/*
 * Exports, through MEF, the artifact processor provider for the "PHPProjection" content type so
 * the HTML editor can find PHP blocks.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using PHP.VisualStudio.Language.Editor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts {
    [Export(typeof(IArtifactProcessorProvider))]
    [ContentType("PHPProjection")]
    public class PhpArtifactProcessorProvider : IArtifactProcessorProvider {
        /// <summary>
        /// Each call returns a new processor, so the document each one caches is not shared between
        /// callers.
        /// </summary>
        public IArtifactProcessor GetProcessor() {
            return new PhpLanguageArtifactProcessor();
        }
    }
}
