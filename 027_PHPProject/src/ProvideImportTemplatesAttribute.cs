/*
 * Registration attribute that writes the project type's registry entries. A Projects key under the
 * braced GUID names the package and sets phpproj as the default extension. An ImportTemplates
 * subkey points at the wizard page class, the template folder and the project file used for
 * imports.
 */
using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace PHP.Project
{
	internal class ProvideImportTemplatesAttribute : RegistrationAttribute
	{
		private readonly string _guid;
		private readonly string _projectType;
		private readonly string _templateDir;
		private readonly string _webProject;

		internal const string WizardPageObjectAssembly = "Renvilia.VisualStudio.Wizards";

		public ProvideImportTemplatesAttribute(string projectType, string guid, string templateDir, string webProject)
		{
			_projectType = projectType;
			// Parsing and then formatting as "B" yields the braced form whatever the input style;
			// an invalid string throws when the attribute is constructed.
			_guid = Guid.Parse(guid).ToString("B");
			_templateDir = templateDir;
			_webProject = webProject;
		}

		public override void Register(RegistrationContext context)
		{
			Key packageKey = context.CreateKey("Projects\\" + _guid);
			packageKey.SetValue("Package", _guid);
			packageKey.SetValue("DefaultProjectExtension", "phpproj");

			Key templateKey = context.CreateKey("Projects\\" + _guid + "\\ImportTemplates");
			templateKey.SetValue("ProjectType", _projectType);
			templateKey.SetValue("WizardPageObjectAssembly", WizardPageObjectAssembly);
			templateKey.SetValue("WizardPageObjectClass", "Renvilia.VisualStudio.Wizards.PageManager");
			templateKey.SetValue("ImportProjectsDir", _templateDir);
			templateKey.SetValue("ClassLibProjectFile", _webProject);
		}

		public override void Unregister(RegistrationContext context)
		{
		}
	}
}
