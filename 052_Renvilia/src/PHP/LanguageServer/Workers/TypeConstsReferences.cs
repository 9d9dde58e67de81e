/*
 * Specializes the shared member-reference search for class constants. Names are keyed as
 * VariableName, the search context holds the constants declared by the given type, and the find
 * visitor gets this instance so it can report its matches back.
 */
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.PHP.LanguageServer.Workers
{
    /// <summary>
    /// Collects the references of specified type constant with same name in a project.
    /// </summary>
    class TypeConstsReferences : TypeMembersReferences<VariableName>
    {
        public TypeConstsReferences(IProject project, IFileInfo args, TypeDecl type)
            : base(project, args, type)
        {
        }

        /// <summary>
        /// Wraps a plain member name in the key type that the base search uses to compare names.
        /// </summary>
        protected override VariableName CreateKey(string value) => new(value);

        protected override FindMemberSearchContext<VariableName> CreateSearchContext(TypeDecl type, ProjectTypesHelper typesCache) => MemberSearchContext.DeclaredClassConstsOfType(type, typesCache);

        protected override IFindVisitor CreateVisitor(FindMemberSearchContext<VariableName> context, ProjectTypesHelper typesCache) => RefactoringFactory.CreateFindClassConstVisitor(context, typesCache, this);
    }
}
