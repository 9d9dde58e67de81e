/*
 * Options page that shows five automatic-formatting switches and a code style picker. Each
 * checkbox mirrors one flag of the GeneralPage passed to the constructor and writes it back
 * whenever it is toggled. On load, the flags are copied into the checkboxes. The current global
 * formatting options are then compared with each preset to choose the code style to show, and the
 * handler is kept silent during that setup. Picking another style asks for confirmation before
 * applying the preset through ReformatterOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Renvilia.PHP.Formatter.Settings;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Editor.Formatter;
using static PHP.VisualStudio.Language.ReformatterOptions;
using static PHP.VisualStudio.Language.ReformatterOptions.GeneralPage;

namespace PHP.VisualStudio.Language.OptionPages
{
	/// <summary>
	/// User control for general formating IntelliSense options.
	/// </summary>
	class GeneralFormattingOptionsPage : UserControl
	{
		/// <summary>
		/// Target of every checkbox handler; the constructor rejects null, so handlers never check
		/// it.
		/// </summary>
		readonly GeneralPage options;

		public GeneralFormattingOptionsPage(GeneralPage options)
		{
			if (options == null) { throw new ArgumentNullException(nameof(options)); }
			this.options = options;
			InitializeComponent();
		}

		/// <summary>
		/// Off and Count (not a style) are neither listed nor matched as presets.
		/// </summary>
		static bool IsIgnored(Renvilia.PHP.Formatter.Settings.CodeStyle style) => style == Renvilia.PHP.Formatter.Settings.CodeStyle.Off || style == Renvilia.PHP.Formatter.Settings.CodeStyle.Count;

		// combo box item
		private class ComboItemInaccessibleAction
		{
			public PHP.VisualStudio.Language.Editor.NamespaceCompletionAction Value { get; }

			public ComboItemInaccessibleAction(PHP.VisualStudio.Language.Editor.NamespaceCompletionAction value)
			{
				this.Value = value;
			}

			public override string ToString()
			{
				return PHP.VisualStudio.Language.IntelliSenseOptions.NamespaceCompletionActionConvertor.GetLocalizedText(Value);
			}
		}

		/// <summary>
		/// True only inside the setup block of the Load handler, so its programmatic SelectedIndex
		/// assignment does not prompt the user or apply a style.
		/// </summary>
		bool _ignoreSelectedCodeStyleChangedEvent = false;

		private void GeneralFormattingOptionsPage_Load(object sender, EventArgs e)
		{
			// Assigning Checked raises CheckedChanged, which writes the same value straight back
			// to options.
			cbAutomaticFormatOnSemicolon.Checked = options.AutomaticFormatOnSemicolon;
			cbAutomaticFormatOnColon.Checked = options.AutomaticFormatOnColon;
			cbAutomaticFormatOnRightBrace.Checked = options.AutomaticFormatOnRightBrace;
			cbAutomaticFormatOnPaste.Checked = options.AutomaticFormatOnPaste;
			cbAutomaticFormatMovedLine.Checked = options.AutomaticFormatMovedLine;

			try
			{
				// The finally block clears the flag even if listing styles or estimating throws,
				// so later user picks still reach the handler.
				_ignoreSelectedCodeStyleChangedEvent = true;

				// Estimated before the list is built, since the result picks the index to select.
				var codeStyle = EstimateCodeStyle();
				var items = Renvilia.PHP.Formatter.Settings.CodeStyleHelpers.GetCodeStyles()
					.Where(style => !IsIgnored(style))
					.Select(style => style.ToString())
					.ToList();

				// The combo receives this same sorted list, so an index found in items is also the
				// index in the combo.
				items.Sort(StringComparer.OrdinalIgnoreCase);

				cbCodeStyle.Items.Clear();
				cbCodeStyle.Items.AddRange(items.ToArray());

				// When a preset matched, its name's position in the sorted list is selected.
				// Otherwise "Custom" is appended, and Add returns its index: with three presets
				// listed, "Custom" lands at index 3.
				cbCodeStyle.SelectedIndex = codeStyle.HasValue ? items.IndexOf(codeStyle.Value.ToString()) : cbCodeStyle.Items.Add("Custom");
			}
			finally
			{
				_ignoreSelectedCodeStyleChangedEvent = false;
			}
		}

		private void cbAutomaticFormatOnSemicolon_CheckedChanged(object sender, EventArgs e)
		{
			options.AutomaticFormatOnSemicolon = cbAutomaticFormatOnSemicolon.Checked;
		}

		private void cbAutomaticFormatOnColon_CheckedChanged(object sender, EventArgs e)
		{
			options.AutomaticFormatOnColon = cbAutomaticFormatOnColon.Checked;
		}

		private void cbAutomaticFormatOnRightBrace_CheckedChanged(object sender, EventArgs e)
		{
			options.AutomaticFormatOnRightBrace = cbAutomaticFormatOnRightBrace.Checked;
		}

		private void cbAutomaticFormatOnPaste_CheckedChanged(object sender, EventArgs e)
		{
			options.AutomaticFormatOnPaste = cbAutomaticFormatOnPaste.Checked;
		}

		private void cbAutomaticFormatMovedLine_CheckedChanged(object sender, EventArgs e)
		{
			options.AutomaticFormatMovedLine = cbAutomaticFormatMovedLine.Checked;
		}

		private void cbCodeStyle_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Set during Load so filling and selecting items does not trigger the prompt.
			if (_ignoreSelectedCodeStyleChangedEvent)
			{
				return;
			}

			// On No nothing is applied and options stay as they were.
			if (System.Windows.MessageBoxResult.Yes == this.PromptCodeStyleChange())
			{
				var style = cbCodeStyle.SelectedItem as string;
				// Only entries that Enum.TryParse turns into a CodeStyle are applied; any other
				// text is ignored.
				if (style != null && Enum.TryParse(style, out Renvilia.PHP.Formatter.Settings.CodeStyle codeStyle))
				{
					ReformatterOptions.GetReformatterOptions().SetCodeStyle(codeStyle);
				}
			}
		}

		/// <summary>
		/// Yes/No dialog with Yes as the default result; only Yes leads to applying a style.
		/// </summary>
		MessageBoxResult PromptCodeStyleChange()
			=> System.Windows.MessageBox.Show(
				"Setting the code style will replace your current formatting settings. Do you want to continue?",
				"Set Code Style",
				MessageBoxButton.YesNo,
				MessageBoxImage.Exclamation,
				MessageBoxResult.Yes);

		/// <summary>
		/// Builds each preset from fresh settings and returns the first style, in GetCodeStyles
		/// order, whose settings equal the global formatting options. Off and Count are skipped,
		/// and null means none matched.
		/// </summary>
		static Renvilia.PHP.Formatter.Settings.CodeStyle? EstimateCodeStyle()
		{
			// compares with known code styles
			var settings = new Renvilia.PHP.Formatter.Settings.FormatSettings(null);
			var options = Language.Editor.Formatter.PhpFormattingOptions.FromGlobalOptions();

			foreach (var style in Renvilia.PHP.Formatter.Settings.CodeStyleHelpers.GetCodeStyles())
			{
				if (IsIgnored(style))
				{
					continue;
				}

				var styleopts = settings.With(style);
				if (SettingsEqual(styleopts, options))
				{
					return style;
				}
			}

			return null; // no match -> Custom
		}

		/// <summary>
		/// Reads every known setting from both sides with GetValueOrDefault. A mismatch makes them
		/// unequal only when the setting belongs to a group; if one setting differs and its group
		/// is None, the result is still true.
		/// </summary>
		static bool SettingsEqual(Renvilia.PHP.Formatter.Settings.IFormatSettings o1, Renvilia.PHP.Formatter.Settings.IFormatSettings o2)
		{
			foreach (var setting in Renvilia.PHP.Formatter.Settings.FormatSettingsProvider.KnownSettings.Values)
			{
				var x = setting.Definition.GetValueOrDefault(o1);
				var y = setting.Definition.GetValueOrDefault(o2);

				// Differences in settings of no group are ignored, so they never make a
				// preset count as different.
				if (!Equals(x, y) && setting.Definition.Group != Renvilia.PHP.Formatter.Settings.FormatSettingGroup.None)
				{
					return false;
				}
			}
			return true;
		}

		#region Component Designer generated code

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel panelHorizontalLine1;
		private System.Windows.Forms.Label lblGeneralCategory;
		private System.Windows.Forms.ToolTip tooltip1;
		private System.Windows.Forms.CheckBox cbAutomaticFormatOnSemicolon;
		private System.Windows.Forms.CheckBox cbAutomaticFormatOnColon;
		private System.Windows.Forms.CheckBox cbAutomaticFormatOnRightBrace;
		private System.Windows.Forms.CheckBox cbAutomaticFormatOnPaste;
		private System.Windows.Forms.CheckBox cbAutomaticFormatMovedLine;
		private System.Windows.Forms.ComboBox cbCodeStyle;
		private System.Windows.Forms.Label lblCodeStyle;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Label lblCodeStyleCategory;

		protected override void Dispose(bool disposing)
		{
			// components holds the tooltip, so disposing it also disposes tooltip1.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates the controls, applies localized layout and tooltips from resources, and attaches
		/// the CheckedChanged, SelectedIndexChanged and Load handlers that the rest of the class
		/// depends on.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GeneralFormattingOptionsPage));
			this.panelHorizontalLine1 = new System.Windows.Forms.Panel();
			this.lblGeneralCategory = new System.Windows.Forms.Label();
			this.tooltip1 = new System.Windows.Forms.ToolTip(this.components);
			this.cbAutomaticFormatOnSemicolon = new System.Windows.Forms.CheckBox();
			this.cbAutomaticFormatOnColon = new System.Windows.Forms.CheckBox();
			this.cbAutomaticFormatOnRightBrace = new System.Windows.Forms.CheckBox();
			this.cbAutomaticFormatOnPaste = new System.Windows.Forms.CheckBox();
			this.cbAutomaticFormatMovedLine = new System.Windows.Forms.CheckBox();
			this.cbCodeStyle = new System.Windows.Forms.ComboBox();
			this.lblCodeStyle = new System.Windows.Forms.Label();
			this.panel2 = new System.Windows.Forms.Panel();
			this.lblCodeStyleCategory = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// panelHorizontalLine1
			// 
			resources.ApplyResources(this.panelHorizontalLine1, "panelHorizontalLine1");
			this.panelHorizontalLine1.BackColor = System.Drawing.Color.Silver;
			this.panelHorizontalLine1.Name = "panelHorizontalLine1";
			// 
			// lblGeneralCategory
			// 
			resources.ApplyResources(this.lblGeneralCategory, "lblGeneralCategory");
			this.lblGeneralCategory.Name = "lblGeneralCategory";
			// 
			// cbAutomaticFormatOnSemicolon
			// 
			resources.ApplyResources(this.cbAutomaticFormatOnSemicolon, "cbAutomaticFormatOnSemicolon");
			this.cbAutomaticFormatOnSemicolon.Name = "cbAutomaticFormatOnSemicolon";
			this.tooltip1.SetToolTip(this.cbAutomaticFormatOnSemicolon, resources.GetString("cbAutomaticFormatOnSemicolon.ToolTip"));
			this.cbAutomaticFormatOnSemicolon.UseVisualStyleBackColor = true;
			this.cbAutomaticFormatOnSemicolon.CheckedChanged += new System.EventHandler(this.cbAutomaticFormatOnSemicolon_CheckedChanged);
			// 
			// cbAutomaticFormatOnColon
			// 
			resources.ApplyResources(this.cbAutomaticFormatOnColon, "cbAutomaticFormatOnColon");
			this.cbAutomaticFormatOnColon.Name = "cbAutomaticFormatOnColon";
			this.tooltip1.SetToolTip(this.cbAutomaticFormatOnColon, resources.GetString("cbAutomaticFormatOnColon.ToolTip"));
			this.cbAutomaticFormatOnColon.UseVisualStyleBackColor = true;
			this.cbAutomaticFormatOnColon.CheckedChanged += new System.EventHandler(this.cbAutomaticFormatOnColon_CheckedChanged);
			// 
			// cbAutomaticFormatOnRightBrace
			// 
			resources.ApplyResources(this.cbAutomaticFormatOnRightBrace, "cbAutomaticFormatOnRightBrace");
			this.cbAutomaticFormatOnRightBrace.Name = "cbAutomaticFormatOnRightBrace";
			this.tooltip1.SetToolTip(this.cbAutomaticFormatOnRightBrace, resources.GetString("cbAutomaticFormatOnRightBrace.ToolTip"));
			this.cbAutomaticFormatOnRightBrace.UseVisualStyleBackColor = true;
			this.cbAutomaticFormatOnRightBrace.CheckedChanged += new System.EventHandler(this.cbAutomaticFormatOnRightBrace_CheckedChanged);
			// 
			// cbAutomaticFormatOnPaste
			// 
			resources.ApplyResources(this.cbAutomaticFormatOnPaste, "cbAutomaticFormatOnPaste");
			this.cbAutomaticFormatOnPaste.Name = "cbAutomaticFormatOnPaste";
			this.tooltip1.SetToolTip(this.cbAutomaticFormatOnPaste, resources.GetString("cbAutomaticFormatOnPaste.ToolTip"));
			this.cbAutomaticFormatOnPaste.UseVisualStyleBackColor = true;
			this.cbAutomaticFormatOnPaste.CheckedChanged += new System.EventHandler(this.cbAutomaticFormatOnPaste_CheckedChanged);
			// 
			// cbAutomaticFormatMovedLine
			// 
			resources.ApplyResources(this.cbAutomaticFormatMovedLine, "cbAutomaticFormatMovedLine");
			this.cbAutomaticFormatMovedLine.Name = "cbAutomaticFormatMovedLine";
			this.tooltip1.SetToolTip(this.cbAutomaticFormatMovedLine, resources.GetString("cbAutomaticFormatMovedLine.ToolTip"));
			this.cbAutomaticFormatMovedLine.UseVisualStyleBackColor = true;
			this.cbAutomaticFormatMovedLine.CheckedChanged += new System.EventHandler(this.cbAutomaticFormatMovedLine_CheckedChanged);
			// 
			// cbCodeStyle
			// 
			resources.ApplyResources(this.cbCodeStyle, "cbCodeStyle");
			this.cbCodeStyle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbCodeStyle.FormattingEnabled = true;
			this.cbCodeStyle.Name = "cbCodeStyle";
			this.cbCodeStyle.SelectedIndexChanged += new System.EventHandler(this.cbCodeStyle_SelectedIndexChanged);
			// 
			// lblCodeStyle
			// 
			resources.ApplyResources(this.lblCodeStyle, "lblCodeStyle");
			this.lblCodeStyle.Name = "lblCodeStyle";
			// 
			// panel2
			// 
			resources.ApplyResources(this.panel2, "panel2");
			this.panel2.BackColor = System.Drawing.Color.Silver;
			this.panel2.Name = "panel2";
			// 
			// lblCodeStyleCategory
			// 
			resources.ApplyResources(this.lblCodeStyleCategory, "lblCodeStyleCategory");
			this.lblCodeStyleCategory.Name = "lblCodeStyleCategory";
			// 
			// GeneralFormattingOptionsPage
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.cbAutomaticFormatMovedLine);
			this.Controls.Add(this.cbAutomaticFormatOnPaste);
			this.Controls.Add(this.cbAutomaticFormatOnRightBrace);
			this.Controls.Add(this.cbAutomaticFormatOnColon);
			this.Controls.Add(this.cbAutomaticFormatOnSemicolon);
			this.Controls.Add(this.cbCodeStyle);
			this.Controls.Add(this.lblCodeStyle);
			this.Controls.Add(this.lblCodeStyleCategory);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.lblGeneralCategory);
			this.Controls.Add(this.panelHorizontalLine1);
			this.Name = "GeneralFormattingOptionsPage";
			this.Load += new System.EventHandler(this.GeneralFormattingOptionsPage_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
