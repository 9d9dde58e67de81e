/*
 * Describes a schema file by path, name, friendly name and three flags. Private setters fix these
 * values at construction. LoadedSchemaFile adds a reference to the HtmlSchema loaded from that
 * file, and that reference can still be set afterwards.
 */
using Renvilia.VisualStudio.Html.Schemas;

internal class SchemaFileInfo : IHtmlSchemaFile
{
    private string _file;
    private string _name;
    private string _friendlyName;
    private bool _isMobile;
    private bool _isNonBrowseable;
    private bool _isSupplemental;

    /// <summary>
    /// Copies every value from another IHtmlSchemaFile at construction time.
    /// </summary>
    public SchemaFileInfo(IHtmlSchemaFile file)
        : this(file.File, file.Name, file.FriendlyName, file.IsMobile, file.IsNonBrowseable, file.IsSupplemental)
    {

    }

    /// <summary>
    /// Defaults are an empty friendly name, not mobile, non-browseable, and not supplemental.
    /// </summary>
    public SchemaFileInfo(string file, string name)
        : this(file, name, string.Empty, false, true, false)
    {
    }

    /// <summary>
    /// The other two constructors forward to this one.
    /// </summary>
    public SchemaFileInfo(string file, string name, string friendlyName, bool isMobile, bool isNonBrowseable, bool isSupplemental)
    {
        this.File = file;
        this.Name = name;
        this.FriendlyName = friendlyName;
        this.IsMobile = isMobile;
        this.IsNonBrowseable = isNonBrowseable;
        this.IsSupplemental = isSupplemental;
    }

    public string File
    {
        get
        {
            return this._file;
        }
        private set
        {
            this._file = value;
        }
    }

    public string Name
    {
        get
        {
            return this._name;
        }
        private set
        {
            this._name = value;
        }
    }

    public string FriendlyName
    {
        get
        {
            return this._friendlyName;
        }
        private set
        {
            this._friendlyName = value;
        }
    }


    public bool IsMobile
    {
        get
        {
            return this._isMobile;
        }
        private set
        {
            this._isMobile = value;
        }
    }

    public bool IsNonBrowseable
    {
        get
        {
            return this._isNonBrowseable;
        }
        private set
        {
            this._isNonBrowseable = value;
        }
    }

    public bool IsSupplemental
    {
        get
        {
            return this._isSupplemental;
        }
        private set
        {
            this._isSupplemental = value;
        }
    }
}

/// <summary>
/// Extension of file class with reference to the loaded schema
/// </summary>
internal sealed class LoadedSchemaFile : SchemaFileInfo
{
    private HtmlSchema _schema;

    /// <summary>
    /// Copies the file description but leaves the schema null until SetSchema is called.
    /// </summary>
    public LoadedSchemaFile(IHtmlSchemaFile file)
        : base(file)
    {

    }

    /// <summary>
    /// The friendly name is always empty on this path.
    /// </summary>
    public LoadedSchemaFile(HtmlSchema schema, string file, string name, bool isMobile, bool isNonBrowseable, bool isSupplemental)
        : base(file, name, string.Empty, isMobile, isNonBrowseable, isSupplemental)
    {
        this.SetSchema(schema);
    }

    public HtmlSchema GetSchema()
    {
        return this._schema;
    }

    /// <summary>
    /// The setter is public, so the schema can be attached or replaced after construction.
    /// </summary>
    public void SetSchema(HtmlSchema schema)
    {
        this._schema = schema;
    }
}
