/*
 * Builds a scrolling settings panel whose rows edit attributes on the root element of the document
 * held by a PHPUnitConfigDialog. A subclass overrides AddProperties and passes ConfigProperty
 * objects to AddProperty, which stacks each property's controls below everything already on the
 * panel and keeps the property in a list. Each property reads its attribute when its controls are
 * built. It writes back to the document from the control's change event and calls the dialog's
 * OnChanged only when the stored attribute actually changes. The int, bool and path properties
 * differ only in how they convert the attribute text and in which control they show.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using XmlAttribute = System.Xml.XmlAttribute;

namespace PHP.VisualStudio.TestAdapter.Dialogs
{
    public class ConfigGeneral : UserControl
    {
        #region Fields

        /// <summary>
        /// Set first in the constructor, so it is already available when an AddProperties override
        /// runs.
        /// </summary>
        protected readonly PHPUnitConfigDialog _dlg;

        /// <summary>
        /// Properties in the order they were added. Only AddProperty appends to this list.
        /// </summary>
        readonly List<ConfigProperty> _properties = new List<ConfigProperty>();

        #endregion

        #region Construction

        /// <summary>
        /// InitializeComponent runs first so the panel's size and scroll settings exist before rows
        /// are placed. AddProperties then runs inside this base constructor, before any derived
        /// constructor body, so an override can rely only on _dlg and on field initializers.
        /// </summary>
        public ConfigGeneral(PHPUnitConfigDialog dlg)
        {
            _dlg = dlg;
            this.InitializeComponent();

            // Layout is suspended while the rows are added, so the panel lays out once at
            // ResumeLayout instead of after every Controls.Add.
            this.SuspendLayout();
            AddProperties();
            this.ResumeLayout();
        }

        /// <summary>
        /// Empty here, so a plain ConfigGeneral shows no rows. A derived panel overrides it and
        /// calls AddProperty once per row, from top to bottom.
        /// </summary>
        protected virtual void AddProperties()
        {
            
        }

        /// <summary>
        /// Placement depends on the controls already present, so rows appear in call order. Adding
        /// the same property twice creates a second set of controls bound to the same attribute.
        /// </summary>
        protected void AddProperty(ConfigProperty prop)
        {
            prop.AddControl(this.Controls);
            _properties.Add(prop);
        }
        #endregion

        #region ConfigProperty (Base Class)

        /// <summary>
        /// One editable attribute of the dialog's DocumentElement, together with the control that
        /// edits it. The public AddControl picks the Y position, and the protected overload builds
        /// the subclass's controls at that position and adds them.
        /// </summary>
        protected abstract class ConfigProperty
        {
            readonly string _attrName;
            readonly PHPUnitConfigDialog _dlg;

            #region Attributes

            public string AttributeName { get { return _attrName; } }

            public PHPUnitConfigDialog Dlg { get { return _dlg; } }

            /// <summary>
            /// Optional; when null, no tooltip is attached. It must be set before AddControl,
            /// because the tooltip is assigned while the controls are built.
            /// </summary>
            public string ToolTipText { get; set; }

            protected abstract void AddControl(Control.ControlCollection controls, int y);
            #endregion

            #region Construction

            public ConfigProperty(PHPUnitConfigDialog dlg, string attr)
            {
                _dlg = dlg;
                _attrName = attr;
            }
            #endregion

            /// <summary>
            /// Gets or sets the value of represented attribute as <c>string</c>.
            /// The leading and trailing space is removed when read.
            /// </summary>
            /// <returns>Value or <c>null</c> if attribute is not present.</returns>
            public string Value
            {
                get
                {
                    // The attribute is looked up by name on every access rather than cached, so
                    // the value is read from the document as it is now.
                    var attr = Dlg.DocumentElement.Attributes[_attrName];
                    return (attr != null) ? attr.Value.Trim() : null;
                }
                set
                {
                    var attr = Dlg.DocumentElement.Attributes[_attrName];
                    
                    // Blank or whitespace input removes the attribute so the default applies; that
                    // path calls OnChanged only when an attribute was present.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Dlg.DocumentElement.RemoveAttribute(_attrName);
                        if (attr != null) Dlg.OnChanged();
                    }
                    else if (attr == null)
                    {
                        // A missing attribute is created with the untrimmed input.
                        Dlg.DocumentElement.SetAttribute(_attrName, value);
                        Dlg.OnChanged();
                    }
                    else if (attr.Value != value)
                    {
                        // The comparison uses the untrimmed text. An edit that only adds or
                        // removes surrounding spaces still rewrites the attribute and raises
                        // OnChanged, even though the getter would return the same trimmed value.
                        attr.Value = value;
                        Dlg.OnChanged();
                    }
                }
            }

            /// <summary>
            /// Gets Y coordinate where the property control can be add.
            /// </summary>
            int AddAtY(Control.ControlCollection controls)
            {
                // Starts at 0, so the first row on an empty panel sits at the top.
                var y = 0;

                foreach (Control control in controls)
                {
                    // Each new row goes 6 pixels below the lowest existing control; for example,
                    // bottoms of 20 and 45 give y = 51.
                    y = Math.Max(y, control.Bottom + 6);
                }

                return y;
            }

            /// <summary>
            /// Adds control to the <c>controls</c> collection.
            /// </summary>
            public void AddControl(Control.ControlCollection controls)
            {
                // Y is computed before any of this property's controls are added, so a label and
                // its editor added together share one row.
                AddControl(controls, AddAtY(controls));
            }
        }
        #endregion

        #region ConfigProperty<int>

        /// <summary>
        /// Integer attribute edited with a NumericUpDown bounded by min and max.
        /// </summary>
        protected sealed class ConfigIntProperty : ConfigProperty
        {
            public int IntValue
            {
                get
                {
                    var value = Value;
                    // A present but non-numeric value such as "abc" fails TryParse and yields
                    // _defaultValue, the same as a missing attribute.
                    return (value != null && int.TryParse(value, out var result)) ? result : _defaultValue;
                }
                set
                {
                    // A value is always written, so the attribute is created even when the number
                    // equals the default.
                    Value = value.ToString();
                }
            }

            private readonly int _defaultValue;

            private readonly string _name;

            private readonly int _min, _max;

            /// <summary>
            /// Initializes the property definition.
            /// </summary>
            public ConfigIntProperty(PHPUnitConfigDialog dlg, string attr, int defaultValue, int min, int max, string name)
                : base(dlg, attr)
            {
                _defaultValue = defaultValue;
                _min = min;
                _max = max;
                _name = name;
            }

            protected override void AddControl(Control.ControlCollection controls, int y)
            {
                Label label = new Label();
                label.Name = "_lbl_" + AttributeName;
                label.Location = new System.Drawing.Point(0, y);
                label.Font = Dlg.Font;
                label.AutoSize = true;
                label.Text = _name + ":";
                if (ToolTipText != null) Dlg.toolTip.SetToolTip(label, ToolTipText);
                controls.Add(label);

                NumericUpDown num = new NumericUpDown();
                num.Name = "_num_" + AttributeName;
                // The editor starts at x = 130, leaving the left column for the label.
                num.Location = new System.Drawing.Point(130, y);
                num.Font = Dlg.Font;
                num.AutoSize = false;
                // Minimum and Maximum are set before Value; a stored value outside min..max is
                // clamped into that range for display.
                num.Minimum = _min;
                num.Maximum = _max;
                num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, IntValue));
                num.TextAlign = HorizontalAlignment.Right;
                // The handler is attached after Value is set, so the initial (possibly clamped)
                // value is not written back. The document changes only when the user edits the
                // number.
                num.ValueChanged += ctrl_ValueChanged;
                controls.Add(num);
            }

            void ctrl_ValueChanged(object sender, EventArgs e)
            {
                var ctrl = (NumericUpDown)sender;
                // The control's range comes from int min and max, so its value fits in an int.
                IntValue = (int)ctrl.Value;
            }
        }
        #endregion

        #region ConfigProperty<bool>

        /// <summary>
        /// Boolean attribute edited with a CheckBox; the default applies only when the attribute is
        /// absent.
        /// </summary>
        protected sealed class ConfigBoolProperty : ConfigProperty
        {
            public bool BoolValue
            {
                get
                {
                    var value = Value;
                    // Only "1" or "true" in any letter case reads as true, and because Value
                    // trims, " TRUE " counts too. Any other present text, such as "yes" or "0",
                    // reads as false.
                    return (value != null) ? value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) : _defaultValue;
                }
                set
                {
                    // Writes "true" or "false" in lower case, so unchecking stores "false" rather
                    // than removing the attribute.
                    Value = value.ToString().ToLowerInvariant();
                }
            }

            readonly bool _defaultValue;

            private readonly string _name;

            /// <summary>
            /// Initializes the property definition.
            /// </summary>
            public ConfigBoolProperty(PHPUnitConfigDialog dlg, string attr, bool defaultValue, string name)
                : base(dlg, attr)
            {
                _defaultValue = defaultValue;
                _name = name;
            }

            protected override void AddControl(Control.ControlCollection controls, int y)
            {
                CheckBox ctrl = new CheckBox();
                ctrl.Name = "_prop_" + AttributeName;
                ctrl.Location = new System.Drawing.Point(0, y);
                ctrl.Font = Dlg.Font;
                ctrl.Checked = BoolValue;
                ctrl.CheckAlign = System.Drawing.ContentAlignment.MiddleLeft;
                ctrl.AutoSize = true;
                ctrl.AutoCheck = true;
                ctrl.Text = _name;
                // Subscribed after Checked is initialised, so building the control does not
                // rewrite the attribute.
                ctrl.CheckedChanged += ctrl_CheckedChanged;
                if (ToolTipText != null) Dlg.toolTip.SetToolTip(ctrl, ToolTipText);
                controls.Add(ctrl);
            }

            void ctrl_CheckedChanged(object sender, EventArgs e)
            {
                var ctrl = (CheckBox)sender;
                BoolValue = ctrl.Checked;
            }
        }
        #endregion

        #region ConfigProperty<string> Path

        /// <summary>
        /// Free-text attribute edited in a TextBox that stretches to the panel's right edge.
        /// </summary>
        protected sealed class ConfigPathProperty : ConfigProperty
        {
            readonly string _defaultValue;

            readonly string _name;

            TextBox _textBox;

            /// <summary>
            /// Initializes the property definition.
            /// </summary>
            public ConfigPathProperty(PHPUnitConfigDialog dlg, string attr, string defaultValue, string name)
                : base(dlg, attr)
            {
                _defaultValue = defaultValue;
                _name = name;
            }

            protected override void AddControl(Control.ControlCollection controls, int y)
            {
                Label label = new Label();
                label.Name = "_lbl_" + AttributeName;
                label.Location = new System.Drawing.Point(0, y);
                label.Font = Dlg.Font;
                label.AutoSize = true;
                label.Text = _name + ":";
                if (ToolTipText != null) Dlg.toolTip.SetToolTip(label, ToolTipText);
                controls.Add(label);

                TextBox textBox = _textBox = new TextBox();
                textBox.Name = "_path_" + AttributeName;
                textBox.Location = new System.Drawing.Point(130, y);
                textBox.Font = Dlg.Font;
                // The width runs from x = 130 to the owner's current right edge; for example, a
                // 346-pixel-wide panel gives 216. The right anchor keeps that edge attached when
                // the panel is resized.
                textBox.Width = controls.Owner.Width - textBox.Left;
                textBox.Anchor |= AnchorStyles.Right;
                textBox.AutoSize = false;
                // A missing attribute gives null, which the TextBox shows as empty. The handler is
                // attached afterwards, so this initial fill writes nothing.
                textBox.Text = Value;
                textBox.TextChanged += ctrl_TextChanged;
                controls.Add(textBox);
            }

            void ctrl_TextChanged(object sender, EventArgs e)
            {
                // Every keystroke writes through. Clearing the box, or leaving only spaces,
                // removes the attribute through the Value setter.
                Value = ((TextBox)sender).Text;
            }
        }
        #endregion

        #region ConfigProperty "Line"

        /// <summary>
        /// Separator row: a 1-pixel bordered panel with no attribute behind it, which only takes
        /// vertical space in the AddAtY stacking.
        /// </summary>
        protected sealed class ConfigHorizontalLine : ConfigProperty
        {
            public ConfigHorizontalLine(PHPUnitConfigDialog dlg) : base(dlg, "") { }

            protected override void AddControl(Control.ControlCollection controls, int y)
            {
                var ctrl = new Panel();
                ctrl.Name = "_prop_" + AttributeName;
                ctrl.Location = new System.Drawing.Point(0, y);
                // Starts 480 pixels wide. With the right anchor, it keeps its distance to the
                // right edge as the panel resizes.
                ctrl.Size = new System.Drawing.Size(480, 1);
                ctrl.BorderStyle = BorderStyle.FixedSingle;
                ctrl.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                controls.Add(ctrl);
            }
        }
        #endregion

        #region Dispose

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here. The row controls live in Controls and
            // are released by base.Dispose along with the other child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // ConfigGeneral
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.Name = "ConfigGeneral";
            this.Size = new System.Drawing.Size(346, 270);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
