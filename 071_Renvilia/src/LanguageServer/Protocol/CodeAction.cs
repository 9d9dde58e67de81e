using System;
using System.Collections.Generic;
using Renvilia.PHP.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Code action for quick fixes
    /// </summary>
    class CodeAction
    {
        internal CodeAction() { }

        /// <summary>
        /// Convenience overload that wraps a single edit into an array.
        /// </summary>
        public CodeAction(string title, string uri, TextEdit change) 
            : this(title, uri, new[] { change })
        {
            
        }

        /// <summary>
        /// Builds an action whose edit touches only one document, identified by the given URI;
        /// diagnostics are left null.
        /// </summary>
        public CodeAction(string title, string uri, TextEdit[] changes)
        {
            this.title = title;
            edit = new WorkspaceEdit
            {
                Changes = new Dictionary<string, TextEdit[]>(1)
                {
                    { uri, changes }
                }
            };
        }

        /// <summary>
        /// Title of the Action
        /// </summary>
        public string title { get; set; }

        /// <summary>
        /// Affected diagnostics
        /// </summary>
        public Diagnostic[] diagnostics { get; set; }

        /// <summary>
        /// Workspace edits to make
        /// </summary>
        public WorkspaceEdit edit { get; set; }
    }
}
