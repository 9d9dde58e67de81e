using System;

namespace Renvilia.VisualStudio.Twig
{
    static class TwigConstants
    {
        /// <summary>
        /// Extension of documents that activate the template editor.
        /// </summary>
        public const string EditorExtension = "*:1";

        /// <summary>
        /// Resource id of the template editor name.
        /// </summary>
        public const int TemplateEditorId = 1002;

        /// <summary>
        /// Resource id of the language name.
        /// </summary>
        public const int TemplateId = 1007;

        /// <summary>
        /// Registration priority for this editor.
        /// </summary>
        public const int Priority = 50;

        public const string PackageGuid = "BC368D31-55E3-4BAE-AF64-D4113FFC34E8";
        public const string LanguageInfoGuid = "49010B37-4395-4F10-8AAB-870B056C025C";
        public const string EditorFactoryGuid = "AD21DC51-9D17-4E3D-A059-03EDB68D22F0";
        public const string AdvancedOptionsGuid = "9B6D3473-F689-4F0F-9AD0-2155A5CF2928";

        public const string TwigLanguageServiceName = "Twig";

        public const string TwigSplitViewContentTypeName = "GeneratedPhp";

        /// <summary>
        /// Parsed once from LanguageInfoGuid, so the debugger language id and the language service
        /// registration always carry the same value.
        /// </summary>
        public static readonly Guid LanguageGuid = new Guid(LanguageInfoGuid);

        public const string FileExtension = ".twig";

        /// <summary>
        /// Outlining and the banner attach to this container type, while quick info attaches to the
        /// inner ContentType below.
        /// </summary>
        public const string TopContentType = "Twigx"; // parent of the html, phpnx, js, php, phpn and twig nested container
        public const string ContentType = "Twig";

        public const string AdvancedPageName = "Advanced";
    }
}
