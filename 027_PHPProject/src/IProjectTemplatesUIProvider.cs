using System.Collections.Generic;

namespace PHP.Project
{
    /// <summary>
    /// Serve as a layer for the UI projectTemplates.
	/// Every project type should be created as implementation for this interface,
	/// including all the relevant metadata
    /// </summary>
    internal interface IProjectTemplateUI
    {
        string Name { get; }

        string Description { get; }

        string LearnMoreLink { get; }

        string PreviewImage { get; }

        /// <summary>
        /// Icon displayed in UI for this project template item.
        /// </summary>
        string Icon { get; }

        /// <summary>
        /// Icon display order in UI. Lower values means higher priority.
        /// </summary>
        int Order { get; }

        /// <summary>
        /// Main language of the project.
        /// </summary>
        string Language { get; }

        /// <summary>
        /// Human readable information about targeted platforms and requirements for the project template.
        /// </summary>
        string Requirements { get; }

        /// <summary>
        /// Tells whether this template can be created for the given runtime.
        /// </summary>
        bool IsCompatibleWith(IPlatformInfo platform);
    }

    internal interface IProjectTemplatesUIProvider
    {
        /// <summary>
        /// Templates offered by the new project wizard.
        /// </summary>
        IEnumerable<IProjectTemplateUI> GetInstallableProjectTemplates();
    }
}
