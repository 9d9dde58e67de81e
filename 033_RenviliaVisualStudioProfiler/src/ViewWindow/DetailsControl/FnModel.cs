/*
 * Wraps one profiled function node and the profile file it came from as a bindable row, turning
 * raw self cost, memory, call count and path into display strings. Most string properties check
 * the file or the node for null first and fall back to "-", an empty string or "{unknown}", so the
 * Empty instance can be bound without a node. Seconds and PathPrefixLength are plain settable
 * values that the code creating the row fills in after construction; they drive the time,
 * percentage and relative-path texts. DetailsModel is an abstract base that pairs one function's
 * row with the rows of its callers and callees.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.VisualStudio.Profiler.Categories;
using Renvilia.VisualStudio.Profiler.Presentation;
using Hyperlink = System.Windows.Documents.Hyperlink;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.DetailsControl
{
    /// <summary>
    /// Function details to be shown in the details view.
    /// </summary>
    internal class FnModel : INotifyPropertyChanged
    {
        private void FirePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds a new instance with both file and node null on every access, so two reads never
        /// return the same object.
        /// </summary>
        public static FnModel Empty => new FnModel(null, null);

        public static FnModel[] EmptyArray { get; } = Array.Empty<FnModel>();

        /// <summary>
        /// The profile file, can be <c>null</c> in an invalid state (also "Empty" value).
        /// </summary>
        public ICachegrindFile File { get; }

        /// <summary>
        /// Related node.
        /// </summary>
        internal Fn Node { get; }

        #region Bounded properties

        public Brush CategoryBrush => CategoriesResolver.CategoryMediaBrush(CategoriesResolver.GetCategory(Node));

        /// <summary>
        /// Gets number of seconds relative to <see cref="Node"/>.
        /// </summary>
        internal double Seconds { get; set; }

        /// <summary>
        /// Length of the path prefix.
        /// </summary>
        internal int PathPrefixLength { get; set; }

        /// <summary>
        /// Uses "{unknown}" as the label when there is no node.
        /// </summary>
        public string Label => this.Node != null ? Labels.GetPhpFunctionLabel(this.Node) : "{unknown}";

        public string ToolTip => Node?.Name;

        /// <summary>
        /// In miliseconds, include also the miliseconds part in decimal (".fff") format.
        /// </summary>
        public string Time_Miliseconds => (this.File != null ? Units.TimeTextFromSeconds(this.Seconds, false) : "-") ?? "";

        /// <summary>
        /// Truncates toward zero through the int cast: 0.25 s out of a 2.0 s total gives 12.5,
        /// shown as "12".
        /// </summary>
        public string Time_Percentage => (this.File != null ? (((int)(this.Seconds * 100d / this.File.Time_Seconds()))).ToString() : "-");

        /// <summary>
        /// Joins the formatted seconds with the percentage, for example a time text followed by "
        /// (12%)".
        /// </summary>
        public string TimeString => (this.File != null ? Units.TimeTextFromSeconds(this.Seconds, true) + " (" + this.Time_Percentage + "%)" : "-");

        /// <summary>
        /// In miliseconds, include also the miliseconds part in decimal (".fff") format.
        /// </summary>
        public string SelfTime_Miliseconds => (this.Node != null) ? Units.TimeTextFromSeconds(this.File.TimeToSeconds(this.Node.SelfCost), false) : "-";

        public string SelfTimeString => (this.Node != null) ? Units.TimeTextFromSeconds(this.File.TimeToSeconds(this.Node.SelfCost), true) : "-";

        public string SelfMem => (this.Node != null) ? Units.TextBytes(this.Node.SelfMemory, false) : "-";

        public string SelfMemString => (this.Node != null) ? Units.KbTextFromBytes(this.Node.SelfMemory, true) : "-";

        public string CallCount => (this.Node != null) ? string.Format("{0}", this.Node.CallCount) : "-";

        public string CallCountString => (this.Node != null) ? string.Format("{0} x", this.Node.CallCount) : "-";

        public Visibility NavigateToVisibility => CanNavigateTo ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// False when there is no node and for internal PHP functions, whose Path equals
        /// Labels.PhpInternalPath.
        /// </summary>
        public bool CanNavigateTo => Node != null && Node.Path != Labels.PhpInternalPath;

        /// <summary>
        /// Internal functions show Labels.PhpInternalPath itself, every other node gets ".\\", and
        /// a missing node gives an empty string.
        /// </summary>
        public string PathPrefix => this.Node != null ? (this.Node.Path == Labels.PhpInternalPath) ? Labels.PhpInternalPath : ".\\" : string.Empty;

        /// <summary>
        /// Cuts off the first PathPrefixLength characters: with a length of 8, "C:\site\index.php"
        /// becomes "index.php"; a shorter path, a null path or an internal function gives an empty
        /// string.
        /// </summary>
        public string RelativePath => (this.Node != null && this.Node.Path != null && this.Node.Path.Length >= this.PathPrefixLength && Node.Path != Labels.PhpInternalPath) ? this.Node.Path.Substring(this.PathPrefixLength) : string.Empty;

        public string Path => (this.Node != null) ? this.Node.Path : string.Empty;

        #endregion

        public FnModel(ICachegrindFile file, Fn node)
        {
            this.File = file;
            this.Node = node;
        }
    }

    /// <summary>
    /// Group categorized functions by name into one record.
    /// </summary>
    internal abstract class DetailsModel : INotifyPropertyChanged
    {
        protected void FirePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Concrete subclasses supply the row for the function itself and the rows of its callers
        /// and callees.
        /// </summary>
        public abstract FnModel Self { get; }

        public abstract System.Collections.Generic.IEnumerable<FnModel> Callers { get; }

        public abstract System.Collections.Generic.IEnumerable<FnModel> Callees { get; }
    }
}
