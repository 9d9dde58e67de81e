/*
 * Kinds of target an extracted piece of code can become.
 */
namespace Renvilia.PHP.Refactoring
{
    public enum ExtractMethodType
    {
        Invalid = 0,
        Function = 1,
        Method = 2,
        StaticMethod = 3,
    }
}
