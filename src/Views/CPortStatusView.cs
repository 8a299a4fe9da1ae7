/*
 * Shows the active device's port state in a status bar item on each subscribed message. A
 * non-blank string argument is taken as the port name.
 */
using System;
using System.Windows.Controls.Primitives;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	public class CPortStatusView : CView
	{
		private StatusBarItem _statusItem = null;

		public override void activate(object component)
		{
			_statusItem = component as StatusBarItem;
		}

		public void subscribeToMessage(int messageCode)
		{
			CMessageBus.getInstance().subscribeToMessage(messageCode, (o) => { onMessage(o); });
		}

		public override void update()
		{
		}

		void onMessage(object arg)
		{
			if (_statusItem == null)
				return;

			if (!_statusItem.Dispatcher.CheckAccess())
			{
				_statusItem.Dispatcher.BeginInvoke(new System.Action<object>(onMessage), arg);
				return;
			}

			_statusItem.Content = "Порт закрыт";

			if (_model == null)
				return;

			var device = _model.getActiveDevice();

			if (device == null)
				return;

			// When the port is open, a blank or non-string argument gives the nameless text, and a
			// name such as COM3 gives "Порт COM3 открыт". When the port is closed, the text set
			// above stays.
			if (device.isPortOpened)
			{
				var portName = arg as String;
				if (String.IsNullOrWhiteSpace(portName))
				{
					_statusItem.Content = "Порт открыт";
					return;
				}

				_statusItem.Content = "Порт " + portName + " открыт";
			}
		}
	}
}
