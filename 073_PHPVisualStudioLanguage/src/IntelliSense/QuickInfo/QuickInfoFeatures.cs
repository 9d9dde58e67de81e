using System;

namespace PHP.VisualStudio.Language.IntelliSense.QuickInfo
{
    /// <summary>
    /// Form of the content <see cref="QuickInfoContentHelper"/> builds.
    /// </summary>
    [Flags]
    internal enum QuickInfoFeatures
    {
        None = 0,
        /// <summary>Plain text.</summary>
        AsString = 1,
        /// <summary>A WPF text block with classified tokens.</summary>
        AsWpf = 2,
        /// <summary>Symbols in the WPF content navigate to their definition when clicked.</summary>
        ClickableSymbols = 4,
        /// <summary>The content of editor tooltips.</summary>
        DefaultTooltipFeatures = AsWpf,
    }
}
