/*
 * Registration attribute that writes per-language options under Languages\Language
 * Services\<language name> when the package is registered. Values are kept in a hashtable, and
 * Register writes each one by type: bool as a 1/0 integer, int as-is, anything else as a string.
 */
using System.Collections;
using System.Globalization;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language
{
    public class ProvideLanguageService2Attribute : RegistrationAttribute
    {
        /// <summary>
        /// Holds only options that were explicitly set, so unset options are not written to the
        /// registry.
        /// </summary>
        private readonly Hashtable optionsTable;

        private const string languages = @"Languages";
        private const string languageServices = @"Languages\Language Services";
        private const string ShowBraceCompletionKey = @"ShowBraceCompletion";

        public ProvideLanguageService2Attribute(string strLanguageName) {
            this.LanguageName = strLanguageName;
            optionsTable = new Hashtable();
        }

        public string LanguageName { get; private set; }

        /// <summary>
        /// Returns the registry subkey name for this language service.
        /// </summary>
        private string LanguageServicesKeyName => string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", languageServices, LanguageName);

        public bool ShowBraceCompletion {
            get {
                object value = optionsTable[ShowBraceCompletionKey];
                // Reads false when the option was never set, because the hashtable then has no
                // entry.
                return value != null && (bool)value;
            }
            set {
                optionsTable[ShowBraceCompletionKey] = value;
            }
        }

        public override void Register(RegistrationContext context)
        {
            using (var childKey = context.CreateKey(this.LanguageServicesKeyName))
            {
                foreach (var key in optionsTable.Keys)
                {
                    var value = key.ToString();
                    if (optionsTable[key] is bool) {
                        // Booleans are stored as the integers 1 and 0 rather than as text; for
                        // example, ShowBraceCompletion = true is written as 1.
                        int i = ((bool)optionsTable[key] == true) ? 1 : 0;
                        childKey.SetValue(value, i);
                    }
                    else if (optionsTable[key] is int) {
                        childKey.SetValue(value, (int)optionsTable[key]);
                    }
                    else {
                        string strValue = optionsTable[key].ToString();
                        childKey.SetValue(value, strValue);
                    }
                }
            }
        }

        /// <summary>
        /// Empty, so unregistering removes nothing that Register wrote.
        /// </summary>
        public override void Unregister(RegistrationContext context) {}
    }
}
