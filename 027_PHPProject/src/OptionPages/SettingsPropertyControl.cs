/*
 * A WinForms project property control that shows project settings in a single PropertyGrid.
 * UpdateContent collects the general setting keys and each framework's used keys, each tagged with
 * a category. It wraps them with Settings into a PropertyGridObject for the grid. It then
 * subscribes to changes in the project's framework list, so adding or removing a framework
 * rebuilds the grid on the UI thread. Disposal removes that subscription.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudioTools.Project;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio;
using System.Linq;

#endregion

namespace PHP.Project.OptionPages
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
	internal class SettingsPropertyControl : BasePropertyControl
	{
		#region Variables

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private PropertyGrid propertyGrid;

		#endregion

		#region Model

		/// <summary>
		/// An empty collection returns the shared empty array. Any other sequence is projected
		/// lazily into one node per key, each carrying the given category.
		/// </summary>
		IEnumerable<PropertyGridObject.PropertyNode> AsPropertyNodes(string category, IEnumerable<IPropertyKey> properties)
		{
			if (properties is ICollection<IPropertyKey> collection && collection.Count == 0)
				return ArrayUtils<PropertyGridObject.PropertyNode>.Empty;

			return properties.Select(p => new PropertyGridObject.PropertyNode(p, category));
		}

		/// <summary>
		/// The keys shown under the "General" category, ahead of any framework keys.
		/// </summary>
		readonly ICollection<IPropertyKey> GeneralProperties = new IPropertyKey[]
		{
			ProjectProperties.IncludePaths,
			ProjectProperties.EnvironmentVariables,
		};

		#endregion

		#region Initialization

		public SettingsPropertyControl(CommonPropertyPage page)
			: base(page)
		{
			InitializeComponent();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Sets the content of the text box split by semicolons.
		/// </summary>
		private static void SetStrings(Control ctrl, string[] values)
		{
			// Whitespace-only entries are dropped before joining. For example, ["a", " ", "b"]
			// becomes "a;b", and a null array clears the text.
			ctrl.Text = (values != null) ? String.Join(";", values.Where(s => !string.IsNullOrWhiteSpace(s))) : String.Empty;
		}

		/// <summary>
		/// Gets the content of the text box split by semicolons.
		/// </summary>
		private static string[] GetStrings(Control ctrl)
		{
			// Empty entries are removed but whitespace-only ones are kept. For example, "a;;b"
			// gives ["a", "b"], while "a; ;b" gives ["a", " ", "b"].
			return ctrl.Text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		#endregion

		protected override void UpdateContent()
		{
			var properties = new List<PropertyGridObject.PropertyNode>();
			properties.AddRange(AsPropertyNodes("General", GeneralProperties));
			// Each framework's name becomes the category of its keys, so a framework with no used
			// properties adds nothing.
			properties.AddRange(Project.Frameworks.SelectMany(f => AsPropertyNodes(f.Name, f.UsedProjectProperties)));

			try
			{
				// A failure building the grid object is shown in a message box instead of
				// propagating, and the subscription below still runs.
				propertyGrid.SelectedObject = new PropertyGridObject(properties, Settings);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			// This runs on every rebuild; HookFrameworksChanged removes the handler before adding
			// it, so repeated calls leave exactly one subscription.
			HookFrameworksChanged(true);
		}

		private void HookFrameworksChanged(bool attach)
		{
			if (Project != null)
			{
				Project.Frameworks.CollectionChanged -= Frameworks_CollectionChanged;

				if (attach)
				{
					Project.Frameworks.CollectionChanged += Frameworks_CollectionChanged;
				}
			}
		}

		private void Frameworks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// The rebuild is queued onto the UI thread object from ShellUtils rather than run
			// inside the collection-change handler.
			ShellUtils.GetUIThread().InvokeAsync(UpdateContent);
		}

		protected override void OnDispose()
		{
			// Detaching before base disposal keeps a later framework change from rebuilding a
			// disposed control.
			HookFrameworksChanged(false);

			base.OnDispose();
		}

		private void btnIncludePath_Click(object sender, EventArgs e)
		{
		}

		private void btnEnvVars_Click(object sender, EventArgs e)
		{

		}

		private void txtEnvVars_TextChanged(object sender, EventArgs e)
		{

		}

		private void lblEnvVars_Click(object sender, EventArgs e)
		{

		}

		private void txtIncludePath_TextChanged(object sender, EventArgs e)
		{

		}

		private void lblIncludePath_Click(object sender, EventArgs e)
		{

		}

		private void lblGeneral_Click(object sender, EventArgs e)
		{

		}

		private void hr1_Click(object sender, EventArgs e)
		{

		}

		#region Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only the designer container is disposed here; the grid belongs to Controls and is
			// handled by the base disposal.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.propertyGrid = new System.Windows.Forms.PropertyGrid();
			this.SuspendLayout();
			// 
			// propertyGrid
			// 
			this.propertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.propertyGrid.Location = new System.Drawing.Point(0, 0);
			this.propertyGrid.Name = "propertyGrid";
			this.propertyGrid.Size = new System.Drawing.Size(557, 320);
			this.propertyGrid.TabIndex = 10;
			// 
			// SettingsPropertyControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.propertyGrid);
			this.Margin = new System.Windows.Forms.Padding(2);
			this.Name = "SettingsPropertyControl";
			this.Size = new System.Drawing.Size(557, 320);
			this.ResumeLayout(false);

		}

		#endregion

	}
}
