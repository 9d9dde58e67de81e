/*
 * Prints PHP syntax into a caller-supplied StringBuilder by overriding the base generator's token
 * output so that each token's text is appended as is. Every routine declaration is passed on to
 * the base with a null body. The single member given to the constructor is not printed at all.
 */
extern alias original;
extern alias original_tokens;

using System.Text;
using original::Renvilia.PHP.Syntax;
using Ast = original::Renvilia.PHP.Syntax.Ast;
using NameRef = original::Renvilia.PHP.Syntax.Ast.NameRef;
using PhpTokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context.CodeGenerator
{
    internal class SimplePhpCodeGenerator : original::Renvilia.PHP.Syntax.CodeGenerator.CodeGenerator
    {
        private readonly StringBuilder _output;
        private readonly Ast.TypeMemberDecl _ignoredMember;
        
        /// <summary>
        /// Creates a version of code generator that doesn't print <paramref name="ignoredMember"/>
        /// </summary>
        public SimplePhpCodeGenerator(StringBuilder output, Ast.TypeMemberDecl ignoredMember)
        {
            this._output = output;
            this._ignoredMember = ignoredMember;
        }

        /// <summary>
        /// The token kind is ignored and only its text is appended, so any spacing comes from what
        /// the base generator emits between tokens.
        /// </summary>
        protected override void Output(PhpTokens token, string value)
        {
            this._output.Append(value);
        }

        protected override void OutputBetween(PhpTokens t1, PhpTokens t2)
        {
            base.OutputBetween(t1, t2);
        }
        
        protected override void VisitRoutineDecl(Ast.LangElement element, Ast.Signature signature, Ast.LangElement body, NameRef nameOpt = default(NameRef),
            Ast.TypeRef returnTypeOpt = null, PhpMemberAttributes modifiers = default(PhpMemberAttributes), System.Collections.Generic.IList<Ast.FormalParam> useParams = null)
        {
            // The comparison is by reference, so only the exact node passed to the constructor is
            // left out.
            if (element == this._ignoredMember) { return; }
            // The original body is replaced with null before the call, so the base never receives
            // the routine's body.
            base.VisitRoutineDecl(element, signature, null, nameOpt, returnTypeOpt, modifiers, useParams);
        }
    }
}
