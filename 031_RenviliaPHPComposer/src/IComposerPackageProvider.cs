namespace Renvilia.PHP.Composer
{
    /// <summary>An object (a reference of a project, a node) that stands for a Composer package.</summary>
    public interface IComposerPackageProvider
    {
        IPackage GetPackage();
    }
}
