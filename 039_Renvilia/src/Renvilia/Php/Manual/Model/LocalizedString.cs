using System.Collections.Generic;

#nullable enable

namespace Renvilia.PHP.Manual.Model
{
    /// <summary>
    /// Localized strings.
    /// </summary>
    /// <remarks>
    /// Dictionary <c>(culture, localized_string)</c>.
    /// </remarks>
    public class LocalizedString : Dictionary<string, string>
    {
    }
}
