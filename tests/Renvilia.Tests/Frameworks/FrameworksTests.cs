/*
 * Tests the framework templates and framework detection that MEF exports from the
 * Renvilia.PHP.Frameworks assembly. Host interfaces are replaced by Fake<T>, a DispatchProxy whose
 * members are delegates looked up by method name. Through these fakes, each test records what a
 * template does: Composer commands, settings written, scripts run and messages logged. The
 * detection test drives the resolver by editing a set of declared class names and raising the
 * project's events by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Xunit;

namespace Renvilia.Tests.Frameworks
{
    public class FrameworksTests
    {
        /// <summary>
        /// An interface implementation whose members are given as delegates by name; events are kept
        /// and can be raised; any other member gives its default value.
        /// </summary>
        public class Fake<T> : DispatchProxy where T : class
        {
            /// <summary>
            /// Keys are CLR method names, so properties are given by their accessor names, such as
            /// get_ProjectDir.
            /// </summary>
            readonly Dictionary<string, Func<object[], object>> _members = new Dictionary<string, Func<object[], object>>();
            /// <summary>
            /// Holds the combined handler for each event name, built up from add_ and remove_
            /// accessor calls.
            /// </summary>
            readonly Dictionary<string, Delegate> _events = new Dictionary<string, Delegate>();

            public static T Create(Dictionary<string, Func<object[], object>> members = null)
            {
                // Create<T, Fake<T>> returns the proxy typed as T. The cast through object reaches
                // the Fake<T> instance behind it so its table can be filled.
                var proxy = Create<T, Fake<T>>();
                if (members != null)
                {
                    foreach (var m in members) ((Fake<T>)(object)proxy)._members[m.Key] = m.Value;
                }
                return proxy;
            }

            public static void Raise(T proxy, string name, object sender, EventArgs e)
            {
                ((Fake<T>)(object)proxy)._events.TryGetValue(name, out var handler);
                // DynamicInvoke calls every handler in the combined delegate with the sender and
                // event args.
                handler?.DynamicInvoke(sender, e);
            }

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name.StartsWith("add_") || method.Name.StartsWith("remove_"))
                {
                    // For add_UpdateCompleted, the text after the first underscore,
                    // UpdateCompleted, becomes the event key.
                    var name = method.Name.Substring(method.Name.IndexOf('_') + 1);
                    _events.TryGetValue(name, out var handler);
                    // Delegate.Combine with a null handler returns the new delegate. Removing the
                    // last handler gives null, so the entry becomes null instead of disappearing.
                    _events[name] = method.Name[0] == 'a' ? Delegate.Combine(handler, (Delegate)args[0]) : Delegate.Remove(handler, (Delegate)args[0]);
                    return null;
                }

                // The delegate receives the raw argument array and does its own indexing and
                // casting.
                if (_members.TryGetValue(method.Name, out var impl)) return impl(args);

                // Members not in the table return a default: a zeroed value type, or null for
                // reference types and void.
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }

        /// <summary>
        /// A new container on each call gives each test its own exported instances.
        /// </summary>
        static CompositionContainer Compose() => new CompositionContainer(new AssemblyCatalog(Assembly.Load("Renvilia.PHP.Frameworks")));

        /// <summary>
        /// The first framework with that name across all providers is used. First throws
        /// InvalidOperationException if no provider lists the name.
        /// </summary>
        static IPhpFramework Framework(string name) => Compose().GetExportedValues<IPhpFrameworkProvider>().SelectMany(p => p.GetFrameworks()).First(f => f.Name == name);

        static string NewTempDir()
        {
            // The N-format GUID gives each call its own folder, which the tests delete in finally.
            var dir = Path.Combine(Path.GetTempPath(), "renvilia-frameworks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A host for a new project in <paramref name="dir"/>; records the Composer commands and the settings written.
        /// </summary>
        static INewPhpProjectHost Host(string dir, List<string> commands, Dictionary<string, object> settings)
        {
            // Each Composer call is recorded as a command line. The first two arguments form
            // vendor/package, and a true third argument to InstallPackageAsync adds --dev. Both
            // calls report success.
            var composer = Fake<INewProjectComposerSession>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["CreateProjectAsync"] = a => { commands.Add($"create-project {a[0]}/{a[1]}"); return Task.FromResult(true); },
                ["InstallPackageAsync"] = a => { commands.Add($"require{((bool)a[2] ? " --dev" : "")} {a[0]}/{a[1]}"); return Task.FromResult(true); },
            });
            // Only SetProperty is implemented. It stores the value under the property key's Key,
            // so the tests can read back what the template wrote.
            var storage = Fake<IProjectSettingsStorage>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["SetProperty"] = a => { settings[((IPropertyKey)a[0]).Key] = a[1]; return null; },
            });
            return Fake<INewPhpProjectHost>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["get_ProjectDir"] = _ => dir,
                ["get_Settings"] = _ => storage,
                ["CreateComposerSession"] = _ => composer,
            });
        }

        [Fact]
        public void ProvidersAreExportedAndTheTemplateListKeepsItsOrder()
        {
            var providers = Compose().GetExportedValues<IPhpFrameworkProvider>().ToList();

            var names = providers.SelectMany(p => p.GetFrameworks()).Select(f => f.Name).Distinct().OrderBy(n => n).ToArray();
            // The names are deduplicated and sorted, so this checks the set of templates whichever
            // provider lists them.
            Assert.Equal(new[] { "Empty Web Site", "Laravel", "Simple CMS Project", "WordPress" }, names);

            // the provider of several templates lists them in its own order
            var list = providers.Select(p => p.GetFrameworks().Select(f => f.Name).ToArray()).Single(l => l.Length > 1);
            // Single fails unless exactly one provider lists more than one template. That list
            // must keep its own order, with Laravel last.
            Assert.Equal(new[] { "Empty Web Site", "Simple CMS Project", "Laravel" }, list);
        }

        [Fact]
        public async Task EmptyProjectWritesIndexPhpOverAnOldOne()
        {
            var dir = NewTempDir();
            try
            {
                // The old file is longer than the new content, so leftover bytes would show if the
                // file were not fully overwritten.
                File.WriteAllText(Path.Combine(dir, "index.php"), "old content that is longer than the new one ...........");

                await Framework("Empty Web Site").CreateNewProjectAsync(Host(dir, new List<string>(), new Dictionary<string, object>()), CancellationToken.None);

                var bytes = File.ReadAllBytes(Path.Combine(dir, "index.php"));
                // The file starts with the three-byte UTF-8 preamble, and the text after it uses
                // CRLF line endings.
                Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3).ToArray());
                Assert.Equal("<?php\r\n\r\necho 'Hello World!';\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task LaravelProjectRunsComposerAndSetsTheWebRootAndTheRouterWhenShipped(bool routerShipped)
        {
            // The router path relative to the project. The file is created only in the shipped
            // case, to see whether the template checks for it on disk.
            const string router = "vendor/laravel/framework/src/Illuminate/Foundation/resources/server.php";
            var dir = NewTempDir();
            try
            {
                if (routerShipped)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, router)));
                    File.WriteAllText(Path.Combine(dir, router), "<?php");
                }

                var commands = new List<string>();
                var settings = new Dictionary<string, object>();
                await Framework("Laravel").CreateNewProjectAsync(Host(dir, commands, settings), CancellationToken.None);

                // Commands are recorded in call order: the project is created first, then the IDE
                // helper is added as a dev dependency.
                Assert.Equal(new[] { "create-project laravel/laravel", "require --dev barryvdh/laravel-ide-helper" }, commands);
                Assert.Equal("public", settings[ProjectProperties.WebRoot.Key]);
                // The routing setting is written only when the router file exists.
                Assert.Equal(routerShipped, settings.ContainsKey(ProjectProperties.PHPDevRouting.Key));
                if (routerShipped) Assert.Equal(router, settings[ProjectProperties.PHPDevRouting.Key]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LaravelIsRecognisedOnlyWhileBothOfItsClassesAreDeclared()
        {
            var resolver = Compose().GetExportedValues<IPhpFrameworkResolver>().Single();
            var declared = new HashSet<string>();
            // GetClass returns a fresh fake type for a declared name and null otherwise, so
            // editing the declared set decides what the resolver finds.
            var tables = Fake<INodesCollection>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["GetClass"] = a => declared.Contains(((QualifiedName)a[0]).ToString()) ? Fake<ITableType>.Create() : null,
            });
            var project = Fake<ICommonProjectContainer>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["get_Tables"] = _ => tables,
            });

            var frameworks = resolver.ResolveFrameworks(project);
            int changes = 0;
            // Counts FrameworksChanged events and checks that each one carries the same project.
            frameworks.FrameworksChanged += (s, e) => { changes++; Assert.Same(project, e.Project); };
            Assert.Empty(frameworks.Frameworks);

            // One of the two classes alone is not enough: the list stays empty and no event is
            // raised.
            declared.Add("App\\Http\\Kernel");
            Fake<ICommonProjectContainer>.Raise(project, "UpdateCompleted", project, EventArgs.Empty);
            Assert.Empty(frameworks.Frameworks);
            Assert.Equal(0, changes);

            declared.Add("Illuminate\\Foundation\\Application");
            // ReferencesChanged triggers a new check just as UpdateCompleted does.
            Fake<ICommonProjectContainer>.Raise(project, "ReferencesChanged", project, EventArgs.Empty);
            Assert.Equal("Laravel", Assert.Single(frameworks.Frameworks).Name);
            Assert.Equal(1, changes);

            // no change, no event
            Fake<ICommonProjectContainer>.Raise(project, "UpdateCompleted", project, EventArgs.Empty);
            Assert.Equal(1, changes);

            declared.Remove("App\\Http\\Kernel");
            // Removing one class drops Laravel again and raises the second change.
            Fake<ICommonProjectContainer>.Raise(project, "UpdateCompleted", project, EventArgs.Empty);
            Assert.Empty(frameworks.Frameworks);
            Assert.Equal(2, changes);

            Assert.Throws<ArgumentNullException>(() => resolver.ResolveFrameworks(null));
        }

        [Fact]
        public void LaravelHookRestoresTheIdeHelperAndLogsItsOutput()
        {
            var runs = new List<string>();
            // The fake process supplies one line of output for the hook to read and log.
            var process = Fake<IPhpProcess>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["get_OutputStream"] = _ => new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("A new meta file was written"))),
            });
            var environment = Fake<IPhpEnvironment>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["RunScript"] = a => { runs.Add(a[0] + " " + a[1]); return process; },
            });

            var log = new List<string>();
            Framework("Laravel").HookProject(Session(environment, log));

            Assert.Equal(new[] { "artisan ide-helper:meta" }, runs);
            // The hook logs its own message first and then the script's output.
            Assert.Equal(new[] { "Restoring ide-helper ...", "A new meta file was written" }, log);
        }

        [Fact]
        public void LaravelHookNeverFailsTheProject()
        {
            var log = new List<string>();
            var laravel = Framework("Laravel");

            // no environment
            laravel.HookProject(Session(null, log));

            // the script cannot run
            laravel.HookProject(Session(Fake<IPhpEnvironment>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["RunScript"] = a => throw new InvalidOperationException("no php"),
            }), log));

            // Neither a missing environment nor a RunScript that throws makes the hook throw, and
            // neither case logs anything.
            Assert.Empty(log);
        }

        static IPhpFrameworkProjectSession Session(IPhpEnvironment environment, List<string> log)
        {
            // The fake project returns the given environment, which may be null, and LogMessage
            // appends its first argument to the log.
            var project = Fake<IProject>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["get_Environment"] = _ => environment,
            });
            return Fake<IPhpFrameworkProjectSession>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["get_Project"] = _ => project,
                ["LogMessage"] = a => { log.Add((string)a[0]); return null; },
            });
        }
    }
}
