/*
 * Defines the base for workspace commands and lists the registered handlers. Each handler exposes
 * its identifier and implements Invoke. InvokeObj is the entry point for callers that need a
 * result: the base version runs Invoke and returns null, and the generic subclass returns its
 * typed result instead. CollectCommands returns the fixed set of singleton handlers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Commands
{
    internal abstract class CommandHandler
    {
        public abstract string Command { get; }

        public virtual void Invoke(IWorkspaceHost host, JsonElement[] arguments)
        {
            // A handler that does not override Invoke fails with NotSupportedException when run.
            throw new NotSupportedException($"{Command} cannot be invoked.");
        }

        public virtual object? InvokeObj(IWorkspaceHost host, JsonElement[] arguments)
        {
            this.Invoke(host, arguments);
            // Void commands report null, so callers can treat every handler through InvokeObj.
            return null; // void
        }

        protected void SendApplyEdit(CommonMessageWriter writer, ApplyWorkspaceEditParams edit)
            => writer.SendApplyEdit(edit);

        protected void SendApplySnippet(CommonMessageWriter writer, ApplyWorkspaceEditParams edit)
            => writer.SendApplySnippet(edit);

        /// <summary>
        /// Builds a new array on each call, holding the singletons in the listed order.
        /// </summary>
        public static IReadOnlyCollection<CommandHandler> CollectCommands()
        {
            return new CommandHandler[]
            {
                ImplementAbstractMembers.Instance,
                ImplementGetterSetter.Instance,
                ImplementCtor.Instance,
                OrganizeUses.Instance,
                PeekReferencesCommand.Instance,
                PeekImplementationsCommand.Instance,
                PeekTraitUsesCommand.Instance,
                PeekBaseImplementationCommand.Instance,
                AddDocBlockCommand.Instance,
                FormatCodeCommand.Instance,
                SwitchBladeViewClass.Instance,
                ExtractFunctionCommand.Instance,
                ShowMessageCommand.Instance,
            };
        }
    }

    internal abstract class CommandHandler<TReturn> : CommandHandler
    {
        /// <summary>
        /// Typed handlers implement this method. Because InvokeObj is sealed, their result always
        /// reaches the caller boxed as an object.
        /// </summary>
        protected abstract TReturn Invoke(IWorkspaceHost host, JsonElement[] arguments);

        /// <inheritdoc/>
        public sealed override object? InvokeObj(IWorkspaceHost host, JsonElement[] arguments)
        {
            return this.Invoke(host, arguments);
        }
    }
}
