namespace PHP.Debugger.Server
{
    /// <summary>
    /// Registration of the debugger server with a DBGp proxy, so the proxy forwards the engine
    /// connections for an IDE key to this server.
    /// </summary>
    public interface IProxyHandler
    {
        /// <summary>
        /// Registers the IDE key and the listening port with the proxy (proxyinit).
        /// </summary>
        void Register();

        /// <summary>
        /// Removes the registration of the IDE key from the proxy (proxystop).
        /// </summary>
        void Unregister();
    }
}
