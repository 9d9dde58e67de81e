using System.Collections.Generic;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    partial class CodeConversionComposer
    {
        /// <summary>
        /// Whether the previous token ended the last item of a list that gets a trailing comma when it is wrapped:
        /// array items, call arguments, closure <c>use</c> variables or declared parameters, as the settings
        /// (AddCommaAfterLast...) ask. The current token (a line break) then comes before the closing bracket.
        /// </summary>
        bool WasLastItem()
        {
            if (_previousNode == null || _lookbackToken1 == Tokens.T_COMMA || _lookbackToken1.IsWhitespace() || _lookbackToken1.IsComment())
            {
                return false;
            }

            // the list owner is the current node; the item is the child of it containing the previous token
            var owner = Context.Scope.FirstOrDefault();
            var item = _previousNode as ILangElement;
            while (item != null && item.ContainingElement != owner)
            {
                item = item.ContainingElement;
            }

            if (item == null || owner == null)
            {
                return false;
            }

            switch (owner)
            {
                case ArrayEx arr:
                    return IsLast(arr.Items, item) && _settings.GetSettingValue<bool>(KnownSettings.AddCommaAfterLastArrayElement);

                case FunctionCall call:
                    return IsLast(call.CallSignature.Parameters, item) && _settings.GetSettingValue<bool>(KnownSettings.AddCommaAfterLastCallParameter);

                case NewEx newEx:
                    return IsLast(newEx.CallSignature.Parameters, item) && _settings.GetSettingValue<bool>(KnownSettings.AddCommaAfterLastCallParameter);

                case LambdaFunctionExpr lambda when lambda.UseParams != null && lambda.UseParams.Contains(item as FormalParam):
                    return IsLast(lambda.UseParams, item) && _settings.GetSettingValue<bool>(KnownSettings.AddCommaAfterLastClosureUse);

                case IFunctionDeclaration decl:
                    return IsLast(decl.Signature.FormalParams, item) && _settings.GetSettingValue<bool>(KnownSettings.AddCommaAfterLastDeclParameter);
            }

            return false;
        }

        static bool IsLast<T>(IList<T> list, ILangElement item) where T : class
            => list != null && list.Count != 0 && ReferenceEquals(list[list.Count - 1], item);
    }
}
