using Microsoft.WebTools.Languages.Css.TreeItems.AtDirectives;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    /// <summary>
    /// This formatter takes care of AtDirective items.
    /// Normal, top level @ directives are formatted by RuleSetFormatter.
    /// </summary>
    internal sealed class AtDirectiveFormatter : RuleSetFormatter
    {
        #region ICssItemFormatter Members

        public override IEnumerable<Type> ItemTypes
        {
            get
            {
                return new Type[] { typeof(AtDirective) };
            }
        }

        #endregion
    }
}
