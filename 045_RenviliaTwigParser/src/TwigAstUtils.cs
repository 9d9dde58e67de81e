/*
 * Extension helpers that recognize Twig constructs inside a PHP syntax tree and map between Twig
 * filter, function and macro names and their PHP function names. Recognizers such as IsEscape,
 * IsMember and IsSubscript check for a node of a known shape and pull out names or literals from
 * it. Positions and line numbers are attached to tree nodes through their property bags, so later
 * code can read them back with the matching TryGet methods. The name tables and the Full/Short
 * switch methods are kept in step, so each entry in FilterNames and FunctionNames has a PHP
 * mapping.
 */
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser
{
    public static partial class TwigAstUtils
    {
        /// <summary>
        /// Prepended by FullMacroName and stripped by ShortMacroName, so "foo" becomes "macro_foo"
        /// and back.
        /// </summary>
        public const string MacroPrefix = "macro_";

        /// <summary>
        /// Private object instance used as the property key, so only this class can write or read
        /// the stored span.
        /// </summary>
        private static readonly object s_positionInfoKey = new object();

        /// <summary>
        /// Stores the span on the item's value rather than on the item, and silently stores nothing
        /// when the value is null.
        /// </summary>
        internal static void AddPositionInfo(this ArrayItem item, Span span)
        {
            if (item.Value != null)
            {
                item.Value.Properties.SetProperty(s_positionInfoKey, span);
            }
        }

        /// <summary>
        /// Reads the span stored by AddPositionInfo; gives Span.Invalid and false when the value is
        /// null or has no span.
        /// </summary>
        public static bool TryGetPositionInfo(this ArrayItem item, out Span span)
        {
            object span_obj;
            if (item.Value != null && item.Value.Properties.TryGetProperty(s_positionInfoKey, out span_obj))
            {
                span = (Span)span_obj;
                return true;
            }
            span = Span.Invalid;
            return false;
        }

        /// <summary>
        /// The line is stored under the int type key, so an element holds at most one such number;
        /// a null element or a missing number gives -1 and false.
        /// </summary>
        public static bool TryGetDebugInfo(this ILangElement element, out int line)
        {
            if (element != null && element.Properties.TryGetProperty<int>(out line))
            {
                return true;
            }
            line = -1;
            return false;
        }

        /// <summary>
        /// Overwrites any line number already stored on the element.
        /// </summary>
        public static void AddDebugInfo(this LangElement element, int line)
        {
            element.Properties.SetProperty<int>(line);
        }

        public static void RemoveDebugInfo(this LangElement element)
        {
            element.Properties.RemoveProperty<int>();
        }

        /// <summary>
        /// True only for an expression statement whose expression is a direct call named "display",
        /// compared case-insensitively; any other node gives false.
        /// </summary>
        public static bool IsExtends(this LangElement obj)
        {
            if (obj is ExpressionStmt)
            {
                var expression = ((ExpressionStmt)obj).Expression;
                obj = expression;
                return expression is DirectFcnCall && ((DirectFcnCall)obj).FullName.Name.QualifiedName.Name.Value.EqualsOrdinalIgnoreCase("display");
            }
            return false;
        }

        /// <summary>
        /// Cached names compared against call names by the recognizers below.
        /// </summary>
        private static readonly Renvilia.PHP.Syntax.QualifiedName e = new Renvilia.PHP.Syntax.QualifiedName(new Renvilia.PHP.Syntax.Name("e"));
        private static readonly Renvilia.PHP.Syntax.QualifiedName twig_get_attribute = new Renvilia.PHP.Syntax.QualifiedName(new Renvilia.PHP.Syntax.Name("twig_get_attribute"));
        private static readonly Renvilia.PHP.Syntax.QualifiedName twig_escape_filter = new Renvilia.PHP.Syntax.QualifiedName(new Renvilia.PHP.Syntax.Name("twig_escape_filter"));

        /// <summary>
        /// Twig filter names; each entry has a case in FullFilterName, so it maps to a non-null PHP
        /// name.
        /// </summary>
        public static readonly string[] FilterNames = {"date", "date_modify", "format", "replace",
            "number_format", "abs", "round", "url_encode", "json_encode", "convert_encoding",
            "title", "capitalize", "upper", "lower", "striptags", "trim", "nl2br",
            "join", "split",
            "sort", "merge", "batch", "reverse", "length", "slice", "first", "last", "default", "keys", "escape", "e", "raw"};

        /// <summary>
        /// Twig function names; each entry has a case in FullFunctionName.
        /// </summary>
        public static readonly string[] FunctionNames = { "max", "min", "range", "constant", "cycle", "random",
            "date", "include", "source", "attribute" };

        public static readonly string[] Keywords = {"true", "false", "none", "null", "self", "context", "charset",
            "even", "odd", "defined", "constant", "empty", "divisible",
            "same", "by", "as", "iterable", "for", "endfor", "if", "extends", "include", "block",
            "use", "filter", "macro", "import", "from", "set", "spaceless",
            "flush", "do", "embed", "with", "autoescape", "endautoescape", "endblock",
            "only", "ignore", "missing", "endfilter", "endwith", "endset", "endif", "endembed", "else", "elseif",
            "endmacro", "endspaceless"
        };

        /// <summary>
        /// Unwraps single-argument calls until it reaches a literal or array (true) or something
        /// else (false). Example: f(g("x")) unwraps f, then g, reaches "x" and returns true. A call
        /// to twig_escape_filter counts as simple whatever its arguments are.
        /// </summary>
        public static bool IsSimpleDefault(this Expression obj)
        {
            while (true)
            {
                if (obj is Literal || obj is ArrayEx)
                {
                    return true;
                }

                // Checked before the one-argument unwrap, so an escape call is accepted with any
                // number of arguments.
                if (obj is DirectFcnCall && ((DirectFcnCall)obj).FullName.OriginalName == twig_escape_filter)
                {
                    return true;
                }

                if (obj is DirectFcnCall && ((DirectFcnCall)obj).CallSignature.Parameters != null && ((DirectFcnCall)obj).CallSignature.Parameters.Length == 1)
                {
                    obj = ((DirectFcnCall)obj).CallSignature.Parameters[0].Expression;
                    continue;
                }
                return false;
            }
        }

        /// <summary>
        /// Matches a twig_get_attribute call and returns true even when no name is found; the name
        /// is the fourth argument only when it is a string literal, otherwise it stays empty.
        /// </summary>
        public static bool IsMember(this Expression obj, out string name)
        {
            name = string.Empty;
            var fcnCall = obj as DirectFcnCall;
            if (fcnCall != null && fcnCall.FullName.Name.HasValue && fcnCall.FullName.Name.QualifiedName == twig_get_attribute && fcnCall.CallSignature.Parameters != null)
            {
                var paramaters = fcnCall.CallSignature.Parameters;
                if (paramaters.Length > 3 && paramaters[3].Expression is StringLiteral)
                {
                    name = ((StringLiteral) (paramaters[3].Expression)).Value;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the shape (((t = (a op b)) op ...) ? ((x["key"] op ...)) : ...), giving the
        /// parenthesized a op b as name and "key" as subscript. Name can be set even when a later
        /// check fails and false is returned, so callers should rely only on the return value.
        /// </summary>
        public static bool IsSubscript(this Expression obj, out Expression name, out string subscript)
        {
            name = null;
            subscript = string.Empty;
            var encapsedExpression = obj as EncapsedExpression;
            if (encapsedExpression != null && encapsedExpression.Expression is ConditionalEx)
            {
                var conditionalExpression = (ConditionalEx)encapsedExpression.Expression;
                if (conditionalExpression.CondExpr is BinaryEx)
                {
                    var binaryExpression = (BinaryEx)conditionalExpression.CondExpr;
                    if (binaryExpression.LeftExpr is EncapsedExpression)
                    {
                        var condEncapsedExpression = (EncapsedExpression)binaryExpression.LeftExpr;
                        if (condEncapsedExpression.Expression is ValueAssignEx)
                        {
                            var valueAssignExpression = (ValueAssignEx)condEncapsedExpression.Expression;
                            if (valueAssignExpression.RValue is EncapsedExpression)
                            {
                                var assignEncapsedExpression = (EncapsedExpression)valueAssignExpression.RValue;
                                if (assignEncapsedExpression.Expression is BinaryEx)
                                {
                                    // Set before the true-branch checks below, so it stays set on
                                    // a false result from them.
                                    name = assignEncapsedExpression;
                                    if (name != null && conditionalExpression.TrueExpr is EncapsedExpression)
                                    {
                                        var trueExpression = ((EncapsedExpression)conditionalExpression.TrueExpr).Expression;
                                        if (trueExpression is BinaryEx)
                                        {
                                            var leftAccess = ((BinaryEx)trueExpression).LeftExpr as ItemUse;
                                            if (leftAccess != null && leftAccess.Index is StringLiteral)
                                            {
                                                // The assignment and the null check are one
                                                // expression; true only when the literal index has a
                                                // non-null value.
                                                return (subscript = ((StringLiteral)leftAccess.Index).Value) != null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares only the Name part of the call name, case-insensitively, with
        /// "getTemplateName".
        /// </summary>
        public static bool IsSelf(this Expression obj)
        {
            return obj is DirectFcnCall && ((DirectFcnCall)obj).FullName.Name.QualifiedName.Name.Value.EqualsOrdinalIgnoreCase("getTemplateName");
        }

        /// <summary>
        /// True when a bool property stored on the expression is true, or when
        /// IsSimpleTernaryLiteral accepts it.
        /// </summary>
        public static bool IsSimple(this Expression obj)
        {
            bool obj_property;
            return (obj.TryGetProperty<bool>(out obj_property) && obj_property) || IsSimpleTernaryLiteral(obj);
        }

        /// <summary>
        /// Requires at least one argument, so a bare e() or twig_escape_filter() is not an escape.
        /// </summary>
        public static bool IsEscape(this Expression obj)
        {
            var fcnCall = obj as DirectFcnCall;
            if (fcnCall != null && fcnCall.CallSignature.Parameters != null && fcnCall.CallSignature.Parameters.Length > 0)
            {
                return fcnCall.FullName.Name.QualifiedName == e || fcnCall.FullName.Name.QualifiedName == twig_escape_filter;
            }

            return false;
        }

        /// <summary>
        /// True for an escape call whose third argument is the string literal "js", compared
        /// case-insensitively; a non-literal strategy gives false.
        /// </summary>
        public static bool IsJsEscape(this Expression obj)
        {
            var fcnCall = obj as DirectFcnCall;
            if (fcnCall != null && obj.IsEscape() && fcnCall.CallSignature.Parameters != null && fcnCall.CallSignature.Parameters.Length > 2)
            {
                var literal = (fcnCall.CallSignature.Parameters[2].Expression as StringLiteral);
                return literal != null && literal.Value.EqualsOrdinalIgnoreCase("js");
            }
            return false;
        }

        /// <summary>
        /// Compares the Name part of a direct call's name with the given name, ignoring case;
        /// non-calls give false.
        /// </summary>
        public static bool IsCall(this Expression obj, string name)
        {
            var fcnCall = obj as DirectFcnCall;
            if (fcnCall != null)
            {
                return fcnCall.FullName.Name.QualifiedName.Name.Value.EqualsOrdinalIgnoreCase(name);
            }
            return false;
        }

        /// <summary>
        /// Prefix form of IsCall, also case-insensitive.
        /// </summary>
        public static bool IsCallStartsWith(this Expression obj, string name)
        {
            var fcnCall = obj as DirectFcnCall;
            if (fcnCall != null)
            {
                return fcnCall.FullName.Name.QualifiedName.Name.Value.StartsWith(name, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Maps a Twig filter name to its PHP function name, or null if unknown; matching is
        /// case-sensitive. Both "escape" and "e" map to twig_escape_filter.
        /// </summary>
        public static string FullFilterName(this string name)
        {
            switch (name)
            {
                case "date": return "twig_date_format_filter";
                case "date_modify": return "twig_date_modify_filter";
                case "format": return "sprintf";
                case "replace": return "twig_replace_filter";
                case "number_format": return "twig_number_format_filter";
                case "abs": return "abs";
                case "round": return "twig_round";
                case "url_encode": return "twig_urlencode_filter";
                case "json_encode": return "json_encode";
                case "convert_encoding": return "twig_convert_encoding";
                case "title": return "twig_title_string_filter";
                case "capitalize": return "twig_capitalize_string_filter";
                case "upper": return "twig_upper_filter";
                case "lower": return "twig_lower_filter";
                case "striptags": return "strip_tags";
                case "trim": return "twig_trim_filter";
                case "nl2br": return "nl2br";
                case "join": return "twig_join_filter";
                case "split": return "twig_split_filter";
                case "sort": return "twig_sort_filter";
                case "merge": return "twig_array_merge";
                case "batch": return "twig_array_batch";
                case "reverse": return "twig_reverse_filter";
                case "length": return "twig_length_filter";
                case "slice": return "twig_slice";
                case "first": return "twig_first";
                case "last": return "twig_last";
                case "default": return "_twig_default_filter";
                case "keys": return "twig_get_array_keys_filter";
                case "escape": return "twig_escape_filter";
                // Because of this alias, ShortFilterName turns the result back into "escape", not
                // "e".
                case "e": return "twig_escape_filter";
                case "raw": return "raw";
                default: return null;
            }
        }

        /// <summary>
        /// Inverse of FullFilterName, except that twig_escape_filter always gives "escape"; unknown
        /// names give null.
        /// </summary>
        public static string ShortFilterName(this string name)
        {
            switch (name)
            {
                case "twig_date_format_filter": return "date";
                case "twig_date_modify_filter": return "date_modify";
                case "sprintf": return "format";
                case "twig_replace_filter": return "replace";
                case "twig_number_format_filter": return "number_format";
                case "abs": return "abs";
                case "twig_round": return "round";
                case "twig_urlencode_filter": return "url_encode";
                case "json_encode": return "json_encode";
                case "twig_convert_encoding": return "convert_encoding";
                case "twig_title_string_filter": return "title";
                case "twig_capitalize_string_filter": return "capitalize";
                case "twig_upper_filter": return "upper";
                case "twig_lower_filter": return "lower";
                case "strip_tags": return "striptags";
                case "twig_trim_filter": return "trim";
                case "nl2br": return "nl2br";
                case "twig_join_filter": return "join";
                case "twig_split_filter": return "split";
                case "twig_sort_filter": return "sort";
                case "twig_array_merge": return "merge";
                case "twig_array_batch": return "batch";
                case "twig_reverse_filter": return "reverse";
                case "twig_length_filter": return "length";
                case "twig_slice": return "slice";
                case "twig_first": return "first";
                case "twig_last": return "last";
                case "_twig_default_filter": return "default";
                case "twig_get_array_keys_filter": return "keys";
                case "twig_escape_filter": return "escape";
                case "raw": return "raw";
                default: return null;
            }
        }

        public static string FullMacroName(this string name)
        {
            return MacroPrefix + name;
        }

        /// <summary>
        /// Removes the prefix only when present, so "macro_foo" gives "foo" while "foo" is returned
        /// unchanged.
        /// </summary>
        public static string ShortMacroName(this string name)
        {
            return name.StartsWith(MacroPrefix) ? name.Substring(MacroPrefix.Length) : name;
        }

        /// <summary>
        /// Maps a Twig function name to its PHP function name, or null; "max", "min" and "range"
        /// keep their names.
        /// </summary>
        public static string FullFunctionName(this string name)
        {
            switch (name)
            {
                case "max": return "max";
                case "min": return "min";
                case "range": return "range";
                case "constant": return "twig_constant";
                case "cycle": return "twig_cycle";
                case "random": return "twig_random";
                case "date": return "twig_date_converter";
                case "include": return "twig_include";
                case "source": return "twig_source";
                case "attribute": return "twig_get_attribute";
                default: return null;
            }
        }

        /// <summary>
        /// Inverse of FullFunctionName; each of its ten cases maps back, and unknown names give
        /// null.
        /// </summary>
        public static string ShortFunctionName(this string name)
        {
            switch (name)
            {
                case "max": return "max";
                case "min": return "min";
                case "range": return "range";
                case "twig_constant": return "constant";
                case "twig_cycle": return "cycle";
                case "twig_random": return "random";
                case "twig_date_converter": return "date";
                case "twig_include": return "include";
                case "twig_source": return "source";
                case "twig_get_attribute": return "attribute";
                default: return null;
            }
        }
    }
}
