/*
 * Defines the workspace commands that the language server runs for clients. Each handler exposes a
 * command string and an Invoke that reads its arguments by position from a JSON array, so the
 * argument order used to build a command must match what Invoke reads. OrganizeUses re-parses the
 * named open document, builds a sort or remove-unused-uses refactoring and sends the result as a
 * workspace edit. The peek commands resolve references, implementations, trait uses or base
 * methods and send them as peek locations. The remaining handlers show a message, or return the
 * locations of Blade components that share an id with a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;

using Renvilia.PHP.Refactoring;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Utils;

using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.LanguageServer.Utils;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using Renvilia.VisualStudio.Resources;
using Renvilia.PHP.LanguageServer.CodeActions;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace Renvilia.PHP.LanguageServer.Commands
{
    /// <summary>
    /// Organize imports code action (sort uses and remove unused), isolated in a command.
    /// </summary>
    class OrganizeUses : CommandHandler
    {
        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        public static readonly OrganizeUses Instance = new OrganizeUses();

        private OrganizeUses()
        {
        }

        public static string SortUsesLabel
        {
            get { return Resources.Resources.SortUses; }
        }

        static CodeActionInfo SortAndRemove => KnownCodeActions.SortAndRemoveUnusedUses;

        static CodeActionInfo Sort => KnownCodeActions.SortUses;

        static CodeActionInfo Remove => KnownCodeActions.RemoveUnusedUses;

        /// <summary>
        /// Can yield up to three commands. Each carries its code action id, blockEnd and the file
        /// name as the arguments that Invoke reads back at index 0, 1 and 2.
        /// </summary>
        public IEnumerable<Command> Create(IFileInfo node, bool sortUses, bool removeUnused, bool removeUnusedAndSort, int blockEnd)
        {
            if (removeUnusedAndSort) yield return new Command("Remove Unused Uses and Sort", Command, SortAndRemove.Id, blockEnd, node.FileName);
            if (removeUnused) yield return new Command("Remove Unused Uses", Command, Remove.Id, blockEnd, node.FileName);
            if (sortUses) yield return new Command(SortUsesLabel, Command, Sort.Id, blockEnd, node.FileName);
        }

        public override string Command => "renvilia:organizeUses";

        public override void Invoke(IWorkspaceHost host, JsonElement[] args)
        {
            // The file named by the command itself, so each command acts on its own document. One
            // that is no longer open is ignored rather than guessing a document.
            var pending = host.TryGetOpenedDocument((ClientUri)args[2].ReadString(), out var document) ? document.GetOrParse(AstVersionContract.LatestValid, nameof(OrganizeUses)) : null;
            // When the document isn't open or no parse is available, the command does nothing and
            // sends no message.
            if (pending == null) return;

            // parse:
            if (!pending.TryGetTokensBuffer(out var file, out _, out var tokens) || file.HasIncompleteAst)
            {
                // An incomplete AST or a missing token buffer stops the command with an info
                // message, and no edit is made.
                host.MessageWriter.SendShowMessage("Cannot apply the code action if source contains syntax errors.", MessageType.Info);
            }
            else
            {
                // The argument order must match the Command built in Create: the code action id
                // first, then blockEnd, then the file.
                string codeActionId = args[0].ReadString();
                int blockEnd = args[1].ReadInt();

                // The first boolean is false only for the remove-only id and the second only for
                // the sort-only id; the combined id, or any other id, sets both.
                var flags = host.Options.ResolveSortUsesFlags(
                    host.Options.GetFormatSettings(null, pending),
                    pending,
                    codeActionId != Remove.Id,
                    codeActionId != Sort.Id);

                // When the settings choose neither a direction nor ordering by length, ascending
                // order is added as the default.
                if ((flags & (SortUsesFlags.Ascending | SortUsesFlags.Descending)) == 0 && (flags & SortUsesFlags.ByLength) == 0)
                {
                    flags |= SortUsesFlags.Ascending;
                }

                // The remove-unused action is used when the factory returns one for this AST;
                // otherwise a sort-only action is built from the same flags.
                var action = (RefactoringFactory.TryGetRemoveUnusedUsesCodeAction(pending.Ast, flags, out var removeUnused, out _)
                    ? removeUnused
                    : RefactoringFactory.GetSortUsesCodeAction(flags));

                // A null action or a null result leaves a default replacement, whose NewText is
                // null, so the code goes to the "Nothing to sort." branch.
                var replacement = action?.Apply(tokens, blockEnd) ?? default;

                if (replacement.NewText != null && replacement.Span.IsValid)
                {
                    // indent all the new lines in `NewText` by the indentation of the old code:
                    var indentation = tokens.Source.GetLineIndentationString(tokens.Source.GetLineFromPosition(replacement.Span.Start));
                    // Each new line is indented like the line that holds the span's start, and
                    // TrimStart then removes the leading whitespace of the whole text.
                    var newText = Renvilia.PHP.Refactoring.CodeActions.CodeActionsHelper.AdjustIndent(replacement.NewText, indentation.ToString()).TrimStart();

                    // we need to make sure the span is in projected source view:
                    var range = file.Projection.MapToSourceDocumentRange(replacement.Span, true);
                    // When the span can't be mapped into the source document, the range is
                    // default, and no edit and no message are sent.
                    if (!range.IsDefault)
                    {
                        // The edit targets the file path converted to a URI, and the action's
                        // title labels it.
                        SendApplyEdit(host.MessageWriter, new ApplyWorkspaceEditParams
                        {
                            label = action.Title,
                            edit = new WorkspaceEdit(
                                PathUtils2.ToUri(file.FilePath),
                                new TextEdit(range, newText))
                        });
                    }
                }
                else
                {
                    // This is also reached when NewText is present but the span is invalid.
                    host.MessageWriter.SendShowMessage("Nothing to sort.", MessageType.Info);
                }
            }
        }
    }

    /// <summary>
    /// Represents a command triggered by client that resolves a list of nodes and sends them back to the client to be presented in the peek view.
    /// </summary>
    abstract class PeekCodeLensNodesCommand : CommandHandler
    {
        /// <summary>
        /// Both Invoke and the default count use this, so a subclass that overrides only Resolve
        /// gets a count equal to the number of items it resolves.
        /// </summary>
        public abstract IEnumerable<NodeReference> Resolve(IWorkspaceHost host, IProjectContainer project, INodeInfo node);

        public Command CreateCommand(IWorkspaceHost host, string codeLensTitle, string file, Position position, string code, string typeName, NodeKind nodeKind)
        {
            var server = host as CommonLanguageServer;
            // Clients that declare the custom peek capability get this command with five
            // arguments, which Invoke reads back by index; other clients get the editor's
            // showReferences command with only the file and the position.
            if (server != null && CustomClientCapabilities.Has(server, CustomClientCapabilities.peekLocations))
            {
                return new Command(codeLensTitle, Command, file, position, code, typeName, (int)nodeKind);
            }

            return new Command(codeLensTitle, "editor.action.showReferences", file, position);
        }

        /// <summary>
        /// Resolves the amount of elements how is shown in CodeLens when it invokes this commend.
        /// </summary>
        public virtual ValueTask<int> ResolveCountAsync(IWorkspaceHost host, IProjectContainer project, INodeInfo node, System.Threading.CancellationToken token)
        {
            // Resolves the whole sequence just to count it, so five resolved references give 5;
            // subclasses can override this with a cheaper count.
            var count = Resolve(host, project, node).Count();
            return new ValueTask<int>(count);
        }

        public sealed override void Invoke(IWorkspaceHost host, JsonElement[] args)
        {
            string file = args[0].ReadString();
            var position = args[1].ReadPosition();
            string code = args[2].ReadString();
            string typeName = args[3].ReadString();
            // The argument order follows CreateCommand: file, position, code, type name, then the
            // node kind as an integer.
            var nodeKind = (NodeKind)args[4].ReadInt();

            // The project container is cast to ProjectContainer for NodeInfo.Create. Nothing is
            // sent when no info is built or it has no file.
            var info = NodeInfo.Create((ProjectContainer)host.ResolveProjectContainer((ClientUri)file), file, code, typeName, nodeKind);
            if (info != null && info.File != null)
            {
                // Resolution runs against the root project, while the node info is built from the
                // container that holds the file.
                var representation = this.Resolve(host, host.RootProject, info);
                RenviliaNotifications.SendPeekLocations(host.MessageWriter, info.File.FileName, position, representation.ToLocation());
            }
        }
    }

    /// <summary>
    /// References of a method, field or constant.
    /// </summary>
    class PeekReferencesCommand : PeekCodeLensNodesCommand
    {
        public static readonly PeekReferencesCommand Instance = new PeekReferencesCommand();

        public override string Command => "renvilia:peekReferences";

        public override ValueTask<int> ResolveCountAsync(IWorkspaceHost host, IProjectContainer project, INodeInfo node, System.Threading.CancellationToken token)
        {
            // The direct count needs a type-member node kind, exactly one type name, the file open
            // and a references object; in any other case the count falls back to counting the full
            // Resolve result.
            if (
                TypeMembersReferences.IsValidNodeKind(node.NodeKind, out var typeMemberKind) &&
                node.TypeNames != null &&
                node.TypeNames.Count == 1 &&
                // we need a type member reference class to resolve usages
                host.TryGetOpenedDocument((ClientUri)node.File.FileName, out var file) &&
                file.GetTypeMembers(node.TypeNames[0], typeMemberKind, host.Services.GetService<IWorkerFactory>()) is ITypeMembersReferences references
                )
            {
                return references.GetReferencesCountAsync(node.ElementName, token);
            }

            return base.ResolveCountAsync(host, project, node, token);
        }

        public override IEnumerable<NodeReference> Resolve(IWorkspaceHost host, IProjectContainer project, INodeInfo node)
        {
            // Declarations are dropped, and of the other references only those flagged safe are
            // kept.
            return
                host.ResolveReferences(project, node, ResolveScope.ProjectAndReferences)
                .Where(r => !r.IsDeclaration && r.IsSafe);
        }
    }

    /// <summary>
    /// Implemented by method.
    /// </summary>
    class PeekImplementationsCommand : PeekCodeLensNodesCommand
    {
        public static readonly PeekImplementationsCommand Instance = new PeekImplementationsCommand();

        public override string Command => "renvilia:peekImplementations";

        public override IEnumerable<NodeReference> Resolve(IWorkspaceHost host, IProjectContainer project, INodeInfo node)
        {
            // Only declarations are kept from the resolved implementations.
            return
                host.ResolveImplementations(project, node, ResolveScope.ProjectAndReferences)
                .Where(r => r.IsDeclaration);
        }
    }

    /// <summary>
    /// Uses of a trait.
    /// </summary>
    class PeekTraitUsesCommand : PeekCodeLensNodesCommand
    {
        public static readonly PeekTraitUsesCommand Instance = new PeekTraitUsesCommand();

        public override string Command => "renvilia:peekTraitUses";

        public override IEnumerable<NodeReference> Resolve(IWorkspaceHost host, IProjectContainer project, INodeInfo node)
        {
            // Keeps the references whose element is a trait use, or whose containing element is
            // one.
            return
                host.ResolveReferences(project, node, ResolveScope.ProjectAndReferences)
                .Where(static r => r.Element != null && (r.Element is TraitsUse || r.Element.ContainingElement is TraitsUse));
        }
    }

    /// <summary>
    /// Override of a method.
    /// </summary>
    class PeekBaseImplementationCommand : PeekCodeLensNodesCommand
    {
        public static readonly PeekBaseImplementationCommand Instance = new PeekBaseImplementationCommand();

        public override string Command => "renvilia:peekBaseImplementation";

        public override IEnumerable<NodeReference> Resolve(IWorkspaceHost host, IProjectContainer project, INodeInfo node)
        {
            // Only a method declaration with exactly one type name looks up prototypes; anything
            // else, including a null node, gives an empty sequence.
            if (node != null && node.NodeKind == NodeKind.MethodDeclaration &&
                node.TypeNames != null && node.TypeNames.Count == 1)
            {
                return RefactoringFactory.FindPrototypes((IProjectContainer)node.File.Project, node.TypeNames[0], new Name(node.ElementName));
            }

            return System.Linq.Enumerable.Empty<NodeReference>();
        }
    }

    class ShowMessageCommand : CommandHandler
    {
        public static readonly ShowMessageCommand Instance = new ShowMessageCommand();

        /// <summary>
        /// Prepares show message command.
        /// </summary>
        public static Command CreateCommand(string message)
        {
            // The message is the command's only argument, and Invoke reads it back at index 0.
            return new Command("Show Message", Instance.Command, message);
        }

        private ShowMessageCommand()
        {
        }

        /// <summary>
        /// Command string = "renvilia:showMessage".
        /// </summary>
        public override string Command { get { return "renvilia:showMessage"; } }

        public override void Invoke(IWorkspaceHost host, JsonElement[] args)
        {
            host.MessageWriter.SendShowMessage(args[0].ReadString(), MessageType.Info);
        }
    }

    /// <summary>
    /// Switches the blade view to its related class or vice versa.
    /// Invoked with a single file path argument.
    /// </summary>
    class SwitchBladeViewClass : CommandHandler<Location[]>
    {
        public static readonly SwitchBladeViewClass Instance = new SwitchBladeViewClass();

        private SwitchBladeViewClass()
        {
        }

        public override string Command => "renvilia:executeBladeSwitchViewClass";

        protected override Location[] Invoke(IWorkspaceHost host, JsonElement[] args)
        {
            // With null or empty args, null is passed to CreateRaw instead of indexing the array.
            var currentFile = ClientUri.CreateRaw(args?.Length > 0 ? args[0].ReadString() : null);
            // Components without a file path are dropped, and each remaining one becomes a
            // location with only its Uri set.
            return BladeFeature.SelectOtherComponentsWithTheSameId(host.RootProject, currentFile.Uri)
                .Where(meta => meta.FilePath != null)
                .Select(meta => new Location
                {
                    Uri = meta.FilePath,
                })
                .ToArray();
        }
    }
}
