/*
 * Represents one profiled request in the session list. It holds a title, file path and short notes
 * with change notifications, and loads the cachegrind file lazily. Update is meant to be called
 * repeatedly. It parses only while no model is loaded and the file exists, then replaces the
 * loading note with the formatted total time and announces IsLoaded. It returns true on a call
 * that loaded the model, and false otherwise.
 */
using PHP.Project.Immutable.Profiler;
using Renvilia.VisualStudio.Profiler.Presentation;
using System.ComponentModel;
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using System.IO;
using Renvilia.VisualStudio.Resources;

namespace Renvilia.VisualStudio.Profiler.ToolWindow
{
    public class RequestModel : INotifyPropertyChanged
    {
        string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                // Equal values raise no notification, like the other setters here.
                if (_title != value)
                {
                    _title = value;
                    FirePropertyChanged("Title");
                }
            }
        }

        string _filepath;

        public string FilePath
        {
            get { return _filepath; }
            set
            {
                if (_filepath != value)
                {
                    _filepath = value;
                    FirePropertyChanged("FilePath");
                }
            }
        }

        string _shortnotes;

        public string ShortNotes
        {
            get { return _shortnotes; }
            set
            {
                if (_shortnotes != value)
                {
                    _shortnotes = value;
                    FirePropertyChanged("ShortNotes");
                }
            }
        }

        /// <summary>
        /// Derived from Model, so Update raises its notification explicitly.
        /// </summary>
        public bool IsLoaded => Model != null;

        public ICachegrindFile Model { get; private set; }

        internal RequestModel(string fname, string title)
        {
            this.FilePath = fname;
            this.Title = title;
            // The loading text stays until Update succeeds.
            this.ShortNotes = Resources.Profiler.Loading;
        }

        internal bool Update()
        {
            // Once Model is set, later calls return false without touching the disk. A missing
            // file returns false so a later call can retry.
            if (Model == null && File.Exists(this.FilePath))
            {
                // load summary:
                try
                {
                    // A parse failure is swallowed and returns false, so the next Update tries
                    // again.
                    Model = CachegrindFileParser.Parse(this.FilePath);
                    if (Model != null)
                    {
                        // Called for its side effect at load time; the result is discarded.
                        Model.Memory_Bytes(); // initialize memory as well
                    }

                    // compute time
                    this.ShortNotes = Units.TimeTextFromSeconds(Model.Time_Seconds(), true) ?? "";
                    FirePropertyChanged("IsLoaded");
                    return true;
                }
                catch { }
            }

            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
