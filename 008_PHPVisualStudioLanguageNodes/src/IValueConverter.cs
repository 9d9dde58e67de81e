namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// Defines a converter between string and value of particular type.
    #region Namespaces

    using System;
    using PHP.VisualStudio.Language.Nodes.Common;

    #endregion

    /// </summary>
    public interface IValueConverter
    {
        /// <summary>
        /// Converts string value to an actual object.
        /// </summary>
        /// <param name="str">String to be converted.</param>
        /// <returns>Returns actual object.</returns>
        object? ObjectFromString(string str);

        /// <summary>
        /// Gets enveloping type of undelying values.
        /// </summary>
        Type ValueType { get; }
    }

    #region IValueConverter<T>

    /// <summary>
    /// Defines a converter from specified.
    /// Converts a string defining a value of specified type into actual value and back.
    /// </summary>
    public interface IValueConverter<T> : IValueConverter
    {
        /// <summary>
        /// Converts typed value into a string.
        /// </summary>
        /// <param name="value">Value to be converted.</param>
        /// <returns>Returns string value.</returns>
        string ToString(T? value);

        /// <summary>
        /// Converts string value to an actual object.
        /// </summary>
        /// <param name="str">String to be converted.</param>
        /// <returns>Returns actual object.</returns>
        new T? FromString(string str);
    }

    #endregion
}
