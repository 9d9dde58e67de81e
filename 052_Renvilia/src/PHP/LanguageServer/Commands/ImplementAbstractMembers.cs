/*
 * Generates stubs for the abstract members a type has not implemented. The two CreateCommand
 * overloads build the same command from either kind of analysis error. Each packs the file name,
 * the type's qualified name, its index in file.Types and the member names. Invoke reads these back
 * and finds the type again, by index when that still matches and by name otherwise. It resolves
 * the override actions, keeps those whose member name was requested, gathers their text edits and
 * sends one workspace edit. Only units open in the editor are handled.
 */
using System.Linq;
using System.Text.Json;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Nodes.Project;
using Renvilia.LanguageServer;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Nodes;
using System.Collections.Generic;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Syntax.Query;

namespace Renvilia.PHP.LanguageServer.Commands
{
    internal class ImplementAbstractMembers : CommandHandler
    {
        public static ImplementAbstractMembers Instance = new ImplementAbstractMembers();

        private ImplementAbstractMembers() { }

        public Command CreateCommand(IFileInfo file, UnimplementedAbstractMembersError err)
        {
            // IndexOf gives -1 when the type is not in file.Types; Invoke then falls back to a
            // search by name.
            var index = Array.IndexOf(file.Types, err.ContainingType);
            return new Command(Resources.Resources.ImplementAbstracts, Command, file.FileName,
                err.ContainingType.QualifiedName, index,
                err.Signatures.SelectToArray(s => s.Name));
        }

        /// <summary>
        /// The same command for the abstract methods the analysis reports.
        /// </summary>
        public Command CreateCommand(IFileInfo file, UnimplementedAbstractMethodsError err)
        {
            var index = Array.IndexOf(file.Types, err.ContainingType);
            return new Command(Resources.Resources.ImplementAbstracts, Command, file.FileName,
                err.ContainingType.QualifiedName, index,
                err.Signatures.SelectToArray(s => s.FunctionName.Value));
        }

        public override string Command => "renvilia:implementabstracts";

        /// <summary>
        /// The arguments are read by position: URI, qualified type name, type index and member
        /// names.
        /// </summary>
        public override void Invoke(IWorkspaceHost host, JsonElement[] arguments)
        {
            /* File, FQN, TypeIndex */

            var uri = JsonHelper.ReadClientUri(arguments[0]);
            var containingTypeFQN = JsonHelper.ReadQualifiedName(arguments[1]);
            int index = JsonHelper.ReadInt(arguments[2]);
            string[] nameset = JsonHelper.ReadStringArray(arguments[3]);

            // resolve file
            if (!host.TryGetOpenedDocument(uri, out var pt))
            {
                throw new InvalidOperationException($"Unexpected: cannot find document {uri}.");
            }

            var file = pt.GetOrParse(AstVersionContract.LatestValid, nameof(ImplementAbstractMembers));
            if (file == null)
            {
                throw new InvalidOperationException($"Unexpected: file {uri} cannot be parsed.");
            }

            var unit = file.GetSourceUnit() ?? throw new InvalidOperationException($"Unexpected: file {uri} is not parsed.");

            // resolve node:
            ITypeNode ctype;
            // The index is trusted only if it is in range and still names the same type. For
            // example, if an edit moves the type from index 2 to 3, the name check fails and the
            // search is used.
            if (index >= 0 && index < file.Types.Length && file.Types[index].QualifiedName == containingTypeFQN)
            {
                ctype = file.Types[index];
            }
            else
            {
                // The first type with a matching qualified name is used; if none matches, the
                // command throws.
                ctype = file.Types.FirstOrDefault(t => t.QualifiedName == containingTypeFQN) ?? throw new InvalidOperationException($"Unexpected: cannot find type {containingTypeFQN} in file {uri}.");
            }

            var type = (TypeNode)ctype;

            // Product.ThrowIfInactive stops the command here when the code actions feature is not
            // active.
            Product.ThrowIfInactive(VsCodeFeatures.CodeActions);

            if (unit.IsInEditor)
            {
                // IntelliSense task
                var indent = host.Options.BaseFormatSettings.GetIndentationString(1);
                // Generated methods get a PHPDoc only when the function PHPDoc setting is enabled.
                var phpdoc = PHPDocSnippetSettingMethods.IsEnabled(host.PHPDocSetting.Function);

                var actions = ImplementMemberOverrideAction.ResolveMethodOverrideActions(type, phpdoc, indent);
                // Names are matched ignoring case, as PHP method names are case-insensitive.
                var implementsMemberFQNs = new HashSet<string>(nameset, StringComparer.OrdinalIgnoreCase);

                // Each action yields its edits at the start of its AppliableSpan; the out value is
                // discarded.
                var edits = actions.Where(n => implementsMemberFQNs.Contains(n.Prototype.MemberName.Value)) // filter actions applied to members we've got called for
                    .SelectMany(o => o.GetTextEdits(unit.TokensBuffer, unit.TextMapping, o.AppliableSpan.Start, out _))
                    .ToArray();

                SendApplyEdit(host.MessageWriter, new ApplyWorkspaceEditParams()
                {
                    edit = new WorkspaceEdit(uri.Uri, edits),
                    label = "Implement abstracts",
                });
                return;
            }

            // Units not in the editor are not handled.
            throw new InvalidOperationException("Unexpected; node does not have AST.");
        }
    }
}
