using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;

namespace PHP.Project {
    /// <summary>
    /// A common converter interface for object-to-string and string-to-object conversion.
    /// </summary>
    /// <typeparam name="T">the type of object to convert to a string</typeparam>
    internal interface IValueConverter<T> { 
        /// <summary>
        /// Takes a T, so implementers overload object.ToString rather than override it.
        /// </summary>
        string ToString(T value);
        T FromString(string str);
    }
}
