using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser.Ast
{
    /// <summary>
    /// Puts the parts of a parsed <see cref="TwigTemplate"/> into the PHP class Twig compiles a template to:
    /// <code>
    /// class __TwigTemplate_{hash}{suffix} extends Twig_Template
    /// {
    ///     public function __construct($env) { parent::__construct($env); $this->parent = ...; traits; $this->blocks = array(...); }
    ///     protected function doGetParent(array $context) { ... }   // when the template extends another one
    ///     protected function doDisplay(array $context, array $blocks = array()) { body }
    ///     block_* and macro_* methods
    ///     public function getTemplateName() { return "file"; }
    /// }
    /// </code>
    /// </summary>
    internal static class TemplateClassBuilder
    {
        public const string BaseClassName = "Twig_Template";

        public static Statement Build(TwigTemplate template, INodesFactory<LangElement, Span> factory)
        {
            var span = Span.Invalid;
            Expression This() => (Expression)factory.Variable(span, "this", null);
            Expression Var(string name) => (Expression)factory.Variable(span, name, null);
            // A field access such as $this->parent: the variable name is given together with $this
            // as its object.
            Expression Field(string name) => (Expression)factory.Variable(span, name, This());
            Statement Stmt(LangElement expression) => (Statement)factory.ExpressionStmt(span, expression);
            // The literal's source text is the value wrapped in double quotes, without escaping;
            // for example, a/b.twig gives the text "a/b.twig".
            Expression Str(string value) => (Expression)factory.Literal(span, value, ("\"" + value + "\"").AsSpan());
            FormalParam Param(string name, TypeRef type = null, LangElement init = null) =>
                factory.Parameter(span, new VariableNameRef(span, name), type, FormalParam.Flags.Default, init);
            TypeRef ArrayType() => factory.PrimitiveTypeReference(span, PrimitiveTypeRef.PrimitiveType.@array);
            LangElement Method(PhpMemberAttributes attributes, string name, FormalParam[] parameters, IEnumerable<LangElement> body) =>
                factory.Method(span, false, attributes, null, span, name, span, null, parameters, span, null, factory.Block(span, body));

            var members = new List<LangElement>();

            // constructor
            var constructor = new List<LangElement>
            {
                Stmt(factory.Call(span, new Name("__construct"), span,
                    new CallSignature(new List<ActualParam> { factory.ActualParameter(span, Var("env"), ActualParam.Flags.Default, null) }, span),
                    factory.TypeReference(span, new QualifiedName(Name.ParentClassName)))),
            };
            // Only a template that loads its parent gets the assignment $this->parent = ...;
            // otherwise the constructor leaves the field alone.
            if (template.LoadParent != null)
            {
                constructor.Add(Stmt(factory.Assignment(span, Field("parent"), template.LoadParent, Operations.AssignValue)));
            }
            constructor.AddRange(template.Traits);
            // With traits, the trait block arrays are merged with array_merge, traits first and
            // the own blocks last, so the template's own blocks win on equal string keys.
            Expression blocks = (Expression)factory.NewArray(span, template.BlockMatches, false);
            if (template.TraitMatches.Count != 0)
            {
                var arguments = template.TraitMatches.Concat(new[] { blocks })
                    .Select(e => factory.ActualParameter(span, e, ActualParam.Flags.Default, null)).ToList();
                blocks = (Expression)factory.Call(span, new TranslatedQualifiedName(new QualifiedName(new Name("array_merge")), span), new CallSignature(arguments, span), null);
            }
            constructor.Add(Stmt(factory.Assignment(span, Field("blocks"), blocks, Operations.AssignValue)));
            // The constructor takes $env, typed as Twig_Environment, and hands it to
            // parent::__construct.
            members.Add(Method(PhpMemberAttributes.Public, "__construct",
                new[] { Param("env", factory.TypeReference(span, TwigParser.Twig_Environment)) }, constructor));

            // parent
            if (template.DisplayParent != null)
            {
                // Emitted only when the template has a display-time parent expression; its
                // statements are taken from DisplayParent as they are.
                members.Add(Method(PhpMemberAttributes.Protected, "doGetParent",
                    new[] { Param("context", ArrayType()) }, template.DisplayParent.Statements));
            }

            // display
            members.Add(Method(PhpMemberAttributes.Protected, "doDisplay",
                new[] { Param("context", ArrayType()), Param("blocks", ArrayType(), factory.NewArray(span, Array.Empty<ArrayItem>(), false)) },
                template.Body?.Statements.Where(s => s != null) ?? Enumerable.Empty<Statement>()));

            members.AddRange(template.Blocks);
            members.AddRange(template.Macros);

            // A null file path makes the method return an empty string literal.
            members.Add(Method(PhpMemberAttributes.Public, "getTemplateName", Array.Empty<FormalParam>(),
                new[] { factory.Jump(span, JumpStmt.Types.Return, Str(template.FilePath ?? string.Empty)) }));

            // Only the class declaration carries template.Position; the class extends
            // Twig_Template and implements no interfaces.
            return (Statement)factory.Type(template.Position, span, false, PhpMemberAttributes.None, new Name(ClassName(template)), span,
                null, (INamedTypeRef)factory.TypeReference(span, new QualifiedName(new Name(BaseClassName))), Array.Empty<INamedTypeRef>(), members, span);
        }

        /// <summary><c>__TwigTemplate_</c> followed by a hash of the file path and the template's suffix.</summary>
        public static string ClassName(TwigTemplate template)
        {
            // The same path and name always give the same class name: the 32 hash bytes become 64
            // lowercase hex characters, followed by Suffix.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes((template.FilePath ?? string.Empty) + template.Name));
                return "__TwigTemplate_" + string.Concat(hash.Select(b => b.ToString("x2"))) + template.Suffix;
            }
        }
    }
}
