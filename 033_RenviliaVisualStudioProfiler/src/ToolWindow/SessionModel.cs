using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using PHP.Project.Immutable.Profiler;

namespace Renvilia.VisualStudio.Profiler.ToolWindow
{
    /// <summary>
    /// Encasulates profiling session details, such as session name, project, and progress
    /// </summary>
    public class SessionModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Underlying model
        /// </summary>
        public IPhpProfilerSession Session { get; }

        /// <summary>
        /// Dispatcher running the UI.
        /// </summary>
        internal Dispatcher Dispatcher { get; }

        /// <summary>
        /// Category slots are filled before the background task is queued, so the task never sees
        /// an empty slot.
        /// </summary>
        internal SessionModel(IPhpProfilerSession session, Dispatcher dispatcher, Control/*!*/containerControl, IProgress<string> progress)
        {
            this.Title = session.Name;
            this.Session = session ?? throw new ArgumentNullException(nameof(session));
            this.Dispatcher = dispatcher;
            this.ContainerControl = containerControl;
            _progress = progress;

            // prefill collections with fixed-size structures
            for (int i = 0; i < _categories.Length; i++)
            {
                // Slot i holds the category whose enum value is i, so the enum must cover 0
                // through 7 to match the array size.
                this.Categories.Add(_categories[i] = new CategoryModel(this, (Profiler.Categories.CategoriesEnum)i));
            }
            
            // background task updating the whole session model based on the session output folder
            ThreadPool.QueueUserWorkItem(UpdateTask);
        }

        /// <summary>
        /// Task periodically enumerating profiling files and updating the model.
        /// </summary>
        void UpdateTask(object stateObj)
        {
            // Polling continues while the process runs, plus one final pass after exit when any
            // discovered file has no parsed model yet, so files written just before exit are still read.
            bool isWaitingForRequests;
            bool wasRunning;

            // while IDE can enumerate profiling files of the session
            do
            {
                // The one-second pause comes before each scan, which gives the process time to
                // write output before the first enumeration.
                Thread.Sleep(1000);

                wasRunning = this.Session.IsRunning;
                isWaitingForRequests = false;

                // enumerate profiling output files
                foreach (var file in this.Session.ProfilingOutputs)
                {
                    if (!_requests.TryGetValue(file, out var model))
                    {
                        // got new file, add new Request to the model
                        _progress?.Report($"> Reading profiling file '{file}' ...");

                        // Requests are numbered in discovery order, so the first file found is
                        // "Request #1". Only this task adds entries, so the count cannot change
                        // between reading and adding.
                        model = new RequestModel(file, string.Format("Request #{0}", _requests.Count + 1));
                        _requests[file] = model;
                        // Requests is bound to the UI and is only changed on the dispatcher. The
                        // dictionary already holds the entry, so EmptyDataVisibility is Collapsed
                        // by the time the notification fires.
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.Requests.Add(model);
                            FirePropertyChanged(nameof(EmptyDataVisibility));
                        }));
                    }
                }

                // read profiling data which changed and update the whole UI
                foreach (var r in _requests)
                {
                    // Category totals are recomputed only for requests whose Update reports true.
                    if (r.Value.Update())
                    {
                        this.UpdateCategories(r.Value.Model);
                    }
                    else if (r.Value.Model == null)
                    {
                        // A file is known but has no model yet, which keeps the loop alive for
                        // one more pass after the process exits.
                        isWaitingForRequests = true;
                    }
                }

            } while ((isWaitingForRequests && wasRunning) || this.Session.IsRunning);
        }

        /// <summary>
        /// Updates the whole model of categories.
        /// </summary>
        void UpdateCategories(ICachegrindFile model)
        {
            // This holds one sum of self cost per category, indexed by the category enum value.
            var self = new long[_categories.Length];

            // calculate time of each category based on the functions from all the models
            if (model != null && model.Functions != null)
            {
                foreach (var fn in model.Functions)
                {
                    var category = Profiler.Categories.CategoriesResolver.GetCategory(fn);
                    self[(int)category] += fn.SelfCost;
                }
            }

            // update model, Amount only
            for (int i = 0; i < self.Length; i++)
            {
                var category = _categories[i];
                if (category != null)
                {
                    // Self cost is added to the running Amount rather than replacing it, so totals
                    // accumulate across requests and updates.
                    category.Amount += self[i];
                }
            }
        }
        
        /// <summary>
        /// Requests are keyed by file path with case ignored, so the same file reported with
        /// different casing maps to one request.
        /// </summary>
        private readonly ConcurrentDictionary<string, RequestModel> _requests = new ConcurrentDictionary<string, RequestModel>(StringComparer.InvariantCultureIgnoreCase);
        readonly CategoryModel[] _categories = new CategoryModel[8];
        private readonly IProgress<string> _progress;

        #region Properties

        public ObservableCollection<CategoryModel> Categories { get; } = new ObservableCollection<CategoryModel>();

        public ObservableCollection<RequestModel> Requests { get; } = new ObservableCollection<RequestModel>();

        string _title;
        bool _isexpanded;
        
        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    FirePropertyChanged(nameof(Title));
                }
            }
        }

        public bool IsExpanded
        {
            get => _isexpanded;
            set
            {
                if (_isexpanded != value)
                {
                    _isexpanded = value;
                    FirePropertyChanged(nameof(IsExpanded));
                    FirePropertyChanged(nameof(Visibility));
                }
            }
        }

        public Visibility Visibility => IsExpanded ? Visibility.Visible : Visibility.Collapsed;

        public Visibility EmptyDataVisibility => (_requests.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

        public Control ContainerControl { get; }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        void FirePropertyChanged(string name) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion
    }
}
