/*
 * Provides a project action that runs a user-written command script through CmdRunner. InvokeAsync
 * takes the script from the binding's "cmd" parameter, expands ${name} placeholders in each line
 * with the values CollectEnvVars builds from the project and its environment, and passes the lines
 * in order to a runner created with those same values. The exit code decides the result. The
 * IProjectEventUI members give the icon, the editor control and a summary text for a binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.ProjectEvents;
using Renvilia.PHP.ProjectEvents.External;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using System.Collections;
using System.Windows.Media;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.ProjectEvents.UI;

namespace Renvilia.VisualStudio.ProjectEvents.CmdAction
{
    /// <summary>
    /// Exported through MEF; GetActions yields exactly one CmdAction, bound to the controller's
    /// project.
    /// </summary>
    [Export(typeof(IProjectActionsProvider))]
    internal class CmdActionProvider : IProjectActionsProvider
    {
        public IEnumerable<IProjectAction> GetActions(IProjectEventsController controller)
        {
            yield return new CmdAction(controller.Project);
        }
    }

    /// <summary>
    /// Executes a custom cmd.exe script in the project directory.
    /// </summary>
    internal class CmdAction : IProjectAction, IProjectEventUI
    {
        public IProject Project { get; }

        public string Identifier => ProjectEventsConstants.CmdActionId;

        public string DisplayName => EventsTexts.ActionCustomCmd;

        private ImageSource _icon;

        /// <summary>
        /// Placeholders look like ${name}, and the name is made of letters and digits only.
        /// </summary>
        private static string VarOpen = "${";

        private static string VarClose = "}";

        /// <summary>
        /// Binding parameter key for the whole multi-line script, written by CmdActionControl and
        /// read by InvokeAsync and GetDisplayText.
        /// </summary>
        public static string CmdParameterName => "cmd";

        public static string ElevatedParameterName => "elevated";

        public CmdAction(IProject project)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
        }

        /// <summary>
        /// Builds the pairs that serve both as placeholder values and as the runner's environment.
        /// As a lazy iterator, it reads PATH, the project environment and the file system again on
        /// every enumeration, and ReplaceVariables enumerates it once per placeholder.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> CollectEnvVars()
        {
            var newpath = Environment.GetEnvironmentVariable("PATH");
            var env = Project.Environment.Id;

            if (env.IsPhp && File.Exists(env.Path))
            {
                // The PHP executable's folder is put in front of the inherited PATH, so commands
                // search that folder first.
                newpath = Path.GetDirectoryName(env.Path) + ";" + newpath;
                yield return new KeyValuePair<string, string>("PhpExe", env.Path);
            }
            else
            {
                yield return new KeyValuePair<string, string>("PhpExe", string.Empty);
            }

            yield return new KeyValuePair<string, string>("PATH", newpath);
            yield return new KeyValuePair<string, string>("ProjectDir", Shell.PathUtils.EnsureTrailingBackSlash(Project.ProjectDir));
            yield return new KeyValuePair<string, string>("ProjectName", Project.ProjectName);

            // WebUrl, ProjectUrl and StartupUrl all get the launcher's one RemoteUrl; without a
            // web launcher these names are not defined.
            if (Project.Environment?.Launcher is IWebEnvironmentLauncher websrv)
            {
                var url = websrv.RemoteUrl;
                yield return new KeyValuePair<string, string>("WebUrl", url);
                yield return new KeyValuePair<string, string>("ProjectUrl", url);
                yield return new KeyValuePair<string, string>("StartupUrl", url);
            }
        }

        /// <summary>
        /// Scans left to right, using vars as the index to resume from. Known names are replaced,
        /// ignoring case, and unknown ones are left as written. A null line yields an empty string.
        /// </summary>
        string ReplaceVariables(string line)
        {
            if (line == null) return string.Empty;

            var vars = 0;
            // Four characters must remain from vars, the length of the shortest named placeholder
            // such as ${a}.
            while (vars < line.Length - VarOpen.Length - VarClose.Length)
            {
                var varbegin = line.IndexOf(VarOpen, vars, StringComparison.Ordinal);
                if (varbegin < 0)
                {
                    break;
                }

                var varend = -1;
                for (int i = varbegin + VarOpen.Length; i < line.Length; i++)
                {
                    if (!char.IsLetterOrDigit(line[i]))
                    {
                        if (!line.AsSpan(i).StartsWith(VarClose.AsSpan(), StringComparison.Ordinal))
                            break;

                        varend = i + 1;
                        break;
                    }
                }

                // A name not closed by '}' stops the whole scan, so in '${a b} ${PhpExe}' neither
                // placeholder is replaced; '${}' is simply skipped below.
                if (varend < 0)
                {
                    break;
                }

                vars = varend;

                // ${varname}
                var varnameLength = varend - varbegin - VarOpen.Length - VarClose.Length;
                if (varnameLength <= 0)
                {
                    continue;
                }

                var varname = line.Substring(varbegin + VarOpen.Length, varnameLength);

                foreach (var envar in CollectEnvVars())
                {
                    if (string.Equals(envar.Key, varname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // replace by value
                        line = line.Remove(varbegin) + envar.Value + line.Substring(varend);
                        // Scanning resumes right after the inserted text: with ProjectName 'Web',
                        // '${ProjectName}.log' becomes 'Web.log' and vars goes from 14 to 3.
                        vars = varbegin + envar.Value.Length;   // maybe contains inner ${var}
                        break;
                    }
                }
            }

            return line;
        }

        /// <summary>
        /// Returns EmptyCommand when the "cmd" parameter is missing or empty. Otherwise every line,
        /// blank ones included, is expanded and passed to Exec in order before the exit code is
        /// awaited.
        /// </summary>
        public async Task<ProjectActionResult> InvokeAsync(IProjectEventsController controller, Dictionary<string, string> parameters, CancellationToken ct)
        {
            if (parameters.TryGetValue(CmdParameterName, out var cmdtext) && !string.IsNullOrEmpty(cmdtext))
            {
                using (var runner = new CmdRunner(controller.Project.ProjectDir, CollectEnvVars()))
                {
                    runner.OutputHandler += (s, data) =>
                    {
                        if (!string.IsNullOrEmpty(data))
                        {
                            controller.HandleOutput(this, data);
                        }
                    };

                    string line;
                    var reader = new StringReader(cmdtext);
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = ReplaceVariables(line);
                        runner.Exec(line);
                    }

                    var exitcode = await runner.ExitAsync(ct);
                    controller.HandleOutput(this, string.Format(Messages.Output_ExitedWithCode, exitcode));
                    // Exit code 0 counts as Success even after cancellation; a nonzero code is
                    // Canceled if the token was cancelled, else Failure.
                    return exitcode == 0
                        ? ProjectActionResult.Success
                        : (ct.IsCancellationRequested ? ProjectActionResult.Canceled : ProjectActionResult.Failure);
                }
            }

            // cmd as an empty string
            return ProjectActionResult.EmptyCommand;
        }

        #region IProjectEventUI

        public ImageSource Icon
        {
            get
            {
                if (_icon == null)
                {
                    _icon = ImageUtils.ToImageSource(KnownMonikers.VisualStudioShell);
                }

                return _icon;
            }
        }

        public System.Windows.Controls.UserControl CreateControl(ProjectActionBinding binding) => new CmdActionControl(Project, binding);

        public string GetDisplayText(ProjectActionBinding binding)
        {
            if (binding.TryGetParameter(CmdAction.CmdParameterName, out var cmdtext) && !string.IsNullOrWhiteSpace(cmdtext))
            {
                // DisplayName + first non-empty line
                string line;
                var reader = new System.IO.StringReader(cmdtext);
                while ((line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        line = line.Trim();
                        // Lines are cut to 64 characters, so a 70-character line shows its first
                        // 64, and ' ...' follows even short lines.
                        if (line.Length < 64) return DisplayName + ": " + line + " ...";
                        return DisplayName + ": " + line.Substring(0, 64) + " ...";
                    }
                }
            }

            return DisplayName;
        }

        #endregion
    }
}
