/*
 * Reports a class member that is not needed. Its kind word and name are worked out from the
 * declaration's type and fed to the message.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class UnnecessarySymbolError : CommonError
    {
        /// <summary>
        /// Methods, property and field declarations, and constant lists each get a word; any other
        /// member gets "symbol".
        /// </summary>
        static string SymbolType(TypeMemberDecl member)
        {
            if (member is MethodDecl) return "function";
            if (member is PropertyDecl || member is FieldDeclList) return "property";
            if (member is ConstDeclList) return "constant";

            return "symbol";
        }

        /// <summary>
        /// For field or constant lists only the first declared name is reported. An unmatched
        /// member gives null.
        /// </summary>
        static string SymbolName(TypeMemberDecl member)
        {
            if (member is MethodDecl m) return m.Name.Name.Value;
            if (member is PropertyDecl p) return p.Name.Name.Value;
            if (member is FieldDeclList fl) return fl.Fields[0].Name.Value;
            if (member is ConstDeclList cl) return cl.Constants[0].Name.Value;

            return null;
        }

        public UnnecessarySymbolError(TypeMemberDecl member)
            : this(member.Span, SymbolType(member), SymbolName(member))
        {
        }

        public UnnecessarySymbolError(Span span, string symboltype, string symbolname)
            : base(span, Err.UnnecessarySymbol, symboltype, symbolname)
        {
        }
    }
}
