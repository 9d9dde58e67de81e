using System.Threading.Tasks;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// How Composer is launched: the PHP interpreter that runs it and the php.ini it uses.
    /// </summary>
    public class ComposerLaunchConfiguration
    {
        public string PathToPhpExecutable { get; set; }

        /// <summary>The php.ini to use; null or empty leaves PHP's own.</summary>
        public string PathToPhpIni { get; set; }
    }

    /// <summary>
    /// Gives the launch configuration; asked before each command.
    /// </summary>
    public interface IComposerLaunchConfigurationProvider
    {
        Task<ComposerLaunchConfiguration> GetConfigurationAsync();
    }
}
