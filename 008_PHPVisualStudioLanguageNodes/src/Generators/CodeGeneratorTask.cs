/*
 * Runs an external command as a PHP code generator, filling caller-supplied values into the
 * command and its argument templates. CreateTask expands each ${name} placeholder through Apply
 * and drops arguments that come out blank. Generate then quotes each remaining argument with
 * QuoteArgument, joins them with spaces, starts the process in the project directory and waits for
 * it. Success depends on the exit code, and a command that cannot be built or started is logged as
 * an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Generators
{
    internal class CodeGeneratorTask : IPhpCodeGeneratorTask, IPhpCodeGenerator
    {
        public string Name { get; }
        public string Description { get; }
        public string Category { get; }
        public IReadOnlyList<CodeGeneratorParameter> Parameters { get; }

        public string Cmd { get; }
        public string[] CmdArgs { get; }

        public CodeGeneratorTask(string name, string description, string category, IReadOnlyList<CodeGeneratorParameter> parameters, string cmd, string[] cmdargs)
        {
            Name = name;
            Description = description;
            Category = category;
            Parameters = parameters;
            Cmd = cmd;
            CmdArgs = cmdargs;
        }

        /// <summary>
        /// Blocks until the process exits, so the caller waits for the whole generator run.
        /// </summary>
        bool IPhpCodeGenerator.Generate(IProject project, IDictionary<string, string> arguments)
        {
            if (CreateTask(project, arguments, out var cmd, out var cmdargs))
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WorkingDirectory = project.ProjectDir,
                        FileName = cmd,
                        Arguments = string.Join(" ", cmdargs.Select(QuoteArgument)),
                    };

                    if (process.Start())
                    {
                        process.WaitForExit();

                        project.LogMessage($"Process {process.Id} exited with code {process.ExitCode}.");

                        // Only exit code zero counts as success.
                        return (process.ExitCode) == 0;
                    }
                }
            }

            // Reached when the command expands to blank or the process fails to start.
            project.LogError($"Task '{Name}' could not run.");
            return false;
        }

        /// <summary>
        /// Quotes an argument by the usual Windows command-line rules, so the child process parses
        /// it back unchanged. Backslashes are doubled only before a quote or at the end. For
        /// example, a\"b becomes "a\\\"b". An empty argument becomes "".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            if (arg.Length != 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            var sb = new StringBuilder("\"");
            for (int i = 0; i < arg.Length; i++)
            {
                int backslashes = 0;
                while (i < arg.Length && arg[i] == '\\')
                {
                    backslashes++;
                    i++;
                }

                // Trailing backslashes are doubled so they do not escape the closing quote. For
                // example, C:\my dir\ becomes "C:\my dir\\".
                if (i == arg.Length)
                {
                    sb.Append('\\', backslashes * 2);
                    break;
                }

                if (arg[i] == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(arg[i]);
                }
            }

            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Replaces each ${name} with its value from arguments, for example --out=${path} with
        /// path=src gives --out=src. Unknown names are left in place, and a ${ with no closing
        /// brace is skipped.
        /// </summary>
        private string Apply(string format, IDictionary<string, string> arguments)
        {
            if (string.IsNullOrEmpty(format))
            {
                return string.Empty;
            }

            for (int i = 0; i >= 0 && i < format.Length;)
            {
                var t = format.IndexOf("${", i, System.StringComparison.Ordinal);
                if (t < 0)
                {
                    break;
                }

                var tend = format.IndexOf('}', t + "${".Length);
                if (tend > t)
                {
                    // found "...${..}..."
                    var argname = format.AsSpan(t + "${".Length, tend - t - "${".Length).ToString();
                    var arg = default(string);
                    if (arguments.TryGetValue(argname, out arg))
                    {
                        format = format.Substring(0, t) + arg + format.Substring(tend + 1);
                        // Scanning resumes after the inserted value, so any ${ inside the value is
                        // not expanded again.
                        i = t + (arg ?? string.Empty).Length;

                        // Returns null when a known argument is empty and only dashes remain. For
                        // example, --${flag} with an empty flag gives --, so CreateTask drops the
                        // whole argument.
                        if (string.IsNullOrEmpty(arg) && format.Trim('-').Length == 0)
                        {
                            // entire argument was empty
                            return null;
                        }
                    }
                    else
                    {
                        // unknown argument
                        i = tend + 1;
                    }
                }
                else
                {
                    // missing ${..} while ${ found
                    i = t + "${".Length;
                }
            }

            return format;
        }

        /// <summary>
        /// Blank templates are skipped, and so are results that expand to null or whitespace.
        /// Argument order is preserved.
        /// </summary>
        public bool CreateTask(IProject project, IDictionary<string, string> arguments, out string cmd, out IReadOnlyList<string> cmdargs)
        {
            cmd = Apply(Cmd, arguments);
            
            var l = new List<string>();
            foreach (var arg in CmdArgs)
            {
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    var v = Apply(arg, arguments);
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        l.Add(v);
                    }
                }
            }

            cmdargs = l;

            // A command that expands to blank makes the task unrunnable.
            return string.IsNullOrWhiteSpace(cmd) == false;
        }
    }
}
