/*
 * Lazily walks the manager's schema files and yields each one whose schema passes an optional
 * predicate. A file that returns no schema gets a placeholder built from its own name and flags,
 * so the predicate still has a schema to test.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas
{
    #region Schema Manager

    /// <summary>
    /// Simple Html Schmema Manager. 
    /// </summary>
    public sealed partial class Manager
    {
        #region Scanning

        /// <summary>
        /// Iterates all schemas.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public IEnumerable<IHtmlSchemaFile> GetSchemaFilesEnumerator(Predicate<IHtmlSchema> filter = null)
        {
            // Runs only when the caller iterates, so schemaFiles is read at that moment.
            foreach (var file in schemaFiles)
            {
                HtmlSchema schema = file.GetSchema();
                if (schema == null)
                {
                    // The placeholder is rebuilt on every pass and never stored.
                    schema = new HtmlSchema(string.Empty);
                    schema.GetValues2()[1] = file.Name;
                    schema.GetValues2()[7] = file.FriendlyName;
                    schema.GetValues2()[17] = file.IsNonBrowseable.ToString();
                    schema.GetValues2()[13] = file.IsMobile.ToString();
                    schema.GetValues2()[15] = file.IsSupplemental.ToString();
                }
                // With no filter, every file is yielded. The predicate judges the schema, but the
                // file is what is returned.
                if (filter != null && !filter(schema)) continue;
                yield return file;
            }
        }

        #endregion
    }
    #endregion
}
