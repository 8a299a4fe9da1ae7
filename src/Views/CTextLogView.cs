/*
 * Appends the string argument of each subscribed bus message as a new line in a text box and
 * scrolls to the end. Non-string arguments are dropped.
 */
using System;
using System.Windows.Controls;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	public class CTextLogView : CView
	{
		private TextBox _textBox = null;

		public override void activate(object component)
		{
			_textBox = component as TextBox;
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
			if (_textBox == null)
				return;

			// Calls from other threads are re-queued onto the box's dispatcher before the text is
			// changed.
			if (!_textBox.Dispatcher.CheckAccess())
			{
				_textBox.Dispatcher.BeginInvoke(new System.Action<object>(onMessage), arg);
				return;
			}

			String str = arg as String;
			if (str == null)
				return;

			_textBox.AppendText(str + Environment.NewLine);
			_textBox.ScrollToEnd();
		}
	}
}
