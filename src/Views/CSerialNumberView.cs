/*
 * Shows the active device's serial number, read from tag 9, in a status bar item on each
 * subscribed message.
 */
using System;
using System.Windows.Controls.Primitives;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	public class CSerialNumberView : CView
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

			_statusItem.Content = "s/n: -----";

			if (_model == null)
				return;

			var device = _model.getActiveDevice();

			if (device == null)
				return;

			// Padded to five digits; for example, 42 gives "s/n: 00042". A zero value is still
			// shown, and the placeholder stays only when there is no model or device.
			String str = String.Format("s/n: {0:D5}", device.getTagValueUshort(9));
			_statusItem.Content = str;
		}
	}
}
