/*
 * Builds a PHP constructor for a type declaration and inserts it one character past the start of
 * the type's body span. When properties is true, every field from the type's field-declaration
 * lists becomes a documented parameter that the constructor assigns to the member of the same
 * name. Otherwise the constructor is empty with a bare doc block. The lines are produced lazily,
 * preceded by a blank line, and passed to the base command's edit routine under a fixed action
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;

using PHP.VisualStudio.Language.HtmlEditor;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Navigation;
using Renvilia.PHP.Text;
using Renvilia.Text;

namespace PHP.VisualStudio.Language.Refactoring
{
    sealed class AddCtorCommand : RefactoringCommandBase
    {
        private AddCtorCommand(ITextView view, ITextBuffer buffer)
            : base(view, buffer)
        {
        }

        public static void DoEdit(ITextView view, TypeDecl type, bool properties)
        {
            // If the source unit has no text version or buffer, or there is no view, the call
            // quietly does nothing.
            var buffer = type.ContainingSourceUnit.GetTextVersion()?.TextBuffer;
            if (buffer != null && view != null)
            {
                var implementation = new List<string>(16);
                // This empty first entry places a blank line before the generated doc block.
                implementation.Add(string.Empty);
                implementation.AddRange(ImplementCtor(type, properties));
                DoEdit(view, buffer, type, implementation);
            }
        }

        private static IEnumerable<string> ImplementCtor(TypeDecl type, bool properties)
        {
            var fields = new List<FieldDecl>();
            var pstr = string.Empty;

            if (properties)
            {
                foreach (var fdecl in type.Members.OfType<FieldDeclList>())
                {
                    fields.AddRange(fdecl.Fields);
                }
            }

            yield return "/**";
            foreach (var f in fields)
            {
                var tref = ((FieldDeclList)f.ContainingElement).Type;
                // Untyped fields are documented with the mixed type name but get no type hint in
                // the signature. For example, int $a and untyped $b give "int $a, $b".
                var tstr = (tref != null) ? tref.ToString() : PHPDoc.MixedTypeName;
                var doc = f.PHPDoc;
                // Only the first line of a field's summary becomes the @param description. A
                // missing doc or summary leaves it empty.
                var comment = doc != null && doc.HasSummary(out var summary)
                    ? summary.AsSpan().Split("\n").FirstOrEmpty().ToString()
                    : string.Empty;
                yield return " * @param $" + f.Name.Value + " " + tstr + " " + comment;

                if (pstr.Length != 0) { pstr += ", "; }
                if (tref != null) { pstr += tstr + " "; }
                pstr += "$" + f.Name.Value;
            }
            yield return " */";

            yield return "function " + Name.SpecialMethodNames.Construct.Value + "(" + pstr + ") {";
            foreach (var f in fields)
            {
                yield return "    $this->" + f.Name.Value + " = $" + f.Name.Value + ";";
            }
            yield return "}";
        }

        private static string ActionName()
        {
            return "Refactoring";
        }

        private static void DoEdit(ITextView view, ITextBuffer buffer, TypeDecl type, IList<string> lines)
        {
            var position = type.BodySpan.Start + 1;
            var cmd = new AddCtorCommand(view, buffer);
            cmd.DoEdit(ActionName(), position, lines, true);
        }
    }
}
