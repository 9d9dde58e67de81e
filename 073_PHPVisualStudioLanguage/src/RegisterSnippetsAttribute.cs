using System;
using System.Globalization;
using System.IO;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Declaration of code snippets registration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RegisterSnippetsAttribute : RegistrationAttribute
    {
        /// <summary>
        /// Attribute
        /// </summary>
        /// <param name="languageGuid">LanguageGuid</param> 
        /// <param name="showRoots">Flag whether code snippets are shown directly as a node (not a folder).</param>
        /// <param name="displayName">Resource ID of display name.</param>
        /// <param name="languageStringId">Language identification.</param>
        /// <param name="indexPath">Path to index.xml that might be relative to this package dll.</param>
        /// <param name="forceCreateDirectories">Directories to be created.</param>
        /// <param name="paths">Relative paths of working directory.</param>
        public RegisterSnippetsAttribute(string languageGuid, bool showRoots,
          short displayName,
          string languageStringId,
          string indexPath,
          string forceCreateDirectories,
          string paths)
        {
            // Throws if languageGuid is not a valid GUID string, so a bad attribute argument fails
            // when the attribute is instantiated, not when registering.
            _languageGuid = new Guid(languageGuid);
            _showRoots = showRoots;
            _displayName = displayName;
            _languageStringId = languageStringId;
            _indexPath = indexPath;
            _forceCreateDirectories = forceCreateDirectories;
            _paths = paths;
        }

        private Guid _languageGuid;

        /// <summary>
        /// Language GUID. If it is not specified, language service is used.
        /// </summary>
        public string LanguageGuid { get { return _languageGuid.ToString("B"); } }

        private bool _showRoots;

        /// <summary>
        /// Flag whether code snippets are shown directly as a node (not a folder).
        /// </summary>
        public bool ShowRoots { get { return _showRoots; } }

        private short _displayName;

        /// <summary>
        /// Resource ID of display name.
        /// </summary>
        public short DisplayName { get { return _displayName; } }

        private string _languageStringId;

        /// <summary>
        /// Language identification.
        /// </summary>
        public string LanguageStringId { get { return _languageStringId; } }

        private string _indexPath;

        /// <summary>
        /// Path to index.xml that might be relative to this package dll.
        /// </summary>
        public string IndexPath { get { return _indexPath; } }

        private string _forceCreateDirectories;

        /// <summary>
        /// Directories to be created.
        /// </summary>
        public string ForceCreateDirectories { get { return _forceCreateDirectories; } }

        private string _paths;

        /// <summary>
        /// Relative paths of working directory.
        /// </summary>
        public string Paths { get { return _paths; } }

        /// <summary>
        /// Gets the name of the language within the registry.
        /// </summary>
        /// <returns></returns>
        private string LanguageName()
        {
            // Registry subkey under which the snippet manager finds this language; Register and
            // Unregister must build the same path so removal hits the key that was created.
            return string.Format(CultureInfo.InvariantCulture, "Languages\\CodeExpansions\\{0}", LanguageStringId);
        }

        /// <summary>
        /// Registers based on a RegistrationContext.
        /// </summary>
        /// <param name="context">Context for registration.</param>
        public override void Register(RegistrationAttribute.RegistrationContext context)
        {
            // A null context registers nothing rather than throwing.
            if (context == null) return;

            using (Key childKey = context.CreateKey(LanguageName()))
            {
                // The default value of the language key holds the GUID in braced "B" form, for
                // example "{xxxxxxxx-xxxx-...}".
                childKey.SetValue(String.Empty, LanguageGuid);
                string indexPath = context.ComponentPath;
                indexPath = Path.Combine(indexPath, IndexPath);
                // IndexPath is resolved against the package folder, so a relative value such as
                // "Snippets\index.xml" becomes an absolute path before escaping.
                indexPath = context.EscapePath(Path.GetFullPath(indexPath));
                string displayname = DisplayName.ToString(CultureInfo.InvariantCulture);
                childKey.SetValue("DisplayName", displayname);
                childKey.SetValue("IndexPath", indexPath);
                // The language id is stored lowercased here, while the ForceCreateDirs and Paths
                // value names below keep the original casing.
                childKey.SetValue("LangStringId", LanguageStringId.ToLowerInvariant());
                childKey.SetValue("Package", context.ComponentType.GUID.ToString("B"));
                childKey.SetValue("ShowRoots", ShowRoots ? 1 : 0);

                string workdir = context.ComponentPath;
                workdir = Path.Combine(workdir, ForceCreateDirectories);

                // Like IndexPath, the directory is made absolute relative to the package folder
                // before escaping.
                workdir = context.EscapePath(Path.GetFullPath(workdir));
                // The leading semicolon separates the package directory from the per-user folder,
                // so the stored value is a two-entry path list.
                string subdir = @";%MyDocs%\Code Snippets\Phalanger\My Code Snippets\";
                using (Key key = childKey.CreateSubkey("ForceCreateDirs"))
                    key.SetValue(LanguageStringId, workdir + subdir);
                using (Key key = childKey.CreateSubkey("Paths"))
                    key.SetValue(LanguageStringId, workdir + subdir);
            }
        }

        /// <summary>
        /// Unregister the snippets.
        /// </summary>
        /// <param name="context">Ignored.</param>
        public override void Unregister(RegistrationAttribute.RegistrationContext context)
        {
            // Removes the whole language key, including the ForceCreateDirs and Paths subkeys
            // created by Register.
            if (context != null) context.RemoveKey(LanguageName());
        }

    }

}
