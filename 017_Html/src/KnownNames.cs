/// <summary>
/// Holds the fixed list of header property names, decoded once when the class is first used.
/// XmlCacheLoader.ReadHeader looks up each lowercased root attribute name here and uses its
/// position as the schema property slot.
/// </summary>
internal static class KnownNames
{
    /// <summary>
    /// Order matters because an entry's index is the slot it writes to, so reordering or inserting
    /// entries moves values to other slots.
    /// </summary>
    internal static string[] nameList = new string[24]
    {
        ResourceStrings.DecodeString(233569784),
        ResourceStrings.DecodeString(233569765),
        ResourceStrings.DecodeString(233569755),
        ResourceStrings.DecodeString(233567846),
        ResourceStrings.DecodeString(233569737),
        ResourceStrings.DecodeString(233569594),
        ResourceStrings.DecodeString(233569556),
        ResourceStrings.DecodeString(233569545),
        ResourceStrings.DecodeString(233569663),
        ResourceStrings.DecodeString(233569630),
        ResourceStrings.DecodeString(233569458),
        ResourceStrings.DecodeString(233569440),
        ResourceStrings.DecodeString(233569431),
        ResourceStrings.DecodeString(233569421),
        ResourceStrings.DecodeString(233569535),
        ResourceStrings.DecodeString(233569495),
        ResourceStrings.DecodeString(233569487),
        ResourceStrings.DecodeString(233567605),
        ResourceStrings.DecodeString(233569326),
        ResourceStrings.DecodeString(233569292),
        ResourceStrings.DecodeString(233567072),
        ResourceStrings.DecodeString(233569383),
        ResourceStrings.DecodeString(233569367),
        ResourceStrings.DecodeString(233569348)
    };
}
