/// <summary>
/// Holds a static table of four resource strings and PropertyBag, the base for schema items, which
/// keeps values in a string array aligned by position with a names array.
/// </summary>
internal static class StringTable
{
    internal static string[] Names = new string[]
    {
        ResourceStrings.DecodeString(233567984),
        ResourceStrings.DecodeString(233567440),
        ResourceStrings.DecodeString(233567605),
        ResourceStrings.DecodeString(233568132)
    };
}

internal class PropertyBag
{
    HtmlSchema _schema;
    string[] _names;
    string[] _values;

    public PropertyBag(string[] names, HtmlSchema schema)
    {
        this.SetNames(names);
        // The values array has the same length as the names array, so valid slot indexes run from
        // 0 to names.Length - 1, and unset slots are null.
        this.SetValues(new string[names.Length]);
        this.SetSchema(schema);
    }

    public HtmlSchema GetSchema()
    {
        return this._schema;
    }

    private void SetSchema(HtmlSchema schema)
    {
        this._schema = schema;
    }

    public string[] GetNames()
    {
        return this._names;
    }

    private void SetNames(string[] names)
    {
        this._names = names;
    }

    public string[] GetValues2()
    {
        return this._values;
    }

    public void SetValues(string[] values)
    {
        this._values = values;
    }

    /// <summary>
    /// Virtual so that SchemaElement can fall back to its scope when a slot is null.
    /// </summary>
    public virtual string GetValue2(int index)
    {
        return this.GetValues2()[index];
    }

    public virtual void SetValue(int index, string value)
    {
        this.GetValues2()[index] = value;
    }
}
