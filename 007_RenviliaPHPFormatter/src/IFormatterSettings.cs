namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Settings of the <see cref="Formatter"/> code generator.
    /// </summary>
    public interface IFormatterSettings
    {
    }
}
