namespace PHP.Project.OptionPages
{
    partial class BasePropertyControl
    {
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BasePropertyControl
            // 
            this.Name = "BasePropertyControl";
            this.ResumeLayout(false);
        }
    }
}
