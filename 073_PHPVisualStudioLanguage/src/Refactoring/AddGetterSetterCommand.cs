/*
 * Generates PHP getter and setter methods for a class field and inserts them just before the end
 * of the class that declares it. The public DoEdit collects text lines from ImplementGetter and
 * ImplementSetter, putting an empty line before each method. The private DoEdit then creates a
 * command instance and passes the lines to the base insertion with reformatting on. Both
 * generators use ResolveFieldType for the declared type and the @var doc type, and IsPhp7 to
 * decide whether native type hints appear. Method names come from BuildName.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.DocComments;
using static Renvilia.PHP.Syntax.SyntaxFacts;

namespace PHP.VisualStudio.Language.Refactoring
{
    /// <summary>
    /// Handler of "Add Getter/Setter" refactoring.
    /// </summary>
    sealed class AddGetterSetterCommand : RefactoringCommandBase
    {
        AddGetterSetterCommand(ITextView view, ITextBuffer buffer) : base(view, buffer)
        {

        }

        /// <summary>
        /// Upper-cases only the field's first character and keeps the rest, so prefix "get" and
        /// field "userId" give "getUserId". A null or empty field yields the bare prefix. The
        /// invariant culture keeps the casing independent of the user's locale.
        /// </summary>
        public static string BuildName(string prefix, string field)
        {
            if (string.IsNullOrEmpty(field))
                return prefix;

            return $"{prefix}{char.ToUpper(field[0], System.Globalization.CultureInfo.InvariantCulture)}{field.Substring(1)}";
        }

        /// <summary>
        /// Treats a missing project, environment or runtime version as PHP 7 or later, so type
        /// hints are emitted by default. A known version such as 5.6 returns false and suppresses
        /// them.
        /// </summary>
        static bool IsPhp7(SourceUnit unit)
        {
            var project = AstHelpers.GetProject(unit);
            if (project == null || project.Environment == null)
            {
                return true; // default
            }
            var runtimeVersion = project.Environment.Id.RuntimeVersion;
            if (runtimeVersion == null)
            {
                return true; // default
            }

            return runtimeVersion.Major >= 7;
        }

        static void ResolveFieldType(FieldDecl field, out string? typeHint, out string? phpDocTypeHint)
        {
            var src = Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(field);
            var list = (FieldDeclList)field.ContainingElement;
            // type hint
            if (list.Type != null)
            {
                typeHint = Renvilia.PHP.ControlFlow.NameUtils.ToShortString(list.Type, src);
            }
            else
            {
                typeHint = null;
            }

            // phpdoc type hint
            var phpdoc = list.PHPDoc;
            if (phpdoc?.GetElementOfType<Renvilia.PHP.DocComments.Tags.VarTag>() is Renvilia.PHP.DocComments.Tags.VarTag vartag)
            {
                phpDocTypeHint = vartag.TypeName;
            }
            else
            {
                phpDocTypeHint = null;
            }
        }

        /// <summary>
        /// Returns without editing when the field has no containing type, its source unit has no
        /// text buffer, or the view is null. With both flags false the list stays empty, joins to
        /// an empty string, and the base DoEdit makes no change.
        /// </summary>
        public static void DoEdit(ITextView view, FieldDecl field, bool getter, bool setter)
        {
            var type = field.ContainingType;
            if (type == null)
                return;

            var buffer = type.ContainingSourceUnit.GetTextVersion()?.TextBuffer;
            if (buffer == null || view == null)
                return;

            var lines = new List<string>(16);
            if (getter)
            {
                lines.Add(string.Empty);
                lines.AddRange(ImplementGetter(field));
            }
            if (setter)
            {
                lines.Add(string.Empty);
                lines.AddRange(ImplementSetter(field));
            }

            DoEdit(view, buffer, type, lines);
        }

        /// <summary>
        /// For an instance field "name" declared as string under PHP 7, this yields "function
        /// getName(): string {" and "\treturn $this-&gt;name;". A static field instead gets a
        /// "static " prefix and reads "self::$name".
        /// </summary>
        static IEnumerable<string> ImplementGetter(FieldDecl field)
        {
            var name = field.Name.Value;
            var list = (FieldDeclList)field.ContainingElement;
            var isstatic = Renvilia.PHP.Syntax.SyntaxFacts.IsStatic(list.Modifiers);

            ResolveFieldType(field, out var typehint, out var phpdocTypeHint);
            // A field without a @var tag is documented with PHPDoc.MixedTypeName.
            if (string.IsNullOrEmpty(phpdocTypeHint)) phpdocTypeHint = PHPDoc.MixedTypeName;
            if (string.IsNullOrEmpty(typehint))
            {
                typehint = string.Empty;
            }
            else
            {
                typehint = ": " + typehint;
            }
            // Below PHP 7 the ": type" return hint is dropped, even when the field declares a
            // type.
            if (!IsPhp7(field.ContainingSourceUnit))
            {
                typehint = string.Empty;
            }

            // return
            var writer = new ValueList<string>();
            writer.Add("/**");

            // {@inheritdoc}
            if (list.PHPDoc is { } phpdoc && phpdoc.HasSummary(out var summary))
            {
                foreach (var line in summary.AsSpan().SplitLines())
                {
                    writer.Add(" * " + line.ToString());
                }
            }

            writer.Add(" * @return " + phpdocTypeHint);
            writer.Add(" */");
            writer.Add((isstatic ? "static " : "") + "function " + BuildName("get", name) + $"(){typehint} {{");
            writer.Add("\treturn " + (isstatic ? "self::$" : "$this->") + name + ";");
            writer.Add("}");


            return writer;
        }

        /// <summary>
        /// An instance setter assigns through $this, returns $this and declares ": self", so calls
        /// can be chained. A static setter assigns to self:: and returns nothing. For instance
        /// field "age" of type int under PHP 7, the result is "function setAge(int $age): self {".
        /// </summary>
        static IEnumerable<string> ImplementSetter(FieldDecl field)
        {
            var name = field.Name.Value;
            var list = (FieldDeclList)field.ContainingElement;
            var isstatic = Renvilia.PHP.Syntax.SyntaxFacts.IsStatic(list.Modifiers);
            var type = field.ContainingType;

            ResolveFieldType(field, out var typehint, out var phpdocTypehint);
            if (string.IsNullOrEmpty(phpdocTypehint)) phpdocTypehint = PHPDoc.MixedTypeName;
            string returntype = ": self";
            // Static fields and pre-7 runtimes lose both the parameter type and the return type,
            // so "static function setAge($age) {" is produced.
            if (isstatic || !IsPhp7(field.ContainingSourceUnit))
            {
                typehint = string.Empty;
                returntype = string.Empty;
            }

            // return
            var writer = new ValueList<string>();
            writer.Add("/**");

            // {@inheritdoc}
            if (list.PHPDoc is { } phpdoc && phpdoc.HasSummary(out var summary))
            {
                foreach (var line in summary.AsSpan().SplitLines())
                {
                    writer.Add(" * " + line.ToString());
                }
            }

            writer.Add(" * @param " + phpdocTypehint + " $" + name);

            if (!isstatic)
            {
                // The @return tag names the containing class's short name, matching the fluent
                // "return $this".
                writer.Add($" * @return {type.QualifiedName.Name}"); // fluent
            }

            writer.Add(" */");
            // The space between type and parameter is added only when a type hint remains. An
            // untyped field gives "($age)".
            writer.Add((isstatic ? "static " : "") + "function " + BuildName("set", name) + $"({typehint}" + (string.IsNullOrEmpty(typehint) ? "" : " ") + $"${name}){returntype} {{");
            if (isstatic)
            {
                writer.Add("\tself::$" + name + " = $" + name + ";");
            }
            else
            {
                writer.Add("\t$this->" + name + " = $" + name + ";");
                writer.Add("\treturn $this;");
            }
            writer.Add("}");

            return writer;
        }

        static string ActionName() => "Refactoring";

        static void DoEdit(ITextView view, ITextBuffer buffer, TypeDecl type, IList<string> lines)
        {
            // The offset of the type span's last character, its closing brace, so the generated
            // members land inside the class body.
            int insertAt = type.Span.End - 1;
            new AddGetterSetterCommand(view, buffer).DoEdit(ActionName(), insertAt, lines, true);
        }
    }
}
