using Microsoft.VisualStudio.GraphModel;

namespace PHP.VisualStudio.Language.Progression
{
    /// <summary>
    /// PHAR file DGML scheme.
    /// </summary>
    internal static class PharGraphScheme
    {
        /// <summary>
        /// All PHAR properties and categories live in this one schema.
        /// </summary>
        public static readonly GraphSchema Schema = new GraphSchema("PharGraph");

        /// <summary>
        /// Holds the archive's project on every PHAR node so children can be built without a fresh
        /// lookup.
        /// </summary>
        public static readonly GraphProperty PharProjectProperty = Schema.Properties.AddNewProperty("PharProject", typeof(Renvilia.PHP.Nodes.Project.IPharProject));

        public static readonly GraphCategory PharNodeCategory = Schema.Categories.AddNewCategory("PharNodeCategory");    // common category for all Phar entries, folders and phar file itselft (i.e. Reset Cache command caches Project Referencees node - [+] expand)

        public static readonly GraphCategory PharEntryCategory = Schema.Categories.AddNewCategory("PharEntryCategory");   // single entry file category (i.e. Navigate To, Show Dependents)
        
        public static readonly GraphCategory PharFolderCategory = Schema.Categories.AddNewCategory("PharFolderCategory");
    }

    /// <summary>
    /// PHP code DGML scheme.
    /// </summary>
    internal static class PhpNodeScheme
    {
        /// <summary>
        /// Properties and categories for PHP code nodes.
        /// </summary>
        public static readonly GraphSchema Schema = new GraphSchema("PhpNode");

        public static readonly GraphProperty PhpFileInfoProperty = Schema.Properties.AddNewProperty("PhpFileInfo", typeof(Renvilia.PHP.Nodes.Project.IFileInfo));

        public static readonly GraphProperty NodeProperty = Schema.Properties.AddNewProperty("Node", typeof(Renvilia.PHP.Nodes.INode));


        public static readonly GraphCategory PhpFunctionCategory = Schema.Categories.AddNewCategory("PhpFunctionCategory");

        public static readonly GraphCategory PhpTypeCategory = Schema.Categories.AddNewCategory("PhpTypeCategory");

        public static readonly GraphCategory PhpPropertyCategory = Schema.Categories.AddNewCategory("PhpPropertyCategory");

        public static readonly GraphCategory PhpConstantCategory = Schema.Categories.AddNewCategory("PhpConstantCategory");
    }
}
