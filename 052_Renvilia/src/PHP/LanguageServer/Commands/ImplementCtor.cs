/*
 * Offers and applies editor code actions that insert a PHP constructor into a type declaration,
 * either empty or with one parameter and one assignment per declared field. Create remembers the
 * type in _pending and yields commands whose arguments are a feature name and an id built from the
 * type's name and start offset. Invoke must follow Create. It checks that order and that the file
 * parsed fully, matches the id against the remembered type, and builds a doc-commented snippet
 * with GenerateCode. It then sends a workspace edit that inserts the snippet and clears _pending.
 */
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Text.Json;

namespace Renvilia.PHP.LanguageServer.Commands;

/// <summary>
/// Implements code actions related to constructor implementation, such as adding a constructor or constructing
/// properties.
/// </summary>
/// <remarks>This class provides functionality to generate or update constructor code for types, either by adding a new
/// constructor or by constructing properties from their declarations. It is designed to be invoked in the context of an
/// editor integration where such code modifications are supported.</remarks>
internal class ImplementCtor : CommandHandler
{
    public static readonly ImplementCtor Instance = new();

    public override string Command => "renvilia:implementctor";

    private enum FeaturesEnum
    {
        Construct = 1 << 0,
        ConstructProperties = 1 << 2,
    }

    /// <summary>
    /// Holds the type passed to the latest Create call. Invoke generates code for this type only
    /// when the command id names it. It is cleared once the edit is sent, so a second Invoke
    /// without a new Create, or one for an earlier offered type, reports an unexpected order.
    /// </summary>
    TypeDecl? _pending;

    private ImplementCtor()
    {
    }

    /// <summary>
    /// The id joins the type name and its start offset with '$', so a type Foo starting at offset
    /// 120 gives "Foo$120".
    /// </summary>
    private static string BuildId(TypeDecl a) => $"{a.Name}${a.Span.Start}";

    /// <summary>
    /// Splits at the first '$': "Foo$120" yields typeName "Foo" and typeSpanStart 120, with the
    /// number read in invariant culture.
    /// </summary>
    private static void ParseId(string s, out string typeName, out int typeSpanStart)
    {
        var idx = s.IndexOf('$');
        typeName = s.Remove(idx);
        typeSpanStart = int.Parse(s.AsSpan(idx + 1), System.Globalization.CultureInfo.InvariantCulture);
    }

    public IEnumerable<Command> Create(TypeDecl type)
    {
        if (type != null)
        {
            _pending = type;

            var id = BuildId(type);

            // The plain constructor is offered for every non-null type.
            yield return new Command($"Add {Name.SpecialMethodNames.Construct} ...", Command, FeaturesEnum.Construct.ToString(), id);

            // The from-properties variant is offered only when the type has at least one field
            // declaration list.
            if (type.Members.OfType<FieldDeclList>().Any())
            {
                yield return new Command($"Add {Renvilia.PHP.Syntax.Name.SpecialMethodNames.Construct} from properties ...", Command, FeaturesEnum.ConstructProperties.ToString(), id);
            }
        }
    }

