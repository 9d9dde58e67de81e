/*
 * Registers two content types with MEF: Twigx, mapped to .twig files and built on HTML and
 * projection, and Twig, built on projection and code. The handler provider gives Twigx documents a
 * TwigContentTypeHandler.
 */
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using System.ComponentModel.Composition;
using Microsoft.WebTools.Languages.Html.Editor.ContentType;

namespace Renvilia.VisualStudio.Twig.ContentType
{
    public class TwigTopContentTypeDefinition
    {
        [Export, Name("Twigx"), BaseDefinition("HTML"), BaseDefinition("projection")]
        internal static ContentTypeDefinition ContentTypeDefinition { get; set; }

        [Export, FileExtension(".twig"), ContentType("Twigx")]
        internal static FileExtensionToContentTypeDefinition FileExtensionToContentTypeDefinition { get; set; }
    }

    public class TwigContentTypeDefinition
    {
        [Export, Name("Twig"), BaseDefinition("projection"), BaseDefinition("code")]
        internal static ContentTypeDefinition ContentTypeDefinition { get; set; }
    }

    [Export(typeof(IContentTypeHandlerProvider))]
    [ContentType("Twigx")]
    public class TwigContentTypeHandlerProvider : IContentTypeHandlerProvider
    {
        /// <summary>
        /// Each call returns a new handler.
        /// </summary>
        public IContentTypeHandler GetContentTypeHandler()
        {
            return new TwigContentTypeHandler();
        }
    }
}
