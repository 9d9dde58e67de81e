using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell;
using PHP.Project.Immutable.Profiler;
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.PHP.Profiler.Cachegrind.Query;
using Renvilia.VisualStudio.Profiler.ViewWindow.DetailsControl;
using Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Profiler.ViewWindow
{
    /// <summary>
    /// Document window showing one loaded profiling file: the filterable list of its functions,
    /// and the callers and callees of the function picked from it.
    /// </summary>
    [Guid("5B0E7C64-2F1A-4D3B-9C8E-7A61D2F4B913")]
    internal class ProfilerViewWindowPane : ToolWindowPane, IFnDetailsHost
    {
        /// <summary>
        /// Opens a new view window over <paramref name="model"/>. Every call opens its own window,
        /// so the same file can be viewed twice.
        /// </summary>
        public static bool OpenProfilingView(ICachegrindFile model, string title)
        {
            if (model == null)
            {
                return false;
            }

            ShellUtils.CreateToolWindow(new ProfilerViewWindowPane(model), title);
            return true;
        }

        public ICachegrindFile File { get; }

        public IPhpProfilerNavigationService Navigation { get; }

        /// <summary>
        /// Directory of the profiled script, with its trailing separator. Paths under it are shown
        /// relative to it; empty when the entry point is not known.
        /// </summary>
        readonly string _baseDir;

        readonly DetailsView _details;

        ProfilerViewWindowPane(ICachegrindFile file)
            : base(null)
        {
            this.File = file;
            this.Navigation = Services.ComponentModel?.GetService<IPhpProfilerNavigationService>();

            // The first root is the "{main}" entry of the profiled script.
            var main = file.Roots.Count != 0 ? file.Roots[0].Callee.Path : null;
            _baseDir = !string.IsNullOrEmpty(main) && Path.IsPathRooted(main)
                ? Path.GetDirectoryName(main) + Path.DirectorySeparatorChar
                : string.Empty;

            var filter = new WatermarkTextBox { Watermark = "Search functions", Margin = new Thickness(0, 0, 0, 4) };
            var functions = new FunctionsView
            {
                Host = this,
                Functions = file.Functions.Select(fn => CreateModel(fn)).OrderByDescending(fn => fn.Seconds).ToList(),
            };
            _details = new DetailsView { Host = this, Margin = new Thickness(8, 0, 0, 0) };

            filter.TextChanged += (s, e) => functions.Filter = filter.Text;
            functions.OnFunctionClick += (s, fn) => _details.Model = GetModel(fn.Node);

            var grid = new Grid { Margin = new Thickness(4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(functions, 1);
            Grid.SetColumn(_details, 1);
            Grid.SetRowSpan(_details, 2);
            grid.Children.Add(filter);
            grid.Children.Add(functions);
            grid.Children.Add(_details);

            this.Content = grid;

            // The most expensive root is shown first.
            var top = file.Roots.OrderByDescending(r => r.SelfCost + r.EnumerateCalls(file).Sum(c => c.Cost)).FirstOrDefault();
            if (top != null)
            {
                _details.Model = GetModel(top.Callee);
            }
        }

        /// <summary>
        /// Model of <paramref name="fn"/> with its inclusive time: its own cost plus the cost of
        /// every call it makes.
        /// </summary>
        FnModel CreateModel(Fn fn) => CreateModel(fn, fn.SelfCost + fn.EnumerateCalls(File).Sum(c => c.Cost));

        FnModel CreateModel(Fn fn, long cost)
        {
            return new FnModel(File, fn)
            {
                Seconds = File.TimeToSeconds(cost),
                PathPrefixLength = _baseDir.Length != 0 && fn.Path != null && fn.Path.StartsWith(_baseDir, StringComparison.OrdinalIgnoreCase) ? _baseDir.Length : 0,
            };
        }

        /// <summary>
        /// One entry per calling function, timed by the cost of its calls into <paramref name="fn"/>.
        /// </summary>
        public IEnumerable<FnModel> GetCallers(Fn fn)
        {
            return File.SelectCallsTo(fn)
                .GroupBy(x => x.Item1)
                .Select(g => CreateModel(g.Key, g.Sum(x => x.callers.Cost)))
                .ToList();
        }

        /// <summary>
        /// One entry per called function, timed by the cost of the calls <paramref name="fn"/> makes
        /// into it.
        /// </summary>
        public IEnumerable<FnModel> GetCallees(Fn fn)
        {
            return fn.EnumerateCalls(File)
                .GroupBy(c => c.Callee)
                .Select(g => CreateModel(g.Key, g.Sum(c => c.Cost)))
                .ToList();
        }

        public DetailsModel GetModel(Fn fn) => new FnDetailsModel(this, fn);

        public void NavigateTo(FnModel fn)
        {
            if (fn != null && fn.CanNavigateTo)
            {
                Navigation?.NavigateTo(fn.Node.Path, fn.Node.Line);
            }
        }

        sealed class FnDetailsModel : DetailsModel
        {
            public FnDetailsModel(ProfilerViewWindowPane host, Fn fn)
            {
                Self = host.CreateModel(fn);
                Callers = host.GetCallers(fn);
                Callees = host.GetCallees(fn);
            }

            public override FnModel Self { get; }

            public override IEnumerable<FnModel> Callers { get; }

            public override IEnumerable<FnModel> Callees { get; }
        }
    }
}