    PHPDocSnippet.SnippetContent GenerateCode(IWorkspaceHost host, TypeDecl type, bool constructProperties)
    {
        var tags = new List<PHPDocSnippetSetting.Tag>();

        var fields = new List<FieldDecl>();
        if (constructProperties)
        {
            // Collects fields only for the from-properties variant, so the plain variant gets an
            // empty parameter list and body.
            foreach (var fieldslist in type.Members.OfType<FieldDeclList>())
                fields.AddRange(fieldslist.Fields);
        }

        // Line breaks come from the host's format settings, falling back to "\n".
        var content = new PHPDocSnippet.SnippetContent(host.Options.BaseFormatSettings.NewLineString() ?? "\n")
        {
            Indentation = host.Options.BaseFormatSettings.GetIndentationString(1)
        };

        // The pooled builder collects the parameter list and is returned to the pool by
        // GetStringAndFree when the signature line is written.
        var sb = StringBuilderPool.Allocate();

        content.AddStart();
        foreach (var p in fields)
        {
            // The type is declared on the enclosing list, not on each field, so fields sharing one
            // list get the same type.
            var mtype = (p.ContainingElement as FieldDeclList)!.Type;

            // Untyped fields are documented as mixed in their @param tag, and the field's doc
            // summary follows the name.
            var typename = mtype != null
                ? mtype.ToPHPDocTypeName(false, type.GetNamingContext())
                : PHPDoc.MixedTypeName;
            var summary = p.PHPDoc.GetSummary() ?? string.Empty;
            tags.Add(new("param", $"{typename} ${p.Name.Value} {summary}"));

            // parameters
            if (sb.Length != 0)
                sb.Append(", ");
            // Untyped fields get no type hint, so fields "int $a" and "$b" produce the parameters
            // "int $a, $b".
            if (mtype != null)
            {
                sb.Append(mtype.ToString());
                sb.Append(' ');
            }
            sb.Append('$');
            sb.Append(p.Name.Value);
        }

        content.AddTags(host.PHPDocSetting.Function, tags);
        content.AddEnd();
        content.AddLine($"public function {Name.SpecialMethodNames.Construct.Value}({StringBuilderPool.GetStringAndFree(sb)}) {{");

        foreach (var item in fields)
        {
            // Each field is assigned from the parameter of the same name, and the body indentation
            // is a literal tab.
            content.AddLine($"\t$this->{item.Name.Value} = ${item.Name.Value};");
        }

        content.AddLine($"}}");

        return content;
    }


    public override void Invoke(IWorkspaceHost host, JsonElement[] param)
    {
        if (_pending == null)
        {
            host.MessageWriter.WriteMessage($"Command '{Command}' failed. It has been called in an unexpected order.", MessageType.Error);
            return;
        }

        var container = (PhpSourceUnit)_pending.ContainingSourceUnit;

        // Generation is refused while the syntax tree is incomplete, since the insertion point is
        // taken from the parsed span.
        if (container.HasIncompleteAst)
        {
            host.MessageWriter.SendShowMessage("Fix the syntax errors first.", MessageType.Warning);
            return;
        }

        Product.ThrowIfInactive(VsCodeFeatures.CodeActions);

        // The first argument selects the variant by enum name, and the second is the id built in
        // Create.
        var features = Enum.Parse<FeaturesEnum>(JsonHelper.ReadString(param[0]));
        ParseId(JsonHelper.ReadString(param[1]), out string typeName, out int typeSpanStart);

        // Rejects ids for any type other than the one from the latest Create, such as a command
        // offered before a newer Create call.
        if (typeName != $"{_pending.Name}" || typeSpanStart != _pending.Span.Start)
        {
            host.MessageWriter.WriteMessage($"Command '{Command}' failed. It has been called in an unexpected order.", MessageType.Error);
            return;
        }

        var type = _pending!;

        var code = GenerateCode(host, type, features == FeaturesEnum.ConstructProperties);

        Position position;
        string constructorcode;
        string lineEnding;

        // Converts the offset one before the declaration's end into a line and column, and the
        // zero-length range there turns the edit into a pure insertion.
        position = SpanUtils.ToPosition(type.Span.End - 1, container.LineBreaks);
        constructorcode = code.ToString();
        lineEnding = host.Options.BaseFormatSettings.NewLineString() ?? "\n";

        // send the WorkspaceEdit request
        SendApplyEdit(
            host.MessageWriter,
            new ApplyWorkspaceEditParams()
            {
                label = "Implement constructor",
                edit = new WorkspaceEdit(
                    PathUtils2.ToUri(container.FilePath),
                    new[]
                    {
                        new TextEdit(new Renvilia.LanguageServer.Protocol.Range(position, 0), $"{lineEnding}{constructorcode}{lineEnding}"),
                    }
            )});

        // Clearing the pending type makes a repeated Invoke fail the order check until Create runs
        // again.
        _pending = null;
    }
}
