/*
 * MEF-exported provider for the "Smarty Templates" content type. Each call returns a new
 * SmartyContentTypeHandler and passes along the project manager service that MEF imports into
 * _service.
 */
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Web;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    [Export(typeof(IContentTypeHandlerProvider))]
    [ContentType("Smarty Templates")]
    public class SmartyContentTypeHandlerProvider : IContentTypeHandlerProvider
    {
        [Import]
        IProjectManagerService _service { get; set; }

        public IContentTypeHandler GetContentTypeHandler()
        {
            return new SmartyContentTypeHandler(_service);
        }
    }
}
