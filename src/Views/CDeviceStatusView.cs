using System;
using Koercitimeter.Model;
using System.Windows.Controls.Primitives;
using Koercitimeter.Common;

namespace Koercitimeter.Views {
    /// <summary>
    /// Shows battery and external supply voltages of the active device in its status bar item.
    /// </summary>
    public class CDeviceStatusView : CView {
        #region private data members

        // Элемент строки состояния, с которым ассоциирован этот вид.
        private StatusBarItem _statusItem;

        #endregion



        #region public methods

        /// <summary>
        /// Привязывание вида к визуальному элементу.
        /// </summary>
        /// <param name="component">Визуальный элемент вида, к которому нужно привязать функциональность данного класса.</param>
        /// <remarks>
        /// Реализация метода CView.activate().
        /// </remarks>
        public override void activate(object component) {

            _statusItem = component as StatusBarItem;
        }

        public void subscribeToMessage(int messageCode) {
            CMessageBus.getInstance().subscribeToMessage(messageCode, this.onMessage);
        }

        /// <summary>
        /// Обновление визульного отображения.
        /// </summary>
        /// <remarks>
        /// Реализация метода CView.update().
        /// </remarks>
        public override void update() {

        }

        #endregion


        #region private methods

        private void onMessage(object arg) {
            if (_statusItem == null) { return; }

            if (_statusItem.Dispatcher.CheckAccess() == false) {
                _statusItem.Dispatcher.BeginInvoke(new Action<object>(onMessage), arg);
                return;
            }

            // Placeholder text is set first, so the item shows "---" whenever there is no model,
            // active device or status record.
            _statusItem.Content = "Батерея: ---   Внешнее питание: ---";

            if (_model == null) { return; }

            CDevice dev = _model.getActiveDevice();
            if (dev == null) { return; }

            CDeviceStatusRecord rec = dev.StatusRecord;
            if (rec != null) {
                // Both voltages are shown with one decimal, e.g. 3.72 is shown as "3.7".
                string s = string.Format("Батарея: {0:F1} В. Внешнее питание: {1:F1} В.", rec.BatteryVoltage, rec.ExternalVoltage);
                _statusItem.Content = s;
            }
        }

        #endregion
    }
}
