/*
 * Holds the GUIDs that identify the package, the project factories, the debugger, the editor
 * factories and a toolbar UI context. The string ones are consts, so attributes can use them.
 */
using System;

namespace PHP.Project
{
    static class GuidList
    {
        // couldn't take this from the assembly, it is compiled after resource compile, which requires this :(
        public const string GuidPhpToolsPkgString = "9DD0D70B-6760-4C96-B1DC-03AAF937D95A";
        public const string GuidPhpProjectFactoryString = "A0786B88-2ADB-4C21-ABE8-AA2D79766269";
        public const string GuidPhpDebugger = "A8AAE11E-E621-4E6F-B11C-3C754B988D69";
        public const string GuidPhpProjectPkgString = "7119ccdc-017c-36f8-a4a4-ca24a8251684";

        public const string WAProjectFactoryGuid = "349c5851-65df-11da-9384-00065b846f21";
        /// <summary>
        /// These are strings, not Guid values, so they can appear as attribute arguments.
        /// </summary>
        public const string PWAProjectFactoryGuid = "73520F3B-57D4-4D7D-8280-D81F0A3C992B";

        public static Guid GuidPhpEditorFactory => PHP.VisualStudio.Language.Immutable.Constants.EditorFactoryGuid;

        // HTML Editor
        public static Guid GuidHtmlEditorFactory => Microsoft.VisualStudio.VSConstants.VsEditorFactoryGuid.HtmlEditor_guid;
        /// <summary>
        /// The expression-bodied property builds a new Guid each time it is read.
        /// </summary>
        public static Guid GuidHtmlxEditorFactory => new Guid("40D31677-CBC0-4297-A9EF-89D907823A98");

        /// <summary>
        /// Unlike the properties above, this field is parsed once, when the class is initialized.
        /// </summary>
        public static readonly Guid guidPHPToolbarUIContext = new Guid("1A6CBE26-7C45-48F8-9410-41798D260DA6");
    }
}
