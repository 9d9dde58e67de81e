/*
 * Counts references to the methods declared on one type across a project by supplying a
 * method-specific key, search context and visitor to the shared base worker.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.PHP.LanguageServer.Workers;

internal class TypeMethodsReferences(IProject project, IFileInfo file, TypeDecl typeDecl)
    : TypeMembersReferences<Name>(project, file, typeDecl)
{
    /// <summary>
    /// Keys are Name values built from the member name reported to Add, so counts are looked up by
    /// method name.
    /// </summary>
    protected override Name CreateKey(string value) => new Name(value);

    protected override FindMemberSearchContext<Name> CreateSearchContext(TypeDecl typeDecl, ProjectTypesHelper typeHelper) => MemberSearchContext.DeclaredMethodsOfType(typeDecl, typeHelper);

    protected override IFindVisitor CreateVisitor(FindMemberSearchContext<Name> context, ProjectTypesHelper typeHelper)
        => RefactoringFactory.CreateFindMethodVisitor(context, typeHelper, this);
}
