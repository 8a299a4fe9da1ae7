/*
 * Code-behind for a log window that appends messages to the txtLog text box and can be locked
 * open. While closing is disabled, both the OK button and the window's own close are blocked.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Koercitimeter.Views
{
	/// <summary>
	/// Interaction logic for LogDialog.xaml
	/// </summary>
	public partial class LogDialog : Window
	{
		public LogDialog()
		{
			InitializeComponent();

			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			this.DataContext = this;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		public void clear()
		{
			txtLog.Text = String.Empty;
		}

		private bool _isClosingEnabled = true;

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (!_isClosingEnabled)
				return;

			this.Close();
		}

		public void addMessage(String message)
		{
			// Calls from another thread are re-queued on the text box's dispatcher.
			if (!txtLog.Dispatcher.CheckAccess())
			{
				txtLog.Dispatcher.BeginInvoke(new System.Action<string>(addMessage), message);
				return;
			}
			txtLog.Text = txtLog.Text + message + Environment.NewLine;
			txtLog.ScrollToEnd();
		}

		/// <summary>
		/// Overwrites the last logged line: the text after the last line break before any trailing
		/// whitespace is replaced. For example, "a\nb\n" becomes "a\n" followed by the message. If
		/// no such break exists, or it is the first character, nothing changes.
		/// </summary>
		public void setLastStringMessage(String message)
		{
			var index = txtLog.Text.TrimEnd().LastIndexOf('\n');
			if (index > 0)
				txtLog.Text = txtLog.Text.Substring(0, index + 1) + message + Environment.NewLine;
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Cancelling here also blocks closing from the title bar while closing is disabled.
			if (!_isClosingEnabled)
				e.Cancel = true;
		}

		/// <summary>
		/// The OK button is enabled or disabled along with the flag, so it always matches whether
		/// the window may close.
		/// </summary>
		public void setClosingEnabled(bool isEnabled)
		{
			_isClosingEnabled = isEnabled;
			btnOK.IsEnabled = _isClosingEnabled;
		}
	}
}
