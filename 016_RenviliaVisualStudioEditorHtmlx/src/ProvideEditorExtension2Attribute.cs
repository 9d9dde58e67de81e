using System;
using System.Globalization;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    /// Registers an editor factory for a file extension with a priority, like
    /// <see cref="ProvideEditorExtensionAttribute"/>, and also for the extra extensions given as
    /// "extension:priority" settings ("*:1" offers the editor for any file at priority 1, e.g. in
    /// Open With).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideEditorExtension2Attribute : RegistrationAttribute
    {
        private readonly Guid _factory;
        private readonly string _extension;
        private readonly int _priority;
        private readonly string[] _extensions;

        public ProvideEditorExtension2Attribute(Type factoryType, string extension, int priority, string[] extensions)
        {
            _factory = factoryType.GUID;
            _extension = extension;
            _priority = priority;
            _extensions = extensions ?? new string[0];
        }

        /// <summary>Resource id of the editor's name, shown in Open With.</summary>
        public int NameResourceID { get; set; }

        private string EditorKey => string.Format(CultureInfo.InvariantCulture, @"Editors\{0}", _factory.ToString("B"));

        public override void Register(RegistrationContext context)
        {
            using (var editorKey = context.CreateKey(EditorKey))
            {
                if (NameResourceID != 0)
                {
                    editorKey.SetValue("DisplayName", "#" + NameResourceID.ToString(CultureInfo.InvariantCulture));
                    editorKey.SetValue("Package", context.ComponentType.GUID.ToString("B"));
                }
            }
            using (var extensionsKey = context.CreateKey(EditorKey + @"\Extensions"))
            {
                extensionsKey.SetValue(_extension.TrimStart('.'), _priority);
                foreach (var setting in _extensions)
                {
                    int colon = setting.LastIndexOf(':');
                    if (colon > 0 && int.TryParse(setting.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int priority))
                    {
                        extensionsKey.SetValue(setting.Substring(0, colon).TrimStart('.'), priority);
                    }
                }
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(EditorKey);
        }
    }
}
