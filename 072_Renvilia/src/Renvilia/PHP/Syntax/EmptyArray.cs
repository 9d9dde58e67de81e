namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// The one empty array of <typeparamref name="T"/>.
    /// </summary>
    public static class EmptyArray<T>
    {
        public static readonly T[] Instance = new T[0];
    }
}
