/*
 * Renders a BasicLogger's entries as an HTML page in the temp folder and opens it in the IDE's web
 * browser. Show writes the file first and then opens it. CreateTempFile groups entries by level
 * into error, warning and info rows and counts each group. It then fills the ImportReport resource
 * template, whose overall icon depends on the error and warning counts.
 */
using System;
using System.IO;
using CommonPackage = Microsoft.VisualStudioTools.CommonPackage;
using Marshal = System.Runtime.InteropServices.Marshal;
using VSUL_ERRORLEVEL = Microsoft.VisualStudio.Shell.Interop.__VSUL_ERRORLEVEL;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    internal class ImportReport
    {

        private const string ReportFileExtension = ".html";
        private readonly BasicLogger _logger;
        private readonly string _reportFileName;
        private readonly string _projectName;

        public ImportReport(string projectName, BasicLogger logger)
        {
            _logger = logger;
            _projectName = projectName;
            // The file name is random, in the temp folder, with an .html extension, and is fixed
            // at construction, so repeated Show calls overwrite the same file.
            _reportFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + ReportFileExtension;
        }

        private void CreateTempFile()
        {
            int errorCount = 0;
            int warningCount = 0;
            int infoCount = 0;
            string errorReportTable = string.Empty;
            string warningReportTable = string.Empty;
            string infoReportTable = string.Empty;
            foreach (BasicLogger.LogEntry logEntry in _logger)
            {
                // Any level other than error or warning, including unknown values, is counted and
                // listed as info.
                switch ((VSUL_ERRORLEVEL)logEntry.ErrorLevel)
                {
                    case VSUL_ERRORLEVEL.VSUL_ERROR:
                        GetReportTableCell(ref errorReportTable, Icons.Error, logEntry.FileName, logEntry.Description);
                        errorCount++;
                        break;
                    case VSUL_ERRORLEVEL.VSUL_WARNING:
                        GetReportTableCell(ref warningReportTable, Icons.Warning, logEntry.FileName, logEntry.Description);
                        warningCount++;
                        break;
                    default:
                        GetReportTableCell(ref infoReportTable, Icons.Info, logEntry.FileName, logEntry.Description);
                        infoCount++;
                        break;
                }
            }

            //show the recorded issues sorted by the icon
            string recordedIssues = errorReportTable + warningReportTable + infoReportTable;

            // Template arguments: {0} project name, {1} that name plus .phpproj, {2} to {4} the
            // error, warning and info counts, {5} the row markup, {6} the overall icon.
            string html = string.Format(Resources.ImportReport, _projectName, _projectName + ".phpproj", errorCount, warningCount, infoCount, recordedIssues, GetOverallOperationIcon(errorCount, warningCount));
            File.WriteAllText(_reportFileName, html);
        }

        private static void GetReportTableCell(ref string reportTable, string icon, string fileName, string description)
        {
            // Each call appends one formatted row to its group's markup, which is why the table is
            // passed by ref.
            reportTable += string.Format(Resources.ImportReportCell, icon, fileName, description);
        }

        public static string GetOverallOperationIcon(int errorCount, int warningCount)
        {
            // Errors outrank warnings, and with neither the result is Success; e.g. 0 errors and 2
            // warnings gives Warning, and info entries never affect it.
            if (errorCount > 0)
            {
                return Icons.Error;
            }

            if (warningCount > 0)
            {
                return Icons.Warning;
            }

            return Icons.Success;
        }

        public void Show(IServiceProvider serviceProvider)
        {
            CreateTempFile();
            CommonPackage.OpenWebBrowser(serviceProvider, _reportFileName);
        }

        private static class Icons
        {
            /// <summary>
            /// Each value is a fixed token handed to the templates as the icon argument.
            /// </summary>
            public const string Success = "IconSuccessEncoded";
            public const string Info = "IconInfoEncoded";
            public const string Warning = "IconWarningEncoded";
            public const string Error = "IconErrorEncoded";
        }
    }
}
