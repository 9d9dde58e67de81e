namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// A module of the debuggee, carried by <see cref="ModuleLoadedEventArgs"/>. The DBGp engine
    /// reports no modules, so nothing here creates one.
    /// </summary>
    internal sealed class PhpModule
    {
    }
}
