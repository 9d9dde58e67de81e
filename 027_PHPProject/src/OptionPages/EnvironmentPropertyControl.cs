/*
 * Lays out a two-column Windows Forms table of labels and text boxes for the startup file, the
 * script arguments, the interpreter arguments and the working directory. The constructor builds
 * the rows once and adds the table to the control. The UpdateContent override then binds each box
 * to its project property in the current Settings, so the boxes show and edit those values.
 */
namespace PHP.Project.OptionPages
{
    using System.Windows.Forms;
    using Renvilia.PHP.Nodes.Project;

    /// <summary>
    /// The CLI environment page: how the console script is started.
    /// </summary>
    internal class EnvironmentPropertyControl : BasePropertyControl
    {
        readonly TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        readonly TextBox textStartupFile = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox textArguments = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox textInterpreterArguments = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox textWorkingDirectory = new TextBox { Dock = DockStyle.Fill };

        public EnvironmentPropertyControl(Microsoft.VisualStudioTools.Project.CommonPropertyPage page)
            : base(page)
        {
            // The first column fits its labels and the second takes all remaining width, so the
            // Fill-docked text boxes stretch with the page.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow("Startup file:", textStartupFile);
            AddRow("Script arguments:", textArguments);
            AddRow("Interpreter arguments:", textInterpreterArguments);
            AddRow("Working directory:", textWorkingDirectory);
            Controls.Add(table);
            Name = nameof(EnvironmentPropertyControl);
        }

        /// <summary>
        /// With ColumnCount 2 the table puts the label and then the control into the next two
        /// cells, so each call fills one row and the call order sets the row order.
        /// </summary>
        void AddRow(string label, Control control)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }

        protected override void UpdateContent()
        {
            BindProperty(textStartupFile, Settings, ProjectProperties.StartupFile);
            BindProperty(textArguments, Settings, ProjectProperties.CommandLineArguments);
            BindProperty(textInterpreterArguments, Settings, ProjectProperties.InterpreterArguments);
            BindProperty(textWorkingDirectory, Settings, ProjectProperties.WorkingDirectory);
        }
    }
}
