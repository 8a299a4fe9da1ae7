/*
 * Routes bus log messages to a LogDialog owned by the main window. initialize subscribes to the
 * bus. setMainWindow should run before the first message arrives, because the window is needed
 * both for the dialog's owner and for the thread check before the dialog is created.
 */
using System.Windows;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	/// <summary>
	/// Opens a log dialog on demand when DIALOG_LOG_MESSAGE arrives, and reopens it if the user has
	/// closed it.
	/// </summary>
	public class CLogView : CView
	{
		private LogDialog _logDialog = null;

		private MainWindow _mainWindow = null;

		public void initialize()
		{
			CMessageBus.getInstance().subscribeToMessage(MessageCode.DIALOG_LOG_MESSAGE, onMessage);
		}

		public void setMainWindow(MainWindow window)
		{
			_mainWindow = window;
		}

		public override void activate(object control)
		{
		}

		public override void update()
		{
		}

		public void onMessage(object arg)
		{
			// A call from another thread is re-queued to the main window's thread before the
			// dialog is created. With no main window set, the dialog is created on whichever
			// thread called.
			if (_logDialog == null)
			{
				if (_mainWindow != null)
				{
					if(!_mainWindow.Dispatcher.CheckAccess())
					{
						_mainWindow.Dispatcher.BeginInvoke(new System.Action<System.Object>(onMessage), arg);
						return;
					}
				}
				
				_logDialog = new LogDialog();
				_logDialog.Closed += onClosed;
				_logDialog.Owner = _mainWindow;
				_logDialog.Show();
			}

			// The dialog opens even for a non-string argument, but only strings are appended to
			// it.
			var message = arg as System.String;

			if (message == null)
				return;

			if(!_logDialog.Dispatcher.CheckAccess())
			{ 
				_logDialog.Dispatcher.BeginInvoke(new System.Action<System.Object>(onMessage), arg);
				return;
			}

			_logDialog.addMessage(message);
		}

		/// <summary>
		/// Clearing the reference on close makes the next message open a fresh dialog.
		/// </summary>
		private void onClosed(object sender, System.EventArgs e)
		{
			_logDialog = null;
		}
	}
}
