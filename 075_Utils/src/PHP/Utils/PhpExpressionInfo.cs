/*
 * Parses a single PHP expression typed by the user and answers questions about it. The expression
 * is wrapped as "<?= expr;" and parsed as a whole script, and it is accepted only when the result
 * is exactly one echo with one argument. Before parsing, PhpExpressionInfo replaces any object-ID
 * expression with "$OBJ" and remembers the original text. It then offers the plain variable name,
 * the object part of a member access, a side-effect check through SideEfectsAnalyzer, and a
 * property-path string. TransformMemberAccessToFunctionCalls replays the parsed tree through
 * MemberAccessTransformationVisitor into SimpleTokenComposer. That rewrites property reads and
 * simple property assignments into calls to static gp/sp helpers.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using static PHP.Project.CommonUtils;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PHP.Utils
{
    public class PhalangerCodeParser
    {
        public enum ParseCode
        {
            OK,
            Error,
            EndOfExpressionExpected
        }

        /// <summary>
        /// Empty statements are dropped first. One echo with one parameter gives OK and sets
        /// result. One echo with several parameters, e.g. "&lt;?= $a, $b;", gives Error. Any other
        /// count or kind of statement, e.g. "&lt;?= $a; $b;", gives EndOfExpressionExpected. A null
        /// unit, AST or statement list gives Error.
        /// </summary>
        public static ParseCode TryParseExpression(string code, out Expression result)
        {
            result = null;
            // Lexing starts in the INITIAL state, where text is inline HTML until an open tag, so
            // callers must prefix the code with an opening tag such as "<?= ".
            var sourceUnit = CodeSourceUnit.ParseCode(code, Directory.GetCurrentDirectory() + "\\dummy.php", null, null, LanguageFeatures.Latest, Lexer.LexicalStates.INITIAL);
            if (sourceUnit != null && sourceUnit.Ast != null && sourceUnit.Ast.Statements != null)
            {
                // Stray empty statements would otherwise make the count exceed one and reject a
                // valid expression.
                var statements = sourceUnit.Ast.Statements.Where(x => !(x is EmptyStmt)).ToList();
                if (statements.Count == 1 && statements[0] is EchoStmt)
                {
                    var echoStmt = (EchoStmt)statements[0];
                    if (echoStmt.Parameters.Length == 1)
                    {
                        result = echoStmt.Parameters[0];
                        return ParseCode.OK;
                    }
                    else
                    {
                        return ParseCode.Error;
                    }
                }
                return ParseCode.EndOfExpressionExpected;
            }
            return ParseCode.Error;
        }
    }

    public class PhpExpressionInfo
    {
        /// <summary>
        /// This is the full parsed text, including the "&lt;?= " prefix and trailing ";", so AST
        /// spans are offsets into this string and not into the user's text.
        /// </summary>
        private readonly string _expressionString;
        private readonly Expression _expression;
        private readonly PhalangerCodeParser.ParseCode _code;
        /// <summary>
        /// Holds the user's original text when it contained an object-ID expression, and null
        /// otherwise.
        /// </summary>
        private readonly string _objectIDExpression;
        private const string CodePrefix = "<?= ";

        /// <summary>
        /// For a member access such as "$a-&gt;b", the outer node is the DirectVarUse for "b", so
        /// this returns "b" and not "a".
        /// </summary>
        public string DirectVarUseName
        {
            get
            {
                if (!IsValid)
                {
                    return null;
                }

                if (_expression is DirectVarUse)
                {
                    return ((DirectVarUse)_expression).VarName.Value;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the text of the object part of a member access. For "$a-&gt;b" the string is
        /// "&lt;?= $a-&gt;b;" and the object "$a" ends at offset 6, so Substring(4, 6 - 4) yields
        /// "$a".
        /// </summary>
        public string MemberExpression
        {
            get
            {
                if (!IsValid)
                {
                    return null;
                }

                if(_expression is DirectVarUse && ((DirectVarUse)_expression).IsMemberOf != null)
                {
                    var x = (DirectVarUse)_expression;
                    Span span = x.IsMemberOf.Span;
                    // The cut starts at the beginning of the user's expression and runs to the end
                    // of the object node, so the prefix length is subtracted from both ends.
                    return _expressionString.Substring(CodePrefix.Length, span.End - CodePrefix.Length);
                }

                return null;
            }
        }
        
        public bool IsValid
        {
            get { return _expression != null; }
        }

        public bool EndExpected
        {
            get { return _code == PhalangerCodeParser.ParseCode.EndOfExpressionExpected; }
        }

        /// <summary>
        /// A new analyzer walks the whole tree on each access; an unparsed expression reports no
        /// side effects.
        /// </summary>
        public bool HasSideEfects
        {
            get
            {
                if (!IsValid)
                {
                    return false;
                }
                var s = new SideEfectsAnalyzer();
                _expression.VisitMe(s);
                return s.HasSideEfects;
            }
        }

        /// <summary>
        /// On success, propertyName holds the rebuilt path. When false is returned after building
        /// starts, it may hold partial text.
        /// </summary>
        public bool TryConvertToPropertyName(out string propertyName)
        {
            propertyName = null;

            if (!IsValid)
            {
                return false;
            }

            // Object-ID expressions are refused because the parsed tree holds "$OBJ" in place of
            // the user's text, so a rebuilt name would not match what was typed.
            if (IsObjectID)
            {
                return false;
            }

            StringBuilder sb = new StringBuilder();
            bool e = IsPropertyNameInternal(_expression, sb);
            propertyName = sb.ToString();
            return e;
        }

        /// <summary>
        /// Rebuilds the expression as text by recursion, accepting only literals, plain variables,
        /// property chains, static fields on a variable class, and array items. Any other node
        /// returns false. For example, "$a-&gt;b[0]" is an ItemUse whose Array is "b" on "$a",
        /// which appends "$a", "-&gt;b", "[", "0" and "]".
        /// </summary>
        private static bool IsPropertyNameInternal(Expression e, StringBuilder sb)
        {
            if (e is Literal)
            {
                var lit = (Literal)e;
                // The literal is written as regenerated PHP code, not as its runtime value.
                sb.Append(Renvilia.PHP.Syntax.CodeGenerator.CodeGeneratorExtensions.GenerateCode(lit, null));
                return true;
            }
            else if (e is DirectVarUse)
            {
                var var = (DirectVarUse)e;
                if (var.IsMemberOf == null)
                {
                    sb.Append(string.Format("${0}", var.VarName));
                    return true;
                }
                else
                {
                    if (IsPropertyNameInternal(var.IsMemberOf, sb))
                    {
                        sb.Append(string.Format("->{0}", var.VarName));
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else if (e is DirectStFldUse)
            {
                var v = (DirectStFldUse)e;
                // A static field on a named class such as "A::$x" is rejected; only a class given
                // by a variable, as in "$c::$x", is accepted.
                if (v.TargetType is IndirectTypeRef)
                {
                    if (IsPropertyNameInternal((((IndirectTypeRef)v.TargetType).ClassNameVar), sb))
                    {
                        sb.Append(string.Format("::{0}", v.PropertyName));
                        return true;
                    }
                }
                return false;
            }
            else if(e is ItemUse)
            {
                var v = (ItemUse)e;
                if(IsPropertyNameInternal(v.Array, sb))
                {
                    // The bracket is appended before the index is checked, so a failing index
                    // leaves "[" in the builder.
                    sb.Append('[');
                    if (IsPropertyNameInternal(v.Index, sb))
                    {
                        sb.Append(']');
                        return true;
                    }
                    
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        public bool IsAutoGlobalVarUse
        {
            get
            {
                if(!IsValid)
                {
                    return false;
                }

                // Only the name is checked, through VarName.IsAutoGlobal, which marks superglobal
                // names such as "_GET" or "GLOBALS".
                if (_expression is DirectVarUse)
                {
                    var var = (DirectVarUse)_expression;
                    return var.VarName.IsAutoGlobal;
                }

                return false;
            }
        }

        public bool IsObjectID
        {
            get { return _objectIDExpression != null; }
        }

        /// <summary>
        /// The object-ID rewrite happens before the prefix is added, so parsing always sees "$OBJ".
        /// The parse code is kept so EndExpected can report trailing text, e.g. "$x; $y" becomes
        /// "&lt;?= $x; $y;" and gives EndOfExpressionExpected.
        /// </summary>
        public PhpExpressionInfo(string expression)
        {
            string newExpression;
            if (ContainsValidObjectIdExpression(expression, out newExpression))
            {
                _objectIDExpression = expression;
                expression = newExpression;
            }

            _expressionString = CodePrefix + expression + ";";
            _code = PhalangerCodeParser.TryParseExpression(_expressionString, out _expression);
        }

        /// <summary>
        /// Returns null when parsing failed. Each token is preceded by a space, so the result
        /// starts with a space.
        /// </summary>
        public string TransformMemberAccessToFunctionCalls()
        {
            if(_expression == null)
            {
                return null;
            }

            var tokenComposer = new SimpleTokenComposer();
            // The same composer is handed to the base visitor for ordinary tokens and kept by the
            // subclass for direct writes, so both kinds of output land in one buffer in visit
            // order.
            var visitor = new MemberAccessTransformationVisitor(new TreeContext(_expression.ContainingSourceUnit.Ast), tokenComposer, null);
            visitor.VisitElement(_expression);
            return tokenComposer.GetSourceCode();
        }

        internal bool ContainsValidObjectIdExpression(string expression, out string newExpression)
        {
            var resolver = new Project.CommonUtils.ObjectIDExpressionResolver(expression);
            // Every object-ID expression becomes the fixed variable "$OBJ" so the rest parses as
            // ordinary PHP; the resolver's return value decides whether a replacement took place.
            return resolver.ReplaceObjectIdExpression(objId => "$OBJ", out newExpression);
        }
    }

    /// <summary>
    /// Concatenates token text with one space before each token, ignoring token kind and position.
    /// For example, tokens "$a", "+" and "1" give " $a + 1". SourceCodeSpan is Span.Invalid because
    /// the output does not map back to any source.
    /// </summary>
    internal class SimpleTokenComposer : IFormattingComposer, ITokenComposer
    {
        private readonly StringBuilder _sb = new StringBuilder();

        public void ConsumeToken(Tokens token, string text, Span position)
        {
            Write(text);
        }

        public void Write(string text)
        {
            _sb.Append(' ');
            _sb.Append(text);
        }

        public string GetSourceCode()
        {
            return _sb.ToString();
        }

        public int SourceCodeLength
        {
            get { return _sb.Length; }
        }

        public Span SourceCodeSpan
        {
            get { return Span.Invalid; }
        }
    }

    /// <summary>
    /// Emits the expression's tokens unchanged except for property access: reads become calls to
    /// the static gp helper and simple assignments to an instance property become calls to sp.
    /// </summary>
    internal class MemberAccessTransformationVisitor : TokenVisitor
    {
        private readonly SimpleTokenComposer _simpleComposer;

        public MemberAccessTransformationVisitor(TreeContext initialContext, SimpleTokenComposer composer, ISourceTokenProvider tokenProvider) : base(initialContext, composer, tokenProvider)
        {
            _simpleComposer = composer;
        }

        void Write(string text)
        {
            _simpleComposer.Write(text);
        }

        /// <summary>
        /// A static field read "X::$p" becomes "gp(class, 'p', true)". The third argument is true
        /// here and false for instance access.
        /// </summary>
        public override void VisitDirectStFldUse(DirectStFldUse x)
        {
            Write("_RenviliaDebuggerTools::gp");
            Write("(");
            WriteClassAsString(x.TargetType);
            Write(",");
            Write("'" + x.PropertyName.Value + "'");
            Write(", true)");
        }

        /// <summary>
        /// A variable class is written as its expression. Parent, self and static become the
        /// runtime calls that return those class names. Any other type reference is quoted from its
        /// ToString form. Other reserved types write nothing.
        /// </summary>
        void WriteClassAsString(TypeRef tref)
        {
            if (tref is IndirectTypeRef)
            {
                VisitIndirectTypeRef((IndirectTypeRef)tref);
            }
            else if (tref is ReservedTypeRef)
            {
                switch(((ReservedTypeRef)tref).Type)
                {
                    case ReservedTypeRef.ReservedType.parent: Write("get_parent_class()"); break;
                    case ReservedTypeRef.ReservedType.self: Write("get_class()"); break;
                    case ReservedTypeRef.ReservedType.@static: Write("get_called_class()"); break;
                    default: return;
                }
            }
            else
            {
                Write(string.Format("'{0}'", tref));
            }
        }

        /// <summary>
        /// A fully qualified name gets a leading backslash so the emitted code resolves it from the
        /// global namespace. null, true and false are left bare.
        /// </summary>
        public override void VisitQualifiedName(QualifiedName qname, Span span, bool isNamespace = false)
        {
            if (qname.IsFullyQualifiedName && qname != QualifiedName.Null && qname != QualifiedName.True && qname != QualifiedName.False)
            {
                Write("\\" + qname.ToString());
                return;
            }
            Write(qname.ToString());
        }

        /// <summary>
        /// The object part is visited with the same rewriting, so chains nest. For example,
        /// "$a-&gt;b-&gt;c" becomes "gp(gp($a,'b',false),'c',false)".
        /// </summary>
        public override void VisitDirectVarUse(DirectVarUse x)
        {
            if (x.IsMemberOf != null)
            {
                Write("_RenviliaDebuggerTools::gp");
                Write("(");
                VisitElement(x.IsMemberOf);
                Write(",");
                Write(string.Format("'{0}'", x.VarName));
                Write(", false)");
            }
            else
            {
                base.VisitDirectVarUse(x);
            }
        }

        /// <summary>
        /// "$o-&gt;p = v" becomes "sp($o,'p',false,v)", with both the object and the value visited
        /// recursively. Assignments to any other target fall back to the base output.
        /// </summary>
        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            if (x.LValue is DirectVarUse)
            {
                DirectVarUse var = (DirectVarUse)x.LValue;
                if (var.IsMemberOf != null)
                {
                    Write("_RenviliaDebuggerTools::sp");
                    Write("(");
                    VisitElement(var.IsMemberOf);
                    Write(",");
                    Write(string.Format("'{0}'", var.VarName));
                    Write(", false, ");
                    VisitElement(x.RValue);
                    Write(")");
                    return;
                }
            }
            
            base.VisitValueAssignEx(x);
        }
    }

    /// <summary>
    /// Flags an expression as unsafe to evaluate automatically if it contains any assignment, call,
    /// eval, exit, include, new, increment, decrement or shell command.
    /// </summary>
    internal class SideEfectsAnalyzer : TreeVisitor
    {
        /// <summary>
        /// Once set, the flag is never cleared. The overrides do not descend into child nodes,
        /// which is not needed once the flag is true.
        /// </summary>
        private bool _sideEfects;

        public bool HasSideEfects
        {
            get { return _sideEfects; }
        }

        public override void VisitAssignEx(AssignEx x)
        {
            _sideEfects = true;
        }

        public override void VisitFunctionCall(FunctionCall x)
        {
            _sideEfects = true;
        }

        public override void VisitEvalEx(EvalEx x)
        {
            _sideEfects = true;
        }

        public override void VisitExitEx(ExitEx x)
        {
            _sideEfects = true;
        }

        public override void VisitIncludingEx(IncludingEx x)
        {
            _sideEfects = true;
        }
        
        public override void VisitNewEx(NewEx x)
        {
            _sideEfects = true;
        }

        public override void VisitShellEx(ShellEx x)
        {
            _sideEfects = true;
        }

        public override void VisitIncDecEx(IncDecEx x)
        {
            _sideEfects = true;
        }
    }
}
