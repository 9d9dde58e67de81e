/*
 * A generic property page that hosts one BasePropertyControl and forwards the page lifecycle to
 * it. Setting Hierarchy hands it to the control to resolve the project, LoadSettings runs with
 * Loading raised, and Apply commits the control's buffered settings before clearing IsDirty.
 */
using Microsoft.VisualStudioTools.Project;
using System;
using System.Windows.Forms;

namespace PHP.Project.OptionPages
{
    class BasePropertyPage<TControl> : CommonPropertyPage where TControl : BasePropertyControl
    {
        readonly string _name;
        readonly TControl _control;

        public BasePropertyPage(string name, Func<CommonPropertyPage, TControl> controlFact)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("namne");
            }
            if (controlFact == null)
            {
                throw new ArgumentNullException(nameof(controlFact));
            }

            _name = name;
            // The factory receives this page so the control can set IsDirty on it; it runs once,
            // here.
            _control = controlFact(this);
        }

        public override Control Control => _control;

        internal override Microsoft.VisualStudio.Shell.Interop.IVsHierarchy Hierarchy
        {
            get { return base.Hierarchy; }
            set
            {
                base.Hierarchy = value;
                _control.SetProjectNode(value);
            }
        }

        public override string Name => _name;

        public override void Apply()
        {
            _control.Apply();
            // Reached only if the control's Apply does not throw, so a failed validation leaves
            // the page dirty.
            IsDirty = false;
        }

        public override void LoadSettings()
        {
            Loading = true;
            try
            {
                _control.LoadSettings();
            }
            finally
            {
                // Reset in finally so an exception during loading does not leave the page marked
                // as loading.
                Loading = false;
            }
        }
    }
}
