namespace Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl
{
    /// <summary>
    /// Column of the functions list a header click sorts by.
    /// </summary>
    public enum FunctionsColumn
    {
        Name,
        Called,
        Time,
        SelfTime,
        SelfMem,
        Path,
    }

    /// <summary>
    /// Sort direction of the functions list. <c>None</c> is the state before any header click.
    /// </summary>
    public enum FunctionsSortMode
    {
        None,
        Ascending,
        Descending,
    }
}
