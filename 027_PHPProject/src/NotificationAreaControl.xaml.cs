/*
 * A user control whose NotificationText is a dependency property, with an empty string as its
 * default. HasNotification is a plain property computed on each read and raises no change
 * notification of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace PHP.Project
{
	internal partial class NotificationAreaControl : UserControl
	{
		public static readonly DependencyProperty NotificationTextProperty = DependencyProperty.Register ("NotificationText", typeof (string), typeof(NotificationAreaControl), new PropertyMetadata(""));

		public string NotificationText
		{
			set
			{
				this.SetValue(NotificationTextProperty, value);
			}
			get
			{
				return (string)this.GetValue(NotificationTextProperty);
			}
		}

		public NotificationAreaControl()
		{
			InitializeComponent();
		}

		public bool HasNotification
		{
			get
			{
				return !string.IsNullOrEmpty(NotificationText);
			}
		}
	}

}
