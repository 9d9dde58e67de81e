using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using PHP.Project.Immutable.Profiler;
using PHP.VisualStudio.Debugger;
using PHP.VisualStudio.Language.Immutable;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using static PHP.VisualStudio.TestAdapter.ProcessPipe;

namespace PHP.VisualStudio.TestAdapter
{
    /// <summary>
    /// The IDE side of <see cref="ProcessPipe"/>: serves the pipe named for this process and answers
    /// each request of the test adapter's <see cref="ProcessPipe.PipeClient"/> the way the client reads it.
    /// </summary>
    sealed class ProcessPipeServer : IDisposable
    {
        /// <summary>
        /// Xdebug's default port, used when the adapter found none in the PHP arguments.
        /// </summary>
        const int DefaultXdebugPort = 9003;

        readonly IServiceProvider _services;
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        /// <summary>
        /// The pipe name the adapter's client computes from this IDE's process id.
        /// </summary>
        public string PipeName { get; } = GetPipeName(Process.GetCurrentProcess().Id);

        public ProcessPipeServer(IServiceProvider services)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public void Start() => Task.Run(ListenAsync);

        async Task ListenAsync()
        {
            while (!_cancel.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(_cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }

                // The client opens a connection per request; the next one is awaited meanwhile.
                _ = Task.Run(() => GuardedOperations.Call(this, () => Answer(pipe)));
            }
        }

        void Answer(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                var reader = new BinaryReader(pipe);
                var writer = new BinaryWriter(pipe);
                var components = Services.GetService<IComponentModel, SComponentModel>(_services);

                switch ((ProcessPipe.Commands)reader.ReadInt32())
                {
                    case ProcessPipe.Commands.CheckLicense:
                        var licensed = Services.GetService<ILicensingService>(_services).HasLicense(PHP.VisualStudio.Language.Immutable.Constants.PhpToolsPkgGuidString);
                        var feature = KnownPhpFeatures.PHPUnitExplorer;
                        writer.Write(licensed);
                        writer.Write(licensed ? string.Empty : $"{feature.DisplayName} {feature.DisplayLicenseCategory}.");
                        break;

                    case ProcessPipe.Commands.GetConfiguration:
                        reader.ReadBoolean(); // debugging does not change the configuration
                        var manager = components?.GetService<IProjectManagerService>();
                        var resolver = components?.GetService<IPhpEnvironmentResolverService>();
                        var projects = manager?.Projects.Where(manager.IsPhpProject).ToArray() ?? Array.Empty<IProject>();

                        // One value per project in each string, in the order the client reads them.
                        void WriteValues(Func<IProject, string> value) => writer.Write(string.Join(ConfigSeparator, projects.Select(p => value(p) ?? string.Empty)));

                        WriteValues(p => p.ProjectDir);
                        WriteValues(p => resolver?.ResolveExecutable(p)?.ExecutablePath);
                        WriteValues(p => p.Settings?.GetProperty(ProjectProperties.InterpreterArguments));
                        WriteValues(GetComposerPhpUnit);
                        WriteValues(p => null); // no version: the adapter takes the default for the interpreter
                        break;

                    case ProcessPipe.Commands.InitDebugger:
                        var port = reader.ReadInt32();
                        writer.Write(PhpDebugger.Initialize(port > 0 ? port : DefaultXdebugPort));
                        break;

                    case ProcessPipe.Commands.OpenProfilingView:
                        var fname = reader.ReadString();
                        var profiler = components?.GetService<IPhpProfilerSessionService>();
                        writer.Write(profiler != null && profiler.OpenProfilingView(fname, Path.GetFileNameWithoutExtension(fname)));
                        break;
                }

                writer.Flush();

                // Wait until the client has read the reply and closed its end.
                pipe.ReadByte();
            }
        }

        /// <summary>
        /// PHPUnit installed in the project by Composer, or <c>null</c>: the adapter then runs the
        /// PHPUnit archive it ships for the version.
        /// </summary>
        static string GetComposerPhpUnit(IProject project)
        {
            var path = Path.Combine(project.ProjectDir, "vendor", "phpunit", "phpunit", "phpunit");
            return File.Exists(path) ? path : null;
        }

        public void Dispose()
        {
            _cancel.Cancel();
        }
    }
}
