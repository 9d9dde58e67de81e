namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Extract refactoring: applying it gives several replacements, one of which holds a placeholder
    /// for the new name that the user completes.
    /// </summary>
    public interface IExtractCodeAction : ICompoundCodeAction, ICodeActionWithPlaceholder
    {
    }

    /// <summary>
    /// Code action that sorts, inserts or removes use statements; its single replacement covers the
    /// whole block of uses.
    /// </summary>
    public interface ISortUsesCodeAction : ICodeAction
    {
    }
}
