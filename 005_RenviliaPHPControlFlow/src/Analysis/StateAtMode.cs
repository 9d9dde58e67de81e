namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Oncofuguration of determining state <c>StateAt</c> query.
    /// </summary>
    public enum StateAtMode
    {
        /// <summary>
        /// State at query is inclusive the element for which state is determined.
        /// State in the case a query position is for example in the first parameter is calculated after all parameters have been visited.
        /// </summary>
        IncludeContainingStatement,

        /// <summary>
        /// State at query is exclusive of the element for which state is determined.
        /// In the case a query position is for example in the first parameter, state is calculated before the first parameter is visited.
        /// </summary>
        BeforeContainingStatement,

        /// <summary>
        /// Same as <see cref="IncludeContainingStatement"/>: the state after the element.
        /// </summary>
        AfterContainingStatement = IncludeContainingStatement,

        /// <summary>
        /// The state after the element (<see cref="IncludeContainingStatement"/>).
        /// </summary>
        Default = IncludeContainingStatement,

        /// <summary>
        /// The state before the statement containing the element (<see cref="BeforeContainingStatement"/>), e.g. for an incomplete member access.
        /// </summary>
        Previous = BeforeContainingStatement,

        /// <summary>
        /// The state after the element, where a variable has got its value (<see cref="IncludeContainingStatement"/>).
        /// </summary>
        ResolveVariableClosure = IncludeContainingStatement,
    }
}
