using System.Text.Json;

namespace Renvilia.LanguageServer;

/// <summary>
/// Json configuration keyword handler.
/// </summary>
/// <param name="path">Option path, subarrays are separated by dot '.'.</param>
/// <param name="value">Current option value to be set.</param>
public delegate void OptionHandler(string path, JsonElement value);
