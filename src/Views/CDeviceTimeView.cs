/*
 * Shows the active device's clock in a status bar item. It refreshes once a second from a timer
 * and also on any subscribed bus message. The time shown is the PC's local time plus the device's
 * shift, or a placeholder while the model, device or device time is missing.
 */
using System;
using System.Windows.Controls.Primitives;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	public class CDeviceTimeView : CView
	{
		private StatusBarItem _statusItem = null;
		private System.Timers.Timer _timer;

		public CDeviceTimeView()
		{
			// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why onMessage
			// re-queues itself onto the item's dispatcher.
			_timer = new System.Timers.Timer();
			_timer.Interval = 1000.0; // ms
			_timer.Elapsed += onElapsed;
			_timer.Enabled = true;
		}

		void onElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			onMessage(null);
		}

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

			// The placeholder is set first, so every early return below leaves it showing.
			_statusItem.Content = "--/--/-- --:--:--";

			if (_model == null)
				return;

			var device = _model.getActiveDevice();

			if (device == null)
				return;

			// A device time of zero or less is treated as not yet known, and the placeholder stays
			// shown.
			if (device.DeviceTime > 0)
			{
				// The shown time comes from the PC clock plus the stored shift, not from
				// DeviceTime, so it keeps advancing between device updates.
				var correctTime = System.DateTime.Now.Add(device.ToSystemTimeShift);
				var str = correctTime.ToString("dd/MM/yyyy HH:mm:ss");
				_statusItem.Content = str;
			}
		}
	}
}
