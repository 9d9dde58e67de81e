/*
 * A minimal project container over a fresh temporary folder with watching turned off, so tests can
 * build a code model from source strings. AddFile parses the code into a syntax unit, finishes its
 * properties and registers the unit's global code node with the container, then returns that node.
 */
using System;
using System.IO;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.Tests.CodeModel
{
    /// <summary>
    /// A project container over a new temporary folder, whose files the tests add from their code.
    /// </summary>
    sealed class TestProject : ProjectContainer
    {
        /// <summary>
        /// The folder is created while the field is initialized, so ProjectDir points to an
        /// existing absolute path before the constructor body runs.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cm-" + Guid.NewGuid().ToString("N"))).FullName;

        public override string ProjectName => "test";
        public override string ProjectDir => _dir;
        protected override bool ContentServiceCanWatch => false;

        public TestProject(IProjectSettingsStorage settings = null)
        {
            Settings = settings;
        }

        /// <summary>
        /// The steps must run in this order: parse with the factory, finish the unit's properties
        /// while the factory is still alive, and only then dispose the factory. The node is taken
        /// from the finished tree and handed to UpdateNode together with the code.
        /// </summary>
        public GlobalCodeNode AddFile(string fname, string code)
        {
            var errors = new ErrorSink();
            AstHelpers.CreateUnit(this, code, fname, errors, Lexer.LexicalStates.INITIAL, out var unit, out var factory);
            unit.Parse(factory, errors);
            AstHelpers.FinalizeSourceUnitProperties(unit, this, factory, null);
            factory.Dispose();
            var node = GlobalCodeNode.GetNode(unit.Ast);
            UpdateNode(node, code, ContainerUpdateFlags.None);
            return node;
        }
    }
}
