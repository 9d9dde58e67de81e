/*
 * Registers the name tag and reads an optional variable name from the first word of its Text.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("name")]
    public sealed class NameTag : CommonTag
    {
        public bool HasVariableName(out VariableNameRef varname)
        {
            var span = Text.AsSpan();
            // A null or empty Text gives an invalid span, a null name and false.
            if (span.IsEmpty == false)
            {
                // The first word ends at the first space or tab, or at the end of the text.
                var firstws = span.IndexOfAny(' ', '\t');
                if (firstws < 0) firstws = span.Length;

                // A leading dollar sign is skipped; for example "$foo bar" gives start 1, firstws
                // 4 and name "foo".
                var start = (span[0] == '$') ? 1 : 0;
                var nameSpan = span.Slice(start, firstws - start);

                // The span is relative to Text and runs from 0 to firstws, so it includes the
                // dollar sign.
                varname = new VariableNameRef(Span.FromBounds(0, firstws), nameSpan.ToString());

                // A lone "$" yields an empty name and false, though varname is still set.
                return start < firstws;
            }
            else
            {
                varname = new VariableNameRef(Span.Invalid, null);
                return false;
            }
        }

        public VariableNameRef Variable
        {
            get
            {
                HasVariableName(out var varname);
                return varname;
            }
        }
    }
}
