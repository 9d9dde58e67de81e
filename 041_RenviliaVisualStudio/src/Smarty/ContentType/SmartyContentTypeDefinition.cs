/*
 * Registers two editor content types through MEF exports: Smartyx, which derives from HTML and is
 * bound to .tpl files, and Smarty, which derives from projection and code and has no file
 * extension of its own.
 */
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Smarty.ContentType
{
    public class SmartyTopContentTypeDefinition
    {
        [Export]
        [Name("Smartyx")]
        [BaseDefinitionAttribute("HTML")]
        internal static ContentTypeDefinition ContentTypeDefinition;

        [Export]
        [FileExtension(".tpl")]
        [ContentType("Smartyx")]
        internal static FileExtensionToContentTypeDefinition FileExtensionToContentTypeDefinition;
    }

    /// <summary>
    /// No file extension maps to this type here, unlike Smartyx above.
    /// </summary>
    public class SmartyContentTypeDefinition
    {
        [Export]
        [Name("Smarty")]
        [BaseDefinition("projection")]
        [BaseDefinition("code")]
        internal static ContentTypeDefinition ContentTypeDefinition;
    }
}
