/*
 * Appends incoming bus data to a text box. A measurement record becomes one line of time and
 * value, and a list of UInt16 ADC samples becomes a numbered block; any other argument type adds
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Koercitimeter.Common;
using Koercitimeter.Model;

namespace Koercitimeter.Views
{
	public class CTextDataView : CView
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

			// Calls from other threads are re-queued onto the text box's dispatcher before any
			// text is added.
			if (!_textBox.Dispatcher.CheckAccess())
			{
				_textBox.Dispatcher.BeginInvoke(new System.Action<object>(onMessage), arg);
				return;
			}

			String str = null;

			if (arg is CDataRecord)
			{
				var dataRecord = arg as CDataRecord;
				if (dataRecord == null)
					return;
				str = dataRecord.MeasureTime.ToString() + " " + dataRecord.Value.ToString();
			}
			else if (arg is List<UInt16>)
			{
				str = "ADC data: " + Environment.NewLine;
				List<UInt16> values = arg as List<UInt16>;
				// Each sample goes on its own line as index then value; for example, [10, 20]
				// gives "0 10" and "1 20".
				for (int i = 0; i < values.Count; ++i)
				{
					str = str + i.ToString() + " " + values[i].ToString() + Environment.NewLine;
				}
			}

			if (str == null)
				return;

			// An extra newline follows every entry, so an ADC block ends with a blank line.
			_textBox.AppendText(str + Environment.NewLine);
			_textBox.ScrollToEnd();
		}
	}
}
