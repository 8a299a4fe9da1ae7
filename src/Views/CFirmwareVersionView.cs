/*
 * Shows the active device's firmware version in a status bar item whenever a subscribed bus
 * message arrives. A placeholder is shown until there is a model, a device and a nonzero version.
 */
using System;
using System.Windows.Controls.Primitives;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	public class CFirmwareVersionView : CView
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

			// Calls from other threads are re-queued onto the item's dispatcher before Content is
			// touched.
			if (!_statusItem.Dispatcher.CheckAccess())
			{
				_statusItem.Dispatcher.BeginInvoke(new System.Action<object>(onMessage), arg);
				return;
			}

			_statusItem.Content = "ПО: --.--";

			if (_model == null)
				return;

			var device = _model.getActiveDevice();

			if (device == null)
				return;

			// Version and revision are each padded to two digits; for example, 1 and 5 give "ПО:
			// 01.05". A version of zero keeps the placeholder.
			if (device.FirmwareVersion > 0)
			{
				String str = String.Format("ПО: {0:D2}.{1:D2}", device.FirmwareVersion, device.FirmwareRevision);
				_statusItem.Content = str;
			}
		}
	}
}
