namespace PHP.Project
{
    /// <summary>
    /// The IDE's service over Internet Explorer as the default browser (also the service type).
    /// Methods return an HRESULT.
    /// </summary>
    public interface IWebBrowserService
    {
        /// <summary>
        /// Whether the browser the service started is still running.
        /// </summary>
        int IsRunning(out bool isRunning);

        /// <summary>
        /// Opens <paramref name="url"/> in Internet Explorer when it is the default browser;
        /// <paramref name="launched"/> tells whether it did.
        /// </summary>
        int LaunchIEBrowserIfDefault(string url, out bool launched);

        /// <summary>
        /// Id of the browser process the service started.
        /// </summary>
        int GetProcessID(out uint processId);

        /// <summary>
        /// Opens <paramref name="url"/> in the browser the service runs.
        /// </summary>
        int Launch(string url);
    }
}
