/*
 * Context sent with a code action request: the diagnostics in view, an optional kind filter in
 * only, and the trigger kind. Equality compares only and diagnostics through ArrayUtils.Equals and
 * ignores TriggerKind.
 */
using Renvilia.PHP.Syntax;
using System;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class CodeActionContext : IEquatable<CodeActionContext>
    {
        public Diagnostic[] diagnostics { get; set; }

        public string[] only { get; set; }

        public bool Equals(CodeActionContext other) => ArrayUtils.Equals(only, other.only) && ArrayUtils.Equals(diagnostics, other.diagnostics);

        /// <summary>
        /// The reason why code actions where requested.
        /// </summary>
        [JsonPropertyName("triggerKind")]
        public CodeActionTriggerKind TriggerKind { get; set; }
    }
}
