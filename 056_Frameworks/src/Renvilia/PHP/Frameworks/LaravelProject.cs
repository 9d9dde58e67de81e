/*
 * Describes Laravel as a framework, creates new Laravel projects through Composer and detects
 * Laravel in existing projects. Detection runs through the nested watcher. The resolver gives each
 * project a new watcher, which listens to the project's update and reference events and checks its
 * symbol tables for two marker classes. The watcher raises FrameworksChanged only when the answer
 * flips. Project creation runs Composer first, then writes project-level settings for the web root
 * and the development router. Hooking a project runs an artisan command through the project's
 * environment and logs its output, swallowing any failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Frameworks;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using System.ComponentModel.Design;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Environments;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;

namespace Renvilia.PHP.Frameworks
{
    /// <summary>
    /// Provides Laravel framework container, representation, and works with its installation on the project.
    /// </summary>
    [Export(typeof(IPhpFrameworkProvider))]
    [Export(typeof(IPhpFrameworkResolver))]
    internal class LaravelProject : IPhpFramework, IEquatable<IPhpFramework>, IPhpFrameworkResolver, IPhpFrameworkProvider
    {
        /// <summary>
        /// Laravel project watcher representation.
        /// </summary>
        sealed class LaravelFramework : IProjectFrameworks
        {
            static readonly QualifiedName s_AppHttpKernel = QualifiedName.Parse("App\\Http\\Kernel", true);
            static readonly QualifiedName s_Application = QualifiedName.Parse("Illuminate\\Foundation\\Application", true);

            readonly IProject _project;
            readonly LaravelProject _laravel;
            /// <summary>
            /// Cached detection result; it starts false, so Frameworks stays empty until an update
            /// or references event finds both marker classes.
            /// </summary>
            bool _isLaravelPresent;

            /// <summary>
            /// LaravelFramework container.
            /// </summary>
            /// <param name="laravel">LaravelProject</param>
            /// <param name="project">IProject project</param>
            public LaravelFramework(LaravelProject laravel, IProject project)
            {
                _laravel = laravel;
                _project = project ?? throw new ArgumentNullException(nameof(project));

                
                // Only ICommonProjectContainer projects supply these events; for any other project
                // the watcher never updates and reports no frameworks.
                if (_project is ICommonProjectContainer container)
                {
                    container.UpdateCompleted += OnUpdate;
                    container.ReferencesChanged += OnUpdate;
                }
            }

            private void OnUpdate(object sender, EventArgs e)
            {
                // Check if the project is Laravel ...
                bool isLaravelPresent = IsLaravelPresent();
                // Comparing with the cached value suppresses repeats: a change from false to true
                // raises one event, and a later true-to-true update raises none.
                if (isLaravelPresent != _isLaravelPresent)
                {
                    _isLaravelPresent = isLaravelPresent;
                    FrameworksChangedInvoke();
                }
            }

            #region IProjectFrameworks

            /// <summary>
            /// Builds a new array on each read, holding the owning LaravelProject when Laravel was
            /// detected and nothing otherwise.
            /// </summary>
            public IEnumerable<IPhpFramework> Frameworks => _isLaravelPresent ? new[] { _laravel } : new IPhpFramework[0];

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            public void Dispose()
            {
                // Detaches the same handlers the constructor attached; until this runs, the
                // project's events keep a reference to this watcher.
                if (_project is ICommonProjectContainer container)
                {
                    container.UpdateCompleted -= OnUpdate;
                    container.ReferencesChanged -= OnUpdate;
                }
            }

            #endregion

            #region Laravel research

            /// <summary>
            /// Checks whether the project is Laravel web application.
            /// </summary>
            private bool IsLaravelPresent()
            {
                if (!(_project is ICommonProjectContainer container)) return false;

                // The cast back to IProject reaches the symbol tables; both App\Http\Kernel and
                // Illuminate\Foundation\Application must resolve to classes for the project to
                // count as Laravel.
                ITables tables = ((IProject)container).Tables;

                // laravel project is recognized by class types App\Http\Kernel & Illuminate\Foundation\Application
                return (tables.GetClass(s_AppHttpKernel) != null && tables.GetClass(s_Application) != null);
            }

            #endregion

            #region Events

            private void FrameworksChangedInvoke()
            {
                // The event arguments carry the project so subscribers can tell whose frameworks
                // changed.
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            }

            #endregion
        }

        #region IPhpFramework

        public string Name => "Laravel";
        public string Vendor => "Taylor Otwell";
        public string Url => "https://laravel.com/";
        public string Description => "Open-source PHP web framework intended for the development of web applications following the model–view–controller architectural pattern and based on Symfony.";

        public object IconImage => @"pack://application:,,,/Renvilia.PHP.Frameworks;component/Resources/Laravel.png";
        public string[] PhpFileExtensions => null;

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        /// <summary>
        /// A new array is built on every read: PHP 7.3 or newer plus the fileinfo, mbstring,
        /// openssl and xsl extensions.
        /// </summary>
        IPhpFrameworkRequirement[] IPhpFramework.Requirements => new IPhpFrameworkRequirement[]
        {
            new PhpVersionRequirement() { MinVersion = new Version(7,3) },
            new PhpExtensionRequirement() { Extensions = new[] { "fileinfo", "mbstring" , "openssl", "xsl"} },
        };
        #endregion

        #region IPhpFrameworkProvider

        /// <summary>
        /// New Laravel project can be done using this provider.
        /// </summary>
        public bool CanCreateNewProject => true;

        /// <summary>
        /// Asynchronously creates new Laravel project and downloads package dependencies and fires
        /// install/update scripts according to Laravel's configuration.
        /// </summary>
        /// <param name="host">INewPhpProjectHost</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The awaitable task.</returns>
        public async Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            // The Composer session is disposed after both steps and before any settings are
            // written.
            using (var composer = host.CreateComposerSession())
            {
                // Creates the project from the laravel/laravel package, then adds
                // barryvdh/laravel-ide-helper, whose artisan command HookProject runs later.
                await composer.CreateProjectAsync("laravel", "laravel", cancellationToken);
                await composer.InstallPackageAsync("barryvdh", "laravel-ide-helper", true, cancellationToken);
            }

            // Settings go to the project settings, not the user's.
            if (!string.IsNullOrEmpty(host.ProjectDir))
            {
                // The web root becomes the public folder; both settings are written only when the
                // host reports a non-empty project directory.
                host.Settings.SetProperty(ProjectProperties.WebRoot, "public", user: false);

                // Laravel gives you hints
                const string relativePathToRouter = "vendor/laravel/framework/src/Illuminate/Foundation/resources/server.php";
                // The router setting is written only if server.php exists under vendor, relative
                // to the project directory; otherwise PHPDevRouting is left untouched.
                if (System.IO.File.Exists(Path.Combine(host.ProjectDir, relativePathToRouter)))
                {
                    host.Settings.SetProperty(ProjectProperties.PHPDevRouting, relativePathToRouter, user: false);
                }
            }
        }

        #endregion

        #region IEquatable<IPhpFramework>

        /// <summary>
        /// Equality is by type alone.
        /// </summary>
        public bool Equals(IPhpFramework other) => other is LaravelProject;

        #endregion

        #region IPhpFrameworkProvider Members

        public void HookProject(IPhpFrameworkProjectSession session)
        {
            // Any exception from starting the script or reading its output is swallowed, so
            // hooking never fails the caller.
            try
            {
                // With no environment the null-conditional yields null and nothing runs; otherwise
                // artisan ide-helper:meta is started.
                var process = session.Project.Environment?.RunScript("artisan", "ide-helper:meta");
                if (process != null)
                {
                    var stream = process.OutputStream;
                    if (stream != null)
                    {
                        session.LogMessage("Restoring ide-helper ...");

                        // ReadToEnd blocks until the script's output stream closes, so the whole
                        // output is logged as one message after the status line.
                        var read = stream.ReadToEnd();

                        session.LogMessage(read);
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region IPhpFrameworkResolver

        /// <summary>
        /// Each call builds a new watcher subscribed to that project's events; whoever receives it
        /// must dispose it to detach those handlers.
        /// </summary>
        IProjectFrameworks IPhpFrameworkResolver.ResolveFrameworks(IProject project) => new LaravelFramework(this, project);

        #endregion

        #region IPhpFrameworkProvider

        IEnumerable<IPhpFramework> IPhpFrameworkProvider.GetFrameworks() => new[] { this };

        #endregion
    }
}
