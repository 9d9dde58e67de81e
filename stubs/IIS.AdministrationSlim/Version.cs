// Stand-in for the IIS administration COM library: only the members that the project calls.
// The version manager (ProgID "Microsoft.IIS.VersionManager") is a COM server of the web server's
// setup; its interfaces are declared here and nothing implements them.
namespace IIS.AdministrationSlim.Version
{
    public enum IisProductType
    {
        IisProdTypeExpress = 2,
    }

    public interface IIISVersionManager
    {
        IIISVersion GetVersionObject(string version, int productType);
    }

    public interface IISVersionManager : IIISVersionManager
    {
    }

    /// <summary>
    /// One installed web server version; properties such as "version", "productType",
    /// "installPath" are read by name.
    /// </summary>
    public interface IIISVersion
    {
        object GetPropertyValue(string propertyName);

        void ApplyIISEnvironmentVariables();

        void ClearIISEnvironmentVariables();

        void ApplyManifestContext();

        void ClearManifestContext();
    }

    /// <summary>
    /// The user's lightweight web server directory (Documents\IISExpress).
    /// </summary>
    public interface IIISUserData
    {
        string IISDirectory { get; }

        void ClearIISDirectory();

        void SetupIISDirectory(int overrideExisting);
    }

    public interface IIISUserData2
    {
        string IISDirectory { get; }

        void SetIISCustomHomePath(string path);

        void ClearIISCustomHomePath();
    }
}
