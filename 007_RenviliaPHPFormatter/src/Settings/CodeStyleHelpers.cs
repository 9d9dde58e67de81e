using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Formatter.Settings;

/// <summary>
/// Gets an <see cref="IEnumerable{T}"/> of all <see cref="CodeStyle"/> values.
/// </summary>
public static class CodeStyleHelpers
{
    /// <summary>
    /// Gets all known <see cref="CodeStyle"/> values.
    /// </summary>
    public static IEnumerable<CodeStyle> GetCodeStyles() => Enumerable.Range(0, 11).Select((i) => (CodeStyle)i);

    /// <summary>
    /// Gets the display text for the given <see cref="CodeStyle"/> value.
    /// </summary>
    /// <param name="style">The <see cref="CodeStyle"/> to get the display text for.</param>
    public static string ToDisplayText(CodeStyle style)
    {
        // Styles without a case here display as their enum member name. This includes any of the
        // eleven values from GetCodeStyles not listed below.
        switch (style)
        {
            case CodeStyle.PSR2: return "PSR-2";
            case CodeStyle.PSR12: return "PSR-12";
            case CodeStyle.PER: return "PER";
            case CodeStyle.WordPress: return "WordPress";
            case CodeStyle.KaR: return "K&R";
            case CodeStyle.PHPTools: return "PHP Tools";
            default: return style.ToString();
        }
    }
}
