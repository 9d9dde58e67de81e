using System.Linq;

using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Wrap body of group always
    /// </summary>
    class GroupUseWrapAlways : GroupUseWrapOnEveryItem
    {
        public GroupUseWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(UseStatement element)
        {
            // Checks only the first clause, as the base class does.
            var groupUse = element.Uses.FirstOrDefault() as GroupUse;

            // use X\{ Y, Z} syntax is in use statement and there are enclosing braces => wrap
            return groupUse != null;
        }
    }
}
