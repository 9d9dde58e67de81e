/*
 * Supplies the PHP configuration operations for a standalone PHP executable, creating a
 * PhpPureConfigHelper for the given path on first use and reusing it afterwards.
 */
using Renvilia.PHP.Nodes.Environments.Config;

namespace PHP.VisualStudio.Configuration
{
    public sealed class PhpPureConfiguration : PhpBaseConfiguration
    {
        private PhpPureConfigHelper _configHelper;
        private string _phpExe;

        public PhpPureConfiguration(string phpExe)
        {
            _phpExe = phpExe;
        }

        protected override PhpBaseConfigHelper ConfigHelper
        {
            get 
            {
                if (_configHelper == null)
                {
                    _configHelper = new PhpPureConfigHelper(_phpExe);
                }
                return _configHelper;
            }
        }
    }
}
