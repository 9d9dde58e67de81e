namespace PHP.VisualStudio.ServerCommon
{
    /// <summary>
    /// A web server process started for a project.
    /// </summary>
    internal interface IProjectServer
    {
        /// <summary>
        /// Stops the server process.
        /// </summary>
        void Close();

        /// <summary>
        /// Starts the server process unless it runs, and gives its process id.
        /// </summary>
        int EnsureProcessID();
    }
}
