/*
 * Counts references to the fields declared on one type across a project by supplying a
 * field-specific key, search context and visitor to the shared base worker.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.PHP.LanguageServer.Workers;

internal class TypeFieldsReferences(IProject project, IFileInfo file, TypeDecl typeDecl)
    : TypeMembersReferences<VariableName>(project, file, typeDecl)
{
    /// <summary>
    /// Keys are VariableName values built from the member name reported to Add, so counts are
    /// looked up by field name.
    /// </summary>
    protected override VariableName CreateKey(string value) => new VariableName(value);

    protected override FindMemberSearchContext<VariableName> CreateSearchContext(TypeDecl typeDecl, ProjectTypesHelper typeHelper) => MemberSearchContext.DeclaredFieldsOfType(typeDecl, typeHelper);

    /// <summary>
    /// The visitor receives this instance as its reference collection, so each match it finds
    /// arrives in the base class's Add.
    /// </summary>
    protected override IFindVisitor CreateVisitor(FindMemberSearchContext<VariableName> context, ProjectTypesHelper typeHelper)
        => RefactoringFactory.CreateFindFieldVisitor(context, typeHelper, this);
}
