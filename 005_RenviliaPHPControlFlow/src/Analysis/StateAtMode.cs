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
    }
}
