/*
 * Answers syntax questions about PHP elements of the tree: whether modifiers hold a visibility or
 * static, whether an expression is a class-name constant, which lexer token a magic constant or
 * binary operator maps to, which property a hook belongs to, and whether an element sits in a
 * conditional branch. Each method is stateless and reads only its arguments and the elements
 * reachable from them. The token lookups are plain switches. The hook and condition queries follow
 * ContainingElement links up the tree.
 */
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax
{
    public static partial class SyntaxFacts
    {
        /// <summary>
        /// The visibility part of the modifiers (public, protected or private).
        /// </summary>
        public static PhpMemberAttributes Visibility(PhpMemberAttributes attributes) => attributes.Visibility();

        /// <summary>
        /// The visibility keyword of the modifiers.
        /// </summary>
        public static string VisibilityString(PhpMemberAttributes attributes) => attributes.VisibilityString();

        /// <summary>
        /// Whether the modifiers contain <c>static</c>.
        /// </summary>
        public static bool IsStatic(PhpMemberAttributes attributes) => attributes.IsStatic();

        /// <summary>
        /// Whether the expression is <c>A::class</c>; <paramref name="tref"/> gets <c>A</c>.
        /// </summary>
        public static bool IsClassConstUse(this IExpression expression, out TypeRef tref)
        {
            // Only the class-name kind counts. Other PseudoClassConstUse kinds and null
            // expressions give false.
            if (expression is PseudoClassConstUse pseudo && pseudo.Type == PseudoClassConstUse.Types.Class)
            {
                tref = pseudo.TargetType;
                return true;
            }

            // Out parameters must be set on every path, so a miss leaves tref null.
            tref = null;
            return false;
        }

        /// <summary>
        /// The token of a magic constant (<c>__LINE__</c>, <c>__CLASS__</c>, ...).
        /// </summary>
        public static Tokens GetPseudoConstUseToken(PseudoConstUse.Types type)
        {
            // Each magic-constant kind maps to its own token; for example, Line gives T_LINE.
            switch (type)
            {
                case PseudoConstUse.Types.Line: return Tokens.T_LINE;
                case PseudoConstUse.Types.File: return Tokens.T_FILE;
                case PseudoConstUse.Types.Dir: return Tokens.T_DIR;
                case PseudoConstUse.Types.Class: return Tokens.T_CLASS_C;
                case PseudoConstUse.Types.Trait: return Tokens.T_TRAIT_C;
                case PseudoConstUse.Types.Method: return Tokens.T_METHOD_C;
                case PseudoConstUse.Types.Function: return Tokens.T_FUNC_C;
                case PseudoConstUse.Types.Namespace: return Tokens.T_NS_C;
                // Property and any value not listed above both fall here, so this method never
                // returns EOF.
                default: return Tokens.T_PROPERTY_C;
            }
        }

        /// <summary>
        /// The token of a binary operator; <see cref="Tokens.EOF"/> for other operations.
        /// </summary>
        public static Tokens GetBinaryOperatorToken(Operations operation)
        {
            // The result is the token whose text GetTokenText prints for that operator.
            switch (operation)
            {
                case Operations.Or: return Tokens.T_BOOLEAN_OR;
                case Operations.And: return Tokens.T_BOOLEAN_AND;
                case Operations.Xor: return Tokens.T_LOGICAL_XOR;
                case Operations.Coalesce: return Tokens.T_COALESCE;
                case Operations.BitOr: return Tokens.T_PIPE;
                case Operations.BitXor: return Tokens.T_CARET;
                // Binary & takes the ampersand variant that isn't used before a variable or
                // variadic; GetTokenText gives "&" for both variants.
                case Operations.BitAnd: return Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG;
                case Operations.Equal: return Tokens.T_IS_EQUAL;
                case Operations.NotEqual: return Tokens.T_IS_NOT_EQUAL;
                case Operations.Identical: return Tokens.T_IS_IDENTICAL;
                case Operations.NotIdentical: return Tokens.T_IS_NOT_IDENTICAL;
                case Operations.Spaceship: return Tokens.T_SPACESHIP;
                case Operations.LessThan: return Tokens.T_LT;
                case Operations.GreaterThan: return Tokens.T_GT;
                case Operations.LessThanOrEqual: return Tokens.T_IS_SMALLER_OR_EQUAL;
                case Operations.GreaterThanOrEqual: return Tokens.T_IS_GREATER_OR_EQUAL;
                case Operations.Concat: return Tokens.T_DOT;
                case Operations.ShiftLeft: return Tokens.T_SL;
                case Operations.ShiftRight: return Tokens.T_SR;
                case Operations.Add: return Tokens.T_PLUS;
                case Operations.Sub: return Tokens.T_MINUS;
                case Operations.Mul: return Tokens.T_MUL;
                case Operations.Div: return Tokens.T_SLASH;
                case Operations.Mod: return Tokens.T_PERCENT;
                case Operations.InstanceOf: return Tokens.T_INSTANCEOF;
                case Operations.Pow: return Tokens.T_POW;
                // Operations without a binary token, such as the unary ones, give EOF, which
                // callers can test for.
                default: return Tokens.EOF;
            }
        }

        /// <summary>
        /// The property a hook belongs to: a property declaration or a promoted constructor parameter.
        /// </summary>
        public static bool TryGetPropertyDesc(PropertyHookDecl hook, out VariableNameRef name, out TypeRef type)
        {
            // A null hook makes the switch value null, which matches no case and returns false.
            switch (hook?.ContainingElement)
            {
                case PropertyDecl property:
                    name = property.Name;
                    type = property.Type;
                    return true;
                case FormalParam parameter:
                    name = parameter.Name;
                    // A promoted constructor parameter reports its type hint as the property type.
                    type = parameter.TypeHint;
                    return true;
                default:
                    name = default;
                    type = null;
                    return false;
            }
        }

        /// <summary>
        /// Whether the element runs only under a condition: it is within a branch of an <c>if</c>; <paramref name="condition"/> gets the nearest one.
        /// </summary>
        public static bool IsConditional(ILangElement element, out Expression condition)
        {
            // The walk starts at the element itself and climbs through every ancestor, so the
            // first match is the nearest conditional branch.
            for (var e = element; e != null; e = e.ContainingElement)
            {
                // The element must be the branch's Statement, so code inside the condition
                // expression itself doesn't count. A branch with a null Condition is skipped and
                // the walk goes on upward. For example, `if ($a) { if ($b) echo 1; }` gives `$b`
                // for the echo.
                if (e.ContainingElement is ConditionalStmt branch && branch.Statement == e && branch.Condition != null)
                {
                    condition = branch.Condition;
                    return true;
                }
            }

            // Reaching the root without a matching branch means the element runs unconditionally
            // as far as this check can tell.
            condition = null;
            return false;
        }
    }
}
