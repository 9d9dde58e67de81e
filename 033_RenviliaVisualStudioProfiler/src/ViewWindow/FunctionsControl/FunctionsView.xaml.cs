/*
 * Shows a long function list in a fixed window of rows. Functions holds the full list; assigning
 * it or changing Filter recomputes FilteredFunctions, and that change refills Rows from the top
 * and resets the scrollbar. The scrollbar and the mouse wheel both move the window offset, which
 * is passed to UpdateRows. Clicking a column header sorts a copy of Functions and assigns it back,
 * so the sorted list goes through the same filter and refill path. Row clicks select a row or ask
 * Host to navigate. Hovering is tracked in HoverRow and reported through OnFunctionHover, and
 * hyperlink navigation reports through OnFunctionClick.
 */
using Renvilia.VisualStudio.Profiler.ViewWindow.DetailsControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Hyperlink = System.Windows.Documents.Hyperlink;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl
{
    public partial class FunctionsView : UserControl
    {
        public static readonly DependencyProperty FunctionsProperty =
            DependencyProperty.Register(nameof(Functions), typeof(IReadOnlyList<FnModel>), typeof(FunctionsView));

        public static readonly DependencyProperty FilteredFunctionsProperty =
            DependencyProperty.Register(nameof(FilteredFunctions), typeof(IReadOnlyList<FnModel>), typeof(FunctionsView));

        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register(nameof(Rows), typeof(ObservableCollection<FnModel>), typeof(FunctionsView));

        public static readonly DependencyProperty RowsCountProperty =
            DependencyProperty.Register(nameof(RowsCount), typeof(int), typeof(FunctionsView));


        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register(nameof(Filter), typeof(string), typeof(FunctionsView));

        public static readonly DependencyProperty SelectedRowProperty =
            DependencyProperty.Register(nameof(SelectedRow), typeof(FnModel), typeof(FunctionsView));

        public static readonly DependencyProperty HoverRowProperty =
            DependencyProperty.Register(nameof(HoverRow), typeof(FnModel), typeof(FunctionsView));

        FunctionsSortMode _sort;
        FunctionsColumn _sortColumn;

        internal event EventHandler<FnModel> OnFunctionClick;
        internal event EventHandler<FnModel> OnFunctionHover;

        /// <summary>
        /// Functions being displayed in the control.
        /// </summary>
        internal IReadOnlyList<FnModel> Functions
        {
            // Never returns null: an unset value reads as the shared empty array, so callers can
            // use Count directly.
            get => (IReadOnlyList<FnModel>)GetValue(FunctionsProperty) ?? FnModel.EmptyArray;
            set => SetValue(FunctionsProperty, value);
        }

        /// <summary>
        /// Functions being to be displayed in the control.
        /// </summary>
        internal IReadOnlyList<FnModel> FilteredFunctions
        {
            get => (IReadOnlyList<FnModel>)GetValue(FilteredFunctionsProperty) ?? FnModel.EmptyArray;
            set => SetValue(FilteredFunctionsProperty, value);
        }

        /// <summary>
        /// Backing collection of elements within the range.
        /// </summary>
        internal ObservableCollection<FnModel> Rows
        {
            get => (ObservableCollection<FnModel>)GetValue(RowsProperty);
            private set => SetValue(RowsProperty, value);
        }

        /// <summary>
        /// Gets or sets the amount of rows shown in the control.
        /// </summary>
        internal int RowsCount
        {
            get => (int)GetValue(RowsCountProperty);
            set => SetValue(RowsCountProperty, value);
        }

        /// <summary>
        /// Filter used for the names
        /// </summary>
        internal string Filter
        {
            get => (string)GetValue(FilterProperty) ?? string.Empty;
            set => SetValue(FilterProperty, value);
        }

        /// <summary>
        /// Selected record.
        /// </summary>
        internal FnModel SelectedRow
        {
            get => (FnModel)GetValue(SelectedRowProperty);
            set => SetValue(SelectedRowProperty, value);
        }

        /// <summary>
        /// Item where mouse is hovering.
        /// </summary>
        internal FnModel HoverRow
        {
            get => (FnModel)GetValue(HoverRowProperty);
            set => SetValue(HoverRowProperty, value);
        }

        /// <summary>
        /// Property changes run as a chain: Functions or Filter sets FilteredFunctions, and that
        /// change rebuilds the visible rows.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == FilteredFunctionsProperty)
            {
                var functions = (IReadOnlyList<FnModel>)e.NewValue;
                this.UpdateRows(functions, 0);

                // update scroll values
                int rows = RowsCount;
                FunctionsScroll.Value = 0;
                FunctionsScroll.Minimum = 0;
                // Lets the last page end on the final function: with 25 functions and 10 rows the
                // maximum is 15, and offset 15 shows indices 15 to 24. Fewer functions than rows
                // gives 0.
                FunctionsScroll.Maximum = Math.Max(0, functions.Count - rows);
                FunctionsScroll.SmallChange = 1;
                FunctionsScroll.ViewportSize = rows;
                FunctionsScroll.LargeChange = rows;
            }
            else if (e.Property == FunctionsProperty || e.Property == FilterProperty)
            {
                FilteredFunctions = FilterFunctions(Functions);
            }
            else if (e.Property == HoverRowProperty)
            {
                this.OnFunctionHover?.Invoke(this, (FnModel)e.NewValue);
            }

            // Still hands every property change to the base class so normal WPF property handling
            // is kept.
            base.OnPropertyChanged(e);
        }

        private IReadOnlyList<FnModel> FilterFunctions(IReadOnlyList<FnModel> functions)
        {
            if (functions == null || functions.Count == 0)
            {
                return FnModel.EmptyArray;
            }

            // A filter made only of whitespace counts as no filter and returns the input list as
            // it is.
            var filter = Filter.Trim();
            if (filter.Length == 0)
            {
                return functions;
            }

            // Builds a new list, so every non-empty filter assigns a new FilteredFunctions value
            // and raises its change.
            return functions.Where(fn => Presentation.Semantics.IsFilterMatch(fn.Node, filter)).ToList();
        }

        public FunctionsView()
        {
            // RowsCount fixes the window size at 10 rows; UpdateRows fills that many slots.
            Rows = new ObservableCollection<FnModel>();
            RowsCount = 10;

            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the object containing current selected functions.
        /// </summary>
        internal IFnDetailsHost Host { get; set; }

        private void ItemsControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Integer division turns a wheel delta of 120 into 3 rows; a positive delta (wheel up)
            // lowers the value and scrolls toward the top, and the scrollbar keeps the value
            // between its Minimum and Maximum.
            FunctionsScroll.Value -= e.Delta / 40;
        }

        private void FunctionsScroll_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast drops fractional thumb positions, so 3.7 gives an offset of 3.
            UpdateRows(FilteredFunctions, Math.Max(0, (int)e.NewValue));
        }

        /// <summary>
        /// Updates the backing items in the current range.
        /// </summary>
        /// <param name="functions"></param>
        /// <param name="offset"></param>
        private void UpdateRows(IReadOnlyList<FnModel> functions, int offset)
        {
            var elements = Rows;

            int max = RowsCount;
            int total = functions.Count;
            // Clamps the offset to the last full page and then to 0: with 4 functions and 10 rows,
            // total - max is -6, so the offset becomes 0.
            offset = Math.Max(0, Math.Min(total - max, offset));

            for (int i = 0; i < max; i++)
            {
                int index = offset + i;
                // Slots past the end of the list get null, so with 4 functions the slots from
                // index 4 to 9 hold null.
                var record = index >= 0 && index < functions.Count ? functions[index] : null;
                // Replaces existing slots by index instead of clearing the collection, so bound
                // items get replace notifications and slots are only ever added once.
                if (i < elements.Count)
                {
                    elements[i] = record;
                }
                else
                {
                    elements.Add(record);
                }
            }
        }

        /// <summary>
        /// Hyperlink clicks select the row's function and report it to OnFunctionClick listeners.
        /// </summary>
        private void FnModel_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (((Hyperlink)sender).DataContext is FnModel fn)
            {
                this.SelectedRow = fn;
                this.OnFunctionClick?.Invoke(this, fn);
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var tb = (TextBlock)sender;
            var col = tb.Tag;
            if (col is FunctionsColumn fcol)
            {
                // Clicking the current sort column flips the direction. A new column starts
                // ascending for Name and Path and descending for every other column.
                if (_sortColumn == fcol)
                {
                    _sort = _sort == FunctionsSortMode.Ascending ? FunctionsSortMode.Descending : FunctionsSortMode.Ascending;
                }
                else
                {
                    _sortColumn = fcol;

                    // default for name columns
                    _sort = (fcol == FunctionsColumn.Name || fcol == FunctionsColumn.Path) ? FunctionsSortMode.Ascending : FunctionsSortMode.Descending;
                }

                // Sorts a copy so the list that was assigned to Functions is not reordered in
                // place.
                var list = new List<FnModel>(this.Functions);
                // Passes true when the mode is anything other than Ascending.
                list.Sort(Presentation.Semantics.GetComparer(fcol, _sort != FunctionsSortMode.Ascending));
                // Assigning the sorted list re-runs the filter, which refills the rows from offset
                // 0 and moves the scrollbar back to the top.
                this.Functions = list;
            }
        }

        private void FnModelRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GetElementDataContext(sender) is FnModel fnModel)
            {
                // move to "navigate" upon click
                if (e.ClickCount == 2)
                {
                    this.Host.NavigateTo(fnModel);
                }
                else if (e.ClickCount == 1)
                {
                    this.SelectedRow = fnModel;
                }
            }
        }

        private void FnModelRow_MouseEnter(object sender, MouseEventArgs e)
        {
            if (GetElementDataContext(sender) is FnModel fnModel)
            {
                this.HoverRow = fnModel;
            }
        }

        private void FnModelRow_MouseLeave(object sender, MouseEventArgs e)
        {
            if (GetElementDataContext(sender) is FnModel fnModel)
            {
                // Clears the hover only when the row being left is still the current one, so a
                // leave that arrives after the next row's enter keeps the newer hover.
                if (fnModel == this.HoverRow)
                {
                    this.HoverRow = null;
                }
            }
        }

        /// <summary>
        /// Hyperlink is a content element, not a FrameworkElement, so it needs its own branch to
        /// reach its DataContext. Any other sender, or a context that is not an FnModel, gives
        /// null.
        /// </summary>
        static FnModel GetElementDataContext(object sender)
        {
            if (sender is Hyperlink link)
            {
                return link.DataContext as FnModel;
            }
            else if (sender is FrameworkElement elem)
            {
                return elem.DataContext as FnModel;
            }

            return null;
        }
    }
}
