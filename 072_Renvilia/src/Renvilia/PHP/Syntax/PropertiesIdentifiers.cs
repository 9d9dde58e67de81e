/*
 * Defines one string constant that names a property identifier.
 */
namespace Renvilia.PHP.Syntax
{
    public static class PropertiesIdentifiers
    {

        #region SeparatorPosition

        /// <summary>
        /// Callers compile this const value into their own code, so they must be rebuilt after any
        /// change.
        /// </summary>
        public const string SeparatorPosition = "SeparatorPosition";

        #endregion

    }

}
