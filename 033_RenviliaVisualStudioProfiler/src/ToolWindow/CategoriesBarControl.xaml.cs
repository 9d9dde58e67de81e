/*
 * Displays per-category amounts as a horizontal bar. CategoriesBarControl exposes a bindable
 * collection of CategoryModel items, and each item works out its share of the session container's
 * width from its Amount relative to the sum of Amount over Session.Categories. Setting Amount
 * raises notifications for the width, HasValue and Visibility so bindings refresh. Each item also
 * listens to the container's SizeChanged so widths are recomputed on resize. Color and Title are
 * looked up from the category value through CategoriesResolver.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Renvilia.VisualStudio.Profiler.ToolWindow
{
    /// <summary>
    /// Interaction logic for CategoriesBarControl.xaml
    /// </summary>
    public partial class CategoriesBarControl : UserControl
    {
        /// <summary>
        /// Registered without metadata, so Categories stays null until it is set or bound.
        /// </summary>
        static readonly DependencyProperty CategoriesProperty = DependencyProperty.Register("Categories", typeof(ObservableCollection<CategoryModel>), typeof(CategoriesBarControl));

        public ObservableCollection<CategoryModel> Categories
        {
            get { return (ObservableCollection<CategoryModel>)GetValue(CategoriesProperty); }
            set { SetValue(CategoriesProperty, value); }
        }

        public CategoriesBarControl()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Represents a <see cref="Categories.CategoriesEnum"/> Display item.
    /// </summary>
    public class CategoryModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Brush Color => Categories.CategoriesResolver.CategoryMediaBrush(this.Category);
        public string Title => Categories.CategoriesResolver.CategoryTitle(this.Category);

        double _amount;
        public double Amount
        {
            get { return _amount; }
            set
            {
                // Assigning the same value raises no notifications.
                if (_amount != value)
                {
                    _amount = value;

                    FirePropertyChanged("Amount");
                    // ActualWidth, HasValue and Visibility are derived from the amount, so they
                    // are announced along with Amount.
                    FirePropertyChanged("ActualWidth");
                    FirePropertyChanged("HasValue");
                    FirePropertyChanged("Visibility");
                }
            }
        }

        public double ActualWidth
        {
            get
            {
                var total = 0.0;

                foreach (var m in this.Session.Categories)
                {
                    total += m.Amount;
                }

                // Example: container 300 wide, amounts 1, 2 and 3 give a total of 6, so the item
                // with 2 gets 300 * 2 / 6 = 100. With no categories or all amounts zero, the total
                // is 0 and the width is 0 instead of a division by zero.
                return total > 0.0 ? Session.ContainerControl.ActualWidth * Amount / total : 0.0;
            }
        }

        public bool HasValue => _amount > 0.0;

        public Visibility Visibility => (_amount > 0.0) ? Visibility.Visible : Visibility.Collapsed;

        public SessionModel Session { get; }

        public Categories.CategoriesEnum Category { get; }

        public CategoryModel(SessionModel session, Categories.CategoriesEnum cat)
        {
            this.Session = session;
            this.Category = cat;

            // ActualWidth also depends on the container's width, so a resize must make bindings
            // read it again.
            session.ContainerControl.SizeChanged += ContainerControl_SizeChanged;
        }

        void ContainerControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FirePropertyChanged("ActualWidth");
        }

        void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
