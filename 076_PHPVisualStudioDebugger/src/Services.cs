/*
 * Fetches the phar file service from the shell's service lookup on first access and caches it in a
 * static field for later calls.
 */
using PHP.VisualStudio.Language.Immutable;

namespace PHP.VisualStudio.Debugger
{
    static class Services
    {
        private static IPharFileService _pharFileService;
        public static IPharFileService PharFileService
        {
            get
            {
                if (_pharFileService == null) _pharFileService = Renvilia.VisualStudio.Shell.Services.GetService<IPharFileService>();
                return _pharFileService;
            }
        }
    }
}
