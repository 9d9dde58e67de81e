/*
 * Maps syntax tree operations to the tokens that write them out, as extension methods. Fixed token
 * texts come from SyntaxFacts. Unary operators, casts, assignments and language constructs are
 * mapped in the switch, and every remaining case is sent to SyntaxFacts.GetBinaryOperatorToken.
 * When both lookups fail, the method throws rather than return EOF.
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter.Helpers
{
    /// <summary>
    /// Texts of tokens and the tokens of operations, for writing code out of the syntax tree.
    /// </summary>
    public static class TokenFacts
    {
        /// <summary>
        /// Gets the text of a token that has a fixed text (keywords, operators, punctuation).
        /// </summary>
        public static string GetTokenText(this Tokens token) => SyntaxFacts.GetTokenText(token);

        /// <summary>
        /// Gets the token that writes the operator, keyword or cast of the operation, e.g. <see cref="Tokens.T_PLUS_EQUAL"/> for <see cref="Operations.AssignAdd"/>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The operation has no token of its own (variables, literals, calls).</exception>
        public static Tokens GetOperationToken(this Operations operation)
        {
            // The switch handles operations whose token is not a binary operator. Every other
            // operation falls to SyntaxFacts in the default branch.
            switch (operation)
            {
                // unary
                case Operations.Plus: return Tokens.T_PLUS;
                case Operations.Minus: return Tokens.T_MINUS;
                case Operations.LogicNegation: return Tokens.T_EXCLAM;
                case Operations.BitNegation: return Tokens.T_TILDE;
                case Operations.AtSign: return Tokens.T_AT;
                case Operations.Print: return Tokens.T_PRINT;
                case Operations.Clone: return Tokens.T_CLONE;

                // casts
                case Operations.BoolCast: return Tokens.T_BOOL_CAST;
                // All sized integer casts map to the single integer cast token, so their size
                // cannot be recovered from the token.
                case Operations.Int8Cast:
                case Operations.Int16Cast:
                case Operations.Int32Cast:
                case Operations.Int64Cast:
                case Operations.UInt8Cast:
                case Operations.UInt16Cast:
                case Operations.UInt32Cast:
                case Operations.UInt64Cast: return Tokens.T_INT_CAST;
                // Double, float and decimal casts all share the double cast token.
                case Operations.DoubleCast:
                case Operations.FloatCast:
                case Operations.DecimalCast: return Tokens.T_DOUBLE_CAST;
                // String, binary and unicode casts all share the string cast token.
                case Operations.StringCast:
                case Operations.BinaryCast:
                case Operations.UnicodeCast: return Tokens.T_STRING_CAST;
                case Operations.ObjectCast: return Tokens.T_OBJECT_CAST;
                case Operations.ArrayCast: return Tokens.T_ARRAY_CAST;
                case Operations.UnsetCast: return Tokens.T_UNSET_CAST;

                // binary operators: SyntaxFacts.GetBinaryOperatorToken, below
                case Operations.ConcatN: return Tokens.T_DOT;
                // A conditional returns only the '?' that opens it. Any ':' is not covered by this
                // token.
                case Operations.Conditional: return Tokens.T_QUESTION;

                // assignments
                case Operations.AssignRef:
                case Operations.AssignValue: return Tokens.T_EQ;
                case Operations.AssignAdd: return Tokens.T_PLUS_EQUAL;
                case Operations.AssignSub: return Tokens.T_MINUS_EQUAL;
                case Operations.AssignMul: return Tokens.T_MUL_EQUAL;
                case Operations.AssignPow: return Tokens.T_POW_EQUAL;
                case Operations.AssignDiv: return Tokens.T_DIV_EQUAL;
                case Operations.AssignMod: return Tokens.T_MOD_EQUAL;
                case Operations.AssignAnd: return Tokens.T_AND_EQUAL;
                case Operations.AssignOr: return Tokens.T_OR_EQUAL;
                case Operations.AssignXor: return Tokens.T_XOR_EQUAL;
                case Operations.AssignShiftLeft: return Tokens.T_SL_EQUAL;
                case Operations.AssignShiftRight: return Tokens.T_SR_EQUAL;
                // Both append and prepend map to '.='. A caller that needs the direction must look
                // at the operation itself.
                case Operations.AssignAppend:
                case Operations.AssignPrepend: return Tokens.T_CONCAT_EQUAL;
                case Operations.AssignCoalesce: return Tokens.T_COALESCEEQUAL;

                // constructs
                case Operations.New:
                case Operations.AnonymousTypeDecl: return Tokens.T_NEW;
                case Operations.Array: return Tokens.T_ARRAY;
                case Operations.List: return Tokens.T_LIST;
                case Operations.Isset: return Tokens.T_ISSET;
                case Operations.Empty: return Tokens.T_EMPTY;
                case Operations.Eval: return Tokens.T_EVAL;
                case Operations.Exit: return Tokens.T_EXIT;
                case Operations.Yield: return Tokens.T_YIELD;
                case Operations.Throw: return Tokens.T_THROW;
                case Operations.Match: return Tokens.T_MATCH;
                case Operations.Closure: return Tokens.T_FUNCTION;
                case Operations.ArrowFunc: return Tokens.T_FN;
                case Operations.Echo: return Tokens.T_ECHO;
                case Operations.ShellCommand: return Tokens.T_BACKQUOTE;
                // For parentheses only the opening bracket is returned.
                case Operations.Parenthesis: return Tokens.T_LPAREN;

                default:
                    // SyntaxFacts returns EOF when the operation is not a binary operator either.
                    // Operations with no token, such as variables or literals, then throw instead
                    // of returning EOF.
                    var token = SyntaxFacts.GetBinaryOperatorToken(operation);
                    return token != Tokens.EOF ? token : throw new ArgumentOutOfRangeException(nameof(operation), operation, null);
            }
        }
    }
}
