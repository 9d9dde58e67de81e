/*
 * Choice of upper case, lower case, or leaving the existing casing unchanged.
 */
namespace Renvilia.PHP.Formatter.Settings
{
    public enum Casing
    {
        Uppercase,
        Lowercase,
        Keep,
    }
}
