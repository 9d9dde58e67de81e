using System.Runtime.InteropServices;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Lets code that only has the aggregated hierarchy reach the PHP web application flavor. The
    /// flavor is returned boxed in a <see cref="PWAProjectHolder"/>, so the interface stays COM
    /// visible without exposing the flavor type.
    /// </summary>
    [ComVisible(true)]
    [Guid("2E3F5C0B-7A4D-4C36-9B8E-51F0B3D6A7C1")]
    public interface IPWAInterface
    {
        object GetPWAProject();
    }

    /// <summary>
    /// Carries a <see cref="PWAProject"/> through <see cref="IPWAInterface.GetPWAProject"/>.
    /// </summary>
    internal sealed class PWAProjectHolder
    {
        public PWAProjectHolder(PWAProject project)
        {
            Project = project;
        }

        public PWAProject Project { get; }
    }
}
