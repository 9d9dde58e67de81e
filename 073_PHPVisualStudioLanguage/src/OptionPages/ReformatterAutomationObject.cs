/*
 * Exposes a chosen set of formatter settings to a property grid as if they were properties of one
 * object. Each property query gets the same fixed collection of SettingPropertyDescriptor
 * instances built from setting metadata. GetPropertyOwner returns this object, so the descriptors
 * read and write its Settings store. The group constructor picks every known setting whose
 * definition belongs to that group.
 */
using PHP.VisualStudio.Language.OptionPages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Settings.Metadata;

namespace PHP.VisualStudio.Language.OptionPages
{
    /// <summary>
    /// Automation object which provides list of properties to Visual Studio tools options dialog.
    /// </summary>
    class ReformatterAutomationObject<TSelf> : CustomTypeDescriptor, IReformatterAutomationObject
    {
        /// <summary>
        /// Settings property descriptors.
        /// </summary>
        public IEnumerable<SettingPropertyDescriptor> SettingDescriptors
        {
            get
            {
                // The cast holds because the constructor puts only SettingPropertyDescriptor
                // instances in the collection.
                return _properties.Cast<SettingPropertyDescriptor>();
            }
        }

        public IFormatSettings Settings { get; }

        readonly PropertyDescriptorCollection _properties;

        public ReformatterAutomationObject(IFormatSettings settings, FormatSettingGroup group)
            : this(settings, FormatSettingsProvider.KnownSettings.Values.Where(meta => meta.Definition.Group == group))
        {

        }

        public ReformatterAutomationObject(IFormatSettings settings, IEnumerable<FormatSettingMetadata> properties)
        {
            this.Settings = settings ?? throw new ArgumentNullException("settings");

            PropertyDescriptor[] descriptors = properties.Select(p => new SettingPropertyDescriptor(p)).ToArray();
            // Passing true makes the collection read-only, so descriptors cannot be added or
            // removed later.
            this._properties = new PropertyDescriptorCollection(descriptors, true);
        }

        public override string GetClassName() { return this.GetType().FullName; }
        public override string GetComponentName() { return this.GetType().Name; }

        public override PropertyDescriptorCollection GetProperties() { return _properties; }
        /// <summary>
        /// The attribute filter is ignored, so filtered and unfiltered queries get the same
        /// collection.
        /// </summary>
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return _properties; }
        public override object GetPropertyOwner(PropertyDescriptor pd) { return this; }
    }
}
