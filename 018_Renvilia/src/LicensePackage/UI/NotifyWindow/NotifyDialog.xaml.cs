/*
 * A small notification window for a package license that slides up into the bottom-right corner of
 * its owner window, or of the primary screen's work area, and follows the owner as it moves or
 * resizes. SetText builds the message from a format string, showing each {n} placeholder as a
 * semi-bold run of the matching argument. Its links hand off to the about dialog controller to
 * show features used or activation, then close the notification.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.VisualStudioTools;
using Renvilia.VisualStudio.Shell;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace Renvilia.LicensePackage.UI.NotifyWindow
{
    /// <summary>
    /// Interaction logic for NotifyDialog.xaml
    /// </summary>
    internal partial class NotifyDialog : DialogWindowVersioningWorkaround
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotifyDialog"/> class.
        /// </summary>
        internal NotifyDialog(PackageInfo packageInfo)
        {
            // Set before InitializeComponent so the XAML bindings resolve against this dialog's
            // own properties, such as PackageInfo.
            this.DataContext = this;
            this.PackageInfo = packageInfo ?? throw new System.ArgumentNullException(nameof(packageInfo));
            // With no package icon, the icon stays null and the window keeps its default icon.
            this.Icon = packageInfo.PackageIcon?.ToBitmap().ToBitmapSource();

            this.InitializeComponent();
        }

        /// <summary>
        /// Package info instance contains all the information about the license.
        /// </summary>
        public PackageInfo PackageInfo { get; }

        public void SetText(string format, params string[] arg)
        {
            // Both are reset so text from an earlier call does not remain.
            TextBlock.Inlines.Clear();
            TextBlock.Text = string.Empty;

            int last = 0;
            for (int i = 0; i < format.Length; i++)
            {
                var start = i;

                // On a match, TryMatch moves i onto the closing brace; otherwise i is unchanged,
                // and an unmatched brace stays as literal text.
                if (TryMatch(format, ref i, out var ordinal))
                {
                    if (start > last)
                        TextBlock.Inlines.Add(new Run(format.Substring(last, start - last)));

                    TextBlock.Inlines.Add(new Run(arg[ordinal]) { FontWeight = FontWeights.SemiBold });
                    // Example: for "Trial ends in {0} days" with "5", the brace is at 14, so
                    // "Trial ends in " is added, then a bold "5", i becomes 16 and last 17.
                    last = i + 1;
                }
            }

            // Continuing that example, " days" from index 17 onward is added here.
            if (last < format.Length)
                TextBlock.Inlines.Add(new Run(format.Substring(last)));
        }

        /// <summary>
        /// Matches one or more digits between braces starting at f[i]; ordinal is -1 when there is
        /// no match.
        /// </summary>
        internal static bool TryMatch(string f, ref int i, out int ordinal)
        {
            if (f[i] == '{')
            {
                int j = i + 1;
                for (; j < f.Length && char.IsNumber(f[j]); j++) { }

                if (j < f.Length && f[j] == '}')
                {
                    ordinal = int.Parse(f.Substring(i + 1, j - i - 1), CultureInfo.InvariantCulture);
                    i = j;
                    return true;
                }
            }

            ordinal = -1;
            return false;
        }

        private Rect GetOwnerRect()
        {
            // A minimized or maximized owner falls back to the work area, so only a normal-state
            // owner supplies its own bounds.
            var owner = this.Owner;
            if (owner != null && owner.WindowState == WindowState.Normal)
            {
                // get screen position and size of the owner window
                var p = owner.PointToScreen(new Point(0, 0));

                return new Rect(p.X, p.Y, owner.ActualWidth, owner.ActualHeight);
            }
            else
            {
                // use work area size of primary screen
                return SystemParameters.WorkArea;
            }
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The designed height is captured before the animation starts from zero height.
            var height = this.Height;
            var r = GetOwnerRect();

            // Aligns the dialog's right edge with the right edge of the owner or work area.
            this.Left = r.Right - this.Width;

            var sb = new Storyboard() { AccelerationRatio = 0.1 };
            var parallel = new ParallelTimeline();
            {
                // Top rises from the bottom edge while height grows from 0 over 0.5 seconds, so
                // the window appears to slide up out of the bottom edge.
                parallel.Children.Add(CreateDoubleAnimation(this, Window.TopProperty, r.Bottom, r.Bottom - height));

                parallel.Children.Add(CreateDoubleAnimation(this, HeightProperty, 0, height));
            }
            sb.Children.Add(parallel);

            this.BeginStoryboard(sb);

            // Owner events are hooked only after loading, so the dialog repositions itself from
            // then on.
            if (this.Owner != null)
            {
                this.Owner.SizeChanged += new SizeChangedEventHandler(Owner_SizeChanged);
                this.Owner.LocationChanged += new EventHandler(Owner_LocationChanged);
            }
        }

        /// <summary>
        /// Keeps the bottom-right corner pinned to the owner; f scales the height, e.g. 200 with f
        /// 0.5 gives 100, placing Top 100 above the bottom.
        /// </summary>
        private void MoveWithOwner(double height, double f = 1.0)
        {
            var r = GetOwnerRect();
            var h = height * f;
            this.Left = r.Right - this.Width;
            this.Top = r.Bottom - h;
            this.Height = h;
        }

        private void Owner_LocationChanged(object sender, EventArgs e) => MoveWithOwner(this.Height);

        private void Owner_SizeChanged(object sender, SizeChangedEventArgs e) => MoveWithOwner(this.Height);

        private static AnimationTimeline CreateDoubleAnimation(FrameworkElement @object, DependencyProperty property, double from, double to, double seconds = 0.5)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds));
            Storyboard.SetTarget(animation, @object);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            return animation;
        }

        /// <summary>
        /// Any exception from closing is reported through TrackException instead of escaping the
        /// command handler.
        /// </summary>
        private void Close_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                ex.TrackException();
            }
        }

        private void Draggable_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void YourFeatures_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The notification closes once the controller has been asked to show the features-used
            // view.
            AboutDialogController.Instance.ShowFeaturesUsed(this.PackageInfo);
            this.Close();
        }

        private void Activate_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            AboutDialogController.Instance.ShowActivation(this.PackageInfo, null, false);
            this.Close();
        }
    }
}
