/*
 * Keeps the list of schema files and parses each one lazily. The constructor only records the
 * files in one directory, and a schema is parsed on first request by name. LoadSchemaFile adds
 * files from any path and parses them at once. All lookups are case-insensitive linear searches of
 * the shared schemaFiles list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renvilia.VisualStudio.Html.Schemas
{
    public sealed partial class Manager
    {
        private List<LoadedSchemaFile> schemaFiles;

        public Manager(string schemasPath)
        {
            LoadSchemaFiles(schemasPath);
        }

        public IHtmlSchema GetSchema(string name)
        {
            // Takes the first entry whose Name matches ignoring case. A missing name returns null.
            LoadedSchemaFile schemaFile = schemaFiles.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (schemaFile != null)
            {
                // Parsing happens only while no schema is cached, so the friendly-name write into
                // value slot 6 is applied only on that first load.
                if (schemaFile.GetSchema() == null)
                {
                    schemaFile.SetSchema(SchemaReaderBase.LoadSchema(schemaFile.File));
                    if (schemaFile.FriendlyName != null)
                    {
                        schemaFile.GetSchema().GetValues2()[6] = schemaFile.FriendlyName;
                    }
                }
                return schemaFile.GetSchema();
            }
            return null;
        }

        public IEnumerable<IHtmlSchemaFile> EnumerateSchemas(Func<IHtmlSchema, bool> match)
        {
            // Walks a copy of the list, so LoadSchemaFile adding entries meanwhile does not break
            // the iteration. Each step goes through GetSchema, so enumerating parses every
            // unparsed file, and entries whose schema is null are skipped.
            foreach (LoadedSchemaFile schemaFile in schemaFiles.ToList())
            {
                IHtmlSchema schema = GetSchema(schemaFile.Name);
                if (schema != null && match(schema))
                {
                    yield return schemaFile;
                }
            }
        }

        public IHtmlSchema LoadSchemaFile(string file)
        {
            // Matches on the full path, ignoring case. A path already listed returns its cached
            // schema, or null if that entry was never parsed.
            LoadedSchemaFile schemaFile = schemaFiles.FirstOrDefault(f => string.Equals(f.File, file, StringComparison.OrdinalIgnoreCase));
            if (schemaFile == null)
            {
                HtmlSchema schema = SchemaReaderBase.LoadSchema(file);
                // The path is used as both File and Name, so GetSchema must be called with the
                // full path to find this entry.
                schemaFile = new LoadedSchemaFile(schema, file, file, false, false, false);
                schemaFile.GetSchema().GetValues2()[1] = file;
                schemaFiles.Add(schemaFile);
            }
            return schemaFile.GetSchema();
        }

        /// <summary>
        /// Searches only the top directory with an encoded search pattern. Entries start without a
        /// schema until GetSchema parses them.
        /// </summary>
        private void LoadSchemaFiles(string schemasPath)
        {
            schemaFiles = new List<LoadedSchemaFile>();
            foreach (FileInfo fileInfo in new DirectoryInfo(schemasPath).GetFiles(ResourceStrings.DecodeString(233567215), SearchOption.TopDirectoryOnly))
            {
                schemaFiles.Add(new LoadedSchemaFile((HtmlSchema)null, fileInfo.FullName, fileInfo.Name, false, false, false));
            }
        }
    }
}
