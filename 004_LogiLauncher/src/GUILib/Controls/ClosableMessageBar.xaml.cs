/*
 * A dismissable bar shows a hyperlink whose text and absolute target URI are set through Text and
 * Url, and raises Click when the link is pressed. The close button hides the bar and raises the
 * per-instance Close event. The close-all link first asks for confirmation, then hides this bar
 * and raises the static CloseAll event, whose handler list is shared by every bar. Install decides
 * whether the bar starts shown and attaches the close handler only when it is.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls
{
    /// <summary>
    /// Interaction logic for ClosableMessageBar.xaml
    /// </summary>
    public partial class ClosableMessageBar : UserControl
    {
        public event EventHandler Close;
		/// <summary>
		/// Static, so one handler list serves all instances, and subscribers stay attached until
		/// they are removed.
		/// </summary>
		public static event EventHandler CloseAll;
		public event EventHandler Click;

		public ClosableMessageBar()
		{
			InitializeComponent();
		}

		public string Text
		{
			get
			{
				// Only the first inline is read, so any further inlines are ignored; a link with
				// no inlines yields an empty string.
				if (this.LinkUrl.Inlines.FirstInline != null)
				{
					return new System.Windows.Documents.TextRange(this.LinkUrl.Inlines.FirstInline.ContentStart, this.LinkUrl.Inlines.FirstInline.ContentEnd).Text;
				}
				else
				{
					return "";
				}
			}
			set
			{
				// Null or empty text is rejected, so this setter never leaves the link without an
				// inline.
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentException(null, "value");
				}
				this.LinkUrl.Inlines.Clear();
				this.LinkUrl.Inlines.Add(value);
			}
		}

		public string Url
		{
			get { return this.LinkUrl.NavigateUri.AbsoluteUri; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentException(null, "value");
				}

				#region Validate URI
				// Only absolute, well-formed URIs pass; a relative string such as a bare path
				// throws before NavigateUri is touched.
				if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
				{
					throw new ArgumentException("URI is not well formed: " + value);
				}
				#endregion

				this.LinkUrl.NavigateUri = new Uri(value);
			}
		}

		private void LinkUrl_Click(object sender, RoutedEventArgs e)
		{
			// Copying to a local means a handler removed between the null check and the call
			// cannot leave a null delegate to invoke.
			EventHandler h = Click;
			if (h != null) h(sender, e);
		}

		private void CloseAllLink_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(
				(string)TryFindResource("MB_AreYouSureToCloseAllMessageBars"),
				(string)TryFindResource("MB_AreYouSureToCloseAllMessageBars_Caption"),
				MessageBoxButton.YesNo,
				MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				// On No nothing changes; on Yes the bar is hidden before CloseAll handlers run.
				Visibility = Visibility.Collapsed;
				EventHandler h = CloseAll;
				if (h != null) h(sender, e);
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Visibility = Visibility.Collapsed;
			EventHandler h = Close;
			if (h != null) h(sender, e);
		}

		/// <summary>
		/// When isVisible is false the handler is not attached at all, so a bar installed hidden
		/// never reports Close to it; calling Install twice with true attaches the handler twice.
		/// </summary>
		public void Install(bool isVisible, EventHandler onCloseHandler)
		{
			if (onCloseHandler == null) throw new ArgumentNullException("onCloseHandler");
			if (isVisible)
			{
				Visibility = Visibility.Visible;
				Close += onCloseHandler;
			}
			else
			{
				Visibility = Visibility.Collapsed;
			}
		}
    }
}
