/*
 * Collects upgrade log messages in memory, in arrival order, so that they can be counted and
 * enumerated later. FolderReader and ProjectMigrationBase write warnings through LogMessage, and
 * ImportReport reads the entries back to build its report.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections;
using System.Collections.Generic;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    internal class BasicLogger : IVsUpgradeLogger, IEnumerable<BasicLogger.LogEntry>
    {
        public class LogEntry
        {
            public uint ErrorLevel { get; private set; }

            public string FileName { get; private set; }

            public string Description { get; private set; }

            public LogEntry(uint ErrorLevel, string FileName, string Description)
            {
                this.ErrorLevel = ErrorLevel;
                this.FileName = FileName;
                this.Description = Description;
            }
        }

        private readonly List<LogEntry> _log = new List<LogEntry>();

        public int Count
        {
            get
            {
                return _log.Count;
            }
        }

        #region IVsUpgradeLogger Members
        /// <summary>
        /// Returns 0 (S_OK) and does nothing, because entries stay in the list until a consumer
        /// enumerates them.
        /// </summary>
        public int Flush()
        {
            return 0;
        }

        public int LogMessage(uint ErrorLevel, string bstrProject, string bstrSource, string bstrDescription)
        {
            // The project argument is dropped. Only the level, source and description are kept,
            // and the source is stored as FileName.
            _log.Add(new LogEntry(ErrorLevel, bstrSource, bstrDescription));
            return 0;
        }
        #endregion

        #region IEnumerable Members

        public IEnumerator<LogEntry> GetEnumerator()
        {
            foreach (LogEntry entry in _log)
            {
                yield return entry;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
