/*
 * Read-only view of an extract-function result: where the new definition goes, its text and call,
 * any error, the selected elements, parameters, variable counts, returns, and whether it becomes a
 * function or method.
 */
using Renvilia.PHP.Text;
using TextSpan = Renvilia.PHP.Text.Span;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring
{
    public interface IExtractFunction
    {
        TextSpan NewFunctionDefitionPosition { get; }

        string NewFunctionDefinition { get; }

        string NewFunctionCall { get; }

        bool Error { get; }

        string ErrorMessage { get; }

        bool Returns { get; }

        LangElementList Elements { get; }

        bool ContainsReturnValue { get; }

        int ParamsCount { get; }

        IEnumerable<ExtractMethodParameter> Params { get; }

        int VarsAssignedCount { get; }

        int VarsReadCount { get; }

        ExtractMethodType ExtractMethodType { get; }
    }
}
