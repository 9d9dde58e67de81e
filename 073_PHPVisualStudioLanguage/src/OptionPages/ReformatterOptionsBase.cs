using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.OptionPages;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.OptionPages
{
    interface IReformatterAutomationObject
    {
        IFormatSettings Settings { get; }

        /// <summary>
        /// Settings property descriptors.
        /// </summary>
        IEnumerable<SettingPropertyDescriptor> SettingDescriptors { get; }
    }

    /// <summary>
    /// Defines common properties for all  dialog options page/s.
    /// </summary>
    /// <typeparam name="TSelf">Type of derived type. Enables each instance has its own settings.</typeparam>
    abstract class ReformatterOptionsPage<TSelf> : DialogPage
    {
        /// <summary>
        /// Automation object registered with the dialog page.
        /// </summary>
        protected readonly ReformatterAutomationObject<TSelf> _automation;

        /// <summary>
        /// Gets the full set of settings stored of the optionage.
        /// </summary>
        public IFormatSettings Settings { get; } = new FormatSettings();

        /// <summary>
        /// Allows different types to register as automation object.
        /// </summary>
        public override object AutomationObject => _automation;

        /// <summary>
        /// Allows inherited/derived class to initialize any instance variables or perform additional operations on a load.
        /// </summary>
        public abstract void Initialize();
        protected ReformatterOptionsPage(FormatSettingGroup group)
        {
            // The automation object wraps this page's own Settings instance, so edits made through
            // its descriptors land in Settings.
            _automation = new ReformatterAutomationObject<TSelf>(this.Settings, group);
            // Keyed by the derived type's full name, so each page type reads and writes its own
            // storage location.
            SettingsRegistryPath = "DialogPage\\" + typeof(TSelf).FullName;
            SharedSettingsStorePath = typeof(TSelf).FullName; // full name to be unique

            // Runs inside the constructor, so derived Initialize overrides execute before the
            // derived constructor bodies do.
            SetSettings(DefaultSettings);
        }

        /// <summary>
        /// Initialize <see cref="DialogPage"/> with given set of settings.
        /// </summary>
        public void SetSettings(IFormatSettings settings)
        {
            foreach (var d in _automation.SettingDescriptors)
            {
                var p = d.Setting.Definition;
                // Settings missing from the source are passed as null; the converter and GetValue
                // both turn null into the default.
                d.SetValue(_automation, settings.TryGetSettingValue(p.Name, out var v) ? v : null);
            }

            // Called after every value is in place, so the page view is refreshed from the
            // complete set.
            Initialize();
        }

        public static IFormatSettings DefaultSettings { get; }
            = FormatSettingExtensions2.With((IFormatSettings)null, CodeStyle.Default);
    }

    /// <summary>
    /// Dialog-Options-Page with a TreeView implementation and a dropdown box. 
    /// </summary>
    class ReformatterOptionsPageWithTreeView<TSelf> : ReformatterOptionsPage<TSelf>
    {
        DialogPageWithPreview _window;

        protected ReformatterOptionsPageWithTreeView(FormatSettingGroup group)
            : base(group)
        {
        }

        public override void Initialize()
        {
            // The window is created lazily, so nothing is refreshed before the page is first
            // shown.
            _window?.InitializeTreeView();
        }

        /// <summary>
        /// Returned window object with preview support and <see cref="DropDownTreeNode"/>.
        /// </summary>
        protected override System.Windows.Forms.IWin32Window Window
        {
            get
            {
                if (this._window == null)
                {
                    // Built on first request and reused afterwards; it shares this page's
                    // automation object and settings.
                    this._window = new DialogPageWithPreview(_automation);
                }
                return this._window;
            }
        }
    }
}
