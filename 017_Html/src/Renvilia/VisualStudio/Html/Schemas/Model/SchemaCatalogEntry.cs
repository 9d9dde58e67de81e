/*
 * Catalog record for a schema file that can also carry its loaded SchemaItem.
 */
using System;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
    internal sealed class SchemaCatalogEntry : SchemaFileInfo
    {
        public SchemaItem SchemaItem { get; set; }

        /// <summary>
        /// SchemaItem stays null until assigned.
        /// </summary>
        public SchemaCatalogEntry(IHtmlSchemaFile fileInfo)
            : base(fileInfo)
        {
        }

        /// <summary>
        /// Passes String.Empty as the base's third argument and attaches the given schema item.
        /// </summary>
        public SchemaCatalogEntry(SchemaItem schemaItem, String filePath, String name, Boolean isMobile, Boolean isNonBrowsable, Boolean isSupplemental)
            : base(filePath, name, String.Empty, isMobile, isNonBrowsable, isSupplemental)
        {
            this.SchemaItem = schemaItem;
        }
    }
}
