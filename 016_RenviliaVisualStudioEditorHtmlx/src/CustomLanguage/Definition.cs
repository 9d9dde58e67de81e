/*
 * Exports the XPHP content type, based on "code" and "projection", through MEF. On first use it
 * looks up the registered IContentType and caches it in a static field.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;


namespace Renvilia.VisualStudio.Editor.Htmlx.CustomLanguage
{
    public static class Definition
    {
        public const string XPHP = "XPHP";

        static Microsoft.VisualStudio.Utilities.IContentType _contentType;

        [Export]
        [Name(XPHP)]
        [BaseDefinition("code")]
        [BaseDefinition("projection")]
        internal static ContentTypeDefinition XPHPContentTypeDefinition { get; set; }

        internal static IContentType ContentType
        {
            // A null lookup result is not cached, so the lookup runs again on the next access.
            get { return _contentType ?? (_contentType = Microsoft.WebTools.Languages.Html.Editor.ContentType.ContentTypeManager.GetContentType(XPHP)); }
        }
    }
}
