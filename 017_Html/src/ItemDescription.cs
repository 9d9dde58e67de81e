/*
 * Holds an immutable pair of description text and URL for schema item help. The shared Empty
 * instance is used wherever no description is available.
 */
using Renvilia.VisualStudio.Html.Schemas;

internal sealed class ItemDescription : IHtmlItemDescription
{
    string _description;
    string _url;

    ItemDescription()
        : this(string.Empty, string.Empty)
    {
    }
    public ItemDescription(string description, string url)
    {
        this.Description = description;
        this.Url = url;
    }

    /// <summary>
    /// Both values are empty strings rather than null, so callers can use them without null checks.
    /// </summary>
    internal static readonly IHtmlItemDescription Empty = new ItemDescription();

    public string Description
    {
        get
        {
            return this._description;
        }
        private set
        {
            this._description = value;
        }
    }

    public string Url
    {
        get
        {
            return this._url;
        }
        private set
        {
            this._url = value;
        }
    }
}
