/*
 * Library function node whose name is held as a parsed, interned QualifiedName: the base
 * constructor calls StoreName first, which fills _fqn, and QualifiedName then returns that stored
 * value.
 */
using System;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Resx = PHP.VisualStudio.Language.Nodes.Resources;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    public class LibraryFunctionNode : LibraryFunctionNodeBase
    {
        private QualifiedName _fqn;
        public override QualifiedName QualifiedName => _fqn;

        public LibraryFunctionNode(Renvilia.PHP.Manual.Model.Function node, BaseNode scope) : base(node, scope) { }

        /// <summary>
        /// Builds a node from explicit values instead of a manual model; sinceVersion and
        /// untilVersion are passed to the base as its phpversion and deprecatedversion, which form
        /// the compatibility range.
        /// </summary>
        public LibraryFunctionNode(
            // required,
            string name,
            // utilities,
            Func<string>? summary = null,
            string? returnType = null,
            Func<string>? returnSummary = null,
            string? extension = null,
            string? sinceVersion = null,
            string? untilVersion = null,
            BaseNode? scope = null,
            ParameterNode[]? parameters = null)
        : base(name, summary, returnType, returnSummary, extension, sinceVersion, untilVersion, scope, parameters) { }

        /// <summary>
        /// Runs from the base constructor before this class's constructor body, so it must only
        /// assign _fqn.
        /// </summary>
        protected override void StoreName(string name) => _fqn = Intern(QualifiedName.Parse(name, true));
    }
}
