/*
 * An options page that keeps the dialog page's standard property grid. Initialize does nothing
 * here, so when SetSettings loads values there is no custom window to refresh afterwards.
 */
using System.Collections.Generic;
using PHP.VisualStudio.Language.OptionPages;
using Microsoft.VisualStudio.Shell;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.OptionPages
{
    /// <summary>
    /// Dialog-Options-Page with List.
    /// </summary>
    class ReformatterOptionsPageWithList<TSelf> : ReformatterOptionsPage<TSelf>
    {
        protected ReformatterOptionsPageWithList(FormatSettingGroup group) : base(group)
        {
        }

        /// <summary>
        /// Initialize page values
        /// </summary>
        public override void Initialize()
        {
        }
    }
}
