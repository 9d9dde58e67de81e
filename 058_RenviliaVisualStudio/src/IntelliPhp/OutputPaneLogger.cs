/*
 * Holds a single process-wide ILogger that writes to a dedicated IntelliPHP output pane, which is
 * created on the first write. Messages that come through ILogger.LogMessage are written only while
 * the RENVILIA_INTERNALUSER environment variable equals "true", ignoring case, and this is re-read
 * on every call. The public WriteLine writes without that check.
 */
using System;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.OutputWindow;
using Task = System.Threading.Tasks.Task;

namespace Renvilia.VisualStudio.IntelliPhp
{
    class OutputPaneLogger : ILogger
    {
        private const string RenviliaInternalUserEnvVariable = "RENVILIA_INTERNALUSER";

        private static OutputPaneLogger s_pane;

        private IOutputPane _outputPane;

        public static Guid PaneGuid { get; } = new Guid("D21E15F5-FF10-4175-B171-52A84D848C44");

        private static string PaneName => "IntelliPHP";

        public static OutputPaneLogger GetOrCreate()
        {
            if (s_pane == null)
            {
                // If two threads race, CompareExchange keeps whichever instance was stored first,
                // and the other new instance is discarded.
                System.Threading.Interlocked.CompareExchange(ref s_pane, new OutputPaneLogger(), null);
            }

            return s_pane;
        }

        private static bool IsRenviliaInternalUser
        {
            get
            {
                string envVariable =
                    Environment.GetEnvironmentVariable(RenviliaInternalUserEnvVariable);

                // A missing variable returns null, which does not equal "true", so logging stays
                // off.
                return string.Equals(envVariable, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsEnabled => IsRenviliaInternalUser;

        private IOutputPane GetOrCreatePane()
        {
            if (_outputPane == null)
            {
                _outputPane = Services.OutputPaneProvider.GetOrCreatePane(PaneGuid, PaneName, null);
            }

            return _outputPane;
        }

        private OutputPaneLogger() { }

        public void WriteLine(string line)
        {
            GetOrCreatePane().WriteLine(line);
        }

        void ILogger.LogMessage(string line)
        {
            if (IsEnabled)
            {
                WriteLine(line);
            }
        }
    }
}
