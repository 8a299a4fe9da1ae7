/*
 * Binds up to ten text boxes to device tags 0 to 9, giving each box the tag whose index matches
 * the order in which it was passed to activate. Pressing Return in a box parses its text as that
 * tag's type and sends the bytes through CMessageDecoder.writeParameter. When a subscribed bus
 * message arrives, every bound box is refilled with the active device's tag strings. Tags 0, 1, 2
 * and 9 are parsed as UInt16, tags 3 to 6 as Single, and tags 7 and 8 as Byte.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Koercitimeter.Adapter;
using Koercitimeter.Common;

namespace Koercitimeter.Views
{
	public class CDeviceTagsView : CView
	{
		/// <summary>
		/// Box N edits and shows tag N. The fields fill in order as activate is called.
		/// </summary>
		private TextBox _txtTag0 = null;
		private TextBox _txtTag1 = null;
		private TextBox _txtTag2 = null;
		private TextBox _txtTag3 = null;
		private TextBox _txtTag4 = null;
		private TextBox _txtTag5 = null;
		private TextBox _txtTag6 = null;
		private TextBox _txtTag7 = null;
		private TextBox _txtTag8 = null;
		private TextBox _txtTag9 = null;

		/// <summary>
		/// Puts the component into the first empty slot, so the call order decides which tag a box
		/// belongs to; components after the tenth are ignored. The component must be a TextBox,
		/// because the result of the cast is used directly.
		/// </summary>
		public override void activate(object component)
		{
			if (_txtTag0 == null)
			{
				_txtTag0 = component as TextBox;
				_txtTag0.KeyDown += _txtTag0_KeyDown;
				return;
			}

			if (_txtTag1 == null)
			{
				_txtTag1 = component as TextBox;
				_txtTag1.KeyDown += _txtTag1_KeyDown;
				return;
			}

			if (_txtTag2 == null)
			{
				_txtTag2 = component as TextBox;
				_txtTag2.KeyDown += _txtTag2_KeyDown;
				return;
			}

			if (_txtTag3 == null)
			{
				_txtTag3 = component as TextBox;
				_txtTag3.KeyDown += _txtTag3_KeyDown;
				return;
			}

			if (_txtTag4 == null)
			{
				_txtTag4 = component as TextBox;
				_txtTag4.KeyDown += _txtTag4_KeyDown;
				return;
			}

			if (_txtTag5 == null)
			{
				_txtTag5 = component as TextBox;
				_txtTag5.KeyDown += _txtTag5_KeyDown;
				return;
			}

			if (_txtTag6 == null)
			{
				_txtTag6 = component as TextBox;
				_txtTag6.KeyDown += _txtTag6_KeyDown;
				return;
			}

			if (_txtTag7 == null)
			{
				_txtTag7 = component as TextBox;
				_txtTag7.KeyDown += _txtTag7_KeyDown;
				return;
			}

			if (_txtTag8 == null)
			{
				_txtTag8 = component as TextBox;
				_txtTag8.KeyDown += _txtTag8_KeyDown;
				return;
			}

			if (_txtTag9 == null)
			{
				_txtTag9 = component as TextBox;
				_txtTag9.KeyDown += _txtTag9_KeyDown;
				return;
			}
		}

		/// <summary>
		/// Only Return triggers a write. The text must parse as UInt16; for example, 300 is sent as
		/// the bytes BitConverter gives (2C 01 on little-endian). A negative number, a value above
		/// 65535 or non-numeric text sends nothing.
		/// </summary>
		private void _txtTag0_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			UInt16 value = 0;
			if(UInt16.TryParse(_txtTag0.Text, out value))
				CMessageDecoder.writeParameter(0, BitConverter.GetBytes(value));
		}
		private void _txtTag1_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			UInt16 value = 0;
			if (UInt16.TryParse(_txtTag1.Text, out value))
				CMessageDecoder.writeParameter(1, BitConverter.GetBytes(value));
		}
		private void _txtTag2_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			UInt16 value = 0;
			if (UInt16.TryParse(_txtTag2.Text, out value))
				CMessageDecoder.writeParameter(2, BitConverter.GetBytes(value));
		}
		/// <summary>
		/// Tags 3 to 6 are parsed as Single and sent as 4 bytes. Parsing follows the current
		/// culture's decimal separator.
		/// </summary>
		private void _txtTag3_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			Single value = 0;
			if (Single.TryParse(_txtTag3.Text, out value))
				CMessageDecoder.writeParameter(3, BitConverter.GetBytes(value));
		}
		private void _txtTag4_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			Single value = 0;
			if (Single.TryParse(_txtTag4.Text, out value))
				CMessageDecoder.writeParameter(4, BitConverter.GetBytes(value));
		}
		private void _txtTag5_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			Single value = 0;
			if (Single.TryParse(_txtTag5.Text, out value))
				CMessageDecoder.writeParameter(5, BitConverter.GetBytes(value));
		}
		private void _txtTag6_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			Single value = 0;
			if (Single.TryParse(_txtTag6.Text, out value))
				CMessageDecoder.writeParameter(6, BitConverter.GetBytes(value));
		}
		/// <summary>
		/// Tags 7 and 8 accept 0 to 255, and the value is sent as a one-byte array built by hand.
		/// </summary>
		private void _txtTag7_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			Byte value = 0;
			if (Byte.TryParse(_txtTag7.Text, out value))
			{
				Byte[] arr = new Byte[1] { value };
				CMessageDecoder.writeParameter(7, arr);
			}
		}
		private void _txtTag8_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			Byte value = 0;
			if (Byte.TryParse(_txtTag8.Text, out value))
			{
				Byte[] arr = new Byte[1] { value };
				CMessageDecoder.writeParameter(8, arr);
			}
		}
		/// <summary>
		/// Tag 9 is parsed and sent as UInt16, the same as tags 0 to 2.
		/// </summary>
		private void _txtTag9_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			UInt16 value = 0;
			if (UInt16.TryParse(_txtTag9.Text, out value))
				CMessageDecoder.writeParameter(9, BitConverter.GetBytes(value));
		}

		/// <summary>
		/// Can be called with several message codes so that the boxes refresh on each of them.
		/// </summary>
		public void subscribeToMessage(int messageCode)
		{
			CMessageBus.getInstance().subscribeToMessage(messageCode, (o) => { onMessage(o); });
		}

		public override void update()
		{
		}

		/// <summary>
		/// The argument is ignored; every value shown comes from the model's active device.
		/// </summary>
		void onMessage(object arg)
		{
			// Nothing refreshes until the first box is bound, because its dispatcher is used for
			// the thread check.
			if (_txtTag0 == null)
				return;

			// A call made off the first box's UI thread is re-queued there with BeginInvoke and
			// returns at once, so the boxes are only touched on that thread.
			if (!_txtTag0.Dispatcher.CheckAccess())
			{
				_txtTag0.Dispatcher.BeginInvoke(new System.Action<object>(onMessage), arg);
				return;
			}

			if (_model == null)
				return;

			var device = _model.getActiveDevice();

			if (device == null)
				return;

			// Boxes not yet bound are skipped, so binding fewer than ten boxes is allowed.
			if (_txtTag0 != null)
				_txtTag0.Text = device.getTagValueString(0);
			if (_txtTag1 != null)
				_txtTag1.Text = device.getTagValueString(1);
			if (_txtTag2 != null)
				_txtTag2.Text = device.getTagValueString(2);
			if (_txtTag3 != null)
				_txtTag3.Text = device.getTagValueString(3);
			if (_txtTag4 != null)
				_txtTag4.Text = device.getTagValueString(4);
			if (_txtTag5 != null)
				_txtTag5.Text = device.getTagValueString(5);
			if (_txtTag6 != null)
				_txtTag6.Text = device.getTagValueString(6);
			if (_txtTag7 != null)
				_txtTag7.Text = device.getTagValueString(7);
			if (_txtTag8 != null)
				_txtTag8.Text = device.getTagValueString(8);
			if (_txtTag9 != null)
				_txtTag9.Text = device.getTagValueString(9);
		}
	}
}
