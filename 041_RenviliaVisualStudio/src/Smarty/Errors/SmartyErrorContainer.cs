/*
 * Per-buffer list of error tags: AddError fills it, ClearError empties it, and
 * SmartySyntaxReporter reads it through Errors.
 */
using Microsoft.VisualStudio.Text.Tagging;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Smarty.Errors
{
    public class SmartyErrorContainer
    {
        public List<ITagSpan<ErrorTag>> _errors = new List<ITagSpan<ErrorTag>>();

        public List<ITagSpan<ErrorTag>> Errors => _errors;

        public void ClearError() => _errors.Clear();

        public void AddError(ITagSpan<ErrorTag> tag) => _errors.Add(tag);
    }
}
