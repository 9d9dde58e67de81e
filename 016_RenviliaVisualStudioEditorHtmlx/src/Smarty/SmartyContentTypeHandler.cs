/*
 * Supplies the HTML content type handler for smarty buffers, with its artifact collection replaced
 * by a SmartyCodeArtifactCollection so Smarty tags are found by SmartyCodeArtifactProcessor. The
 * provider builds a new handler on each request and passes it the imported project manager
 * service.
 */
#region Using

using System.ComponentModel.Composition;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.WebTools.Languages.Html.Artifacts;

#endregion

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    [Export(typeof(IContentTypeHandlerProvider))]
    [ContentType("smarty")]
    public class SmartyContentTypeHandlerProvider : IContentTypeHandlerProvider
    {
        [Import]
        private IProjectManagerService _service { get; set; }

        public IContentTypeHandler GetContentTypeHandler()
        {
            return new SmartyContentTypeHandler(_service);
        }
    }

    public class SmartyContentTypeHandler : HtmlContentTypeHandler
    {
        SmartyCodeArtifactProcessor _processor = null;
        IProjectManagerService _service;

        public SmartyContentTypeHandler(IProjectManagerService _service)
        {
            this._service = _service;
        }

        public override ArtifactCollection CreateArtifactCollection()
        {
            // The processor is created on first use and reused for every collection this handler
            // creates, so its resolved project and delimiters carry over.
            return new SmartyCodeArtifactCollection(_processor ?? (_processor = new SmartyCodeArtifactProcessor(_service)));
        }
    }
}
