using System;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    /// <summary>
    /// The compose features that the options turn on.
    /// </summary>
    [Flags]
    public enum ComposeContextFeatures
    {
        Standard = 1,
        AI = 2,
    }
}
