/*
 * Defines the two-page wizard for a project made from a Composer package: package selection, then
 * project properties, both working on the same NewProjectModel.
 */
using PHP.Project.GUI.CreateProjectWizard;
using System.Collections.Generic;
using System.Windows.Controls;

namespace PHP.Project.GUI.CreateProjectWizard
{
    class NewProjectFromComposerWizard : NewProjectWizard
    {
        public NewProjectFromComposerWizard(NewProjectModel model) : base(model)
        {
        }

        public override IEnumerable<Page> CreatePages()
        {
            yield return new SelectComposerPackagePage(Model);
            yield return new ProjectPropertiesPage(Model);
        }
    }
}
