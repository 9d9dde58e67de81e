/*
 * Immutable pair of description text and URL for a schema item; EmptyDescription is the fallback
 * when none can be found.
 */
namespace Renvilia.VisualStudio.Html.Schemas.Model
{
    internal sealed class ItemDescription : IHtmlItemDescription
    {
        public string Description { get; private set; }

        public string Url { get; private set; }

        private ItemDescription()
            : this(string.Empty, string.Empty)
        {
        }

        public ItemDescription(string description, string url)
        {
            this.Description = description;
            this.Url = url;
        }

        /// <summary>
        /// Shared instance with both strings empty, built through the private parameterless
        /// constructor.
        /// </summary>
        internal static readonly IHtmlItemDescription EmptyDescription = new ItemDescription();
    }
}
