namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// The root package of a project, given by its composer.json.
    /// </summary>
    public interface IRootPackage
    {
    }
}
