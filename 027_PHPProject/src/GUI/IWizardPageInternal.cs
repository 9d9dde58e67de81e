namespace PHP.Project.GUI
{
    /// <summary>
    /// A page of a <see cref="WizardDialog"/> that tells the dialog whether it may move on from
    /// the page and whether the page is the one the wizard finishes on.
    /// </summary>
    internal interface IWizardPageInternal
    {
        /// <summary>Whether the input on the page is complete, so the wizard may go to the next page.</summary>
        bool IsValid { get; }

        /// <summary>Whether reaching this page finishes the wizard.</summary>
        bool IsFinishPage { get; }
    }
}
