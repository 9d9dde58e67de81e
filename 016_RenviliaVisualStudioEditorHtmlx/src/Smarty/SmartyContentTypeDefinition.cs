/*
 * Registers the "smarty" content type as a derivation of "htmlx" and maps the .tpl extension to it
 * through MEF exports.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    using System.ComponentModel.Composition;
    using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
    using Microsoft.VisualStudio.Utilities;

    public class SmartyContentTypeDefinition
    {
        [Export(typeof(ContentTypeDefinition))]
        [Name("smarty")]
        [BaseDefinition("htmlx")]
        public ContentTypeDefinition ISmartyContentType { get; set; }

        /// <summary>
        /// Must match the Name above; the Smarty formatter export refers to the content type
        /// through this constant.
        /// </summary>
        public const string SmartyContentType = "smarty";

        [Export(typeof(FileExtensionToContentTypeDefinition))]
        [ContentType("smarty")]
        [FileExtension(".tpl")]
        public FileExtensionToContentTypeDefinition MDFileExtension { get; set; }
    }
}
