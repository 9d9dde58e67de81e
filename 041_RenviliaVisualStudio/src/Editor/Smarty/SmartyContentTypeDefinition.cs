/*
 * Registers with MEF a "Smarty Templates" content type based on "htmlx" and maps .tpl files to it;
 * other Smarty editor parts use this same name.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    public class SmartyContentTypeDefinition
    {
        [Export]
        [Name("Smarty Templates")]
        [BaseDefinition("htmlx")]
        internal static ContentTypeDefinition ContentTypeDefinition;

        [Export]
        [FileExtension(".tpl")]
        [ContentType("Smarty Templates")]
        internal static FileExtensionToContentTypeDefinition FileExtensionToContentTypeDefinition;
    }
}
