/*
 * The grid's item source is this view's own list, which the controller's save command reads back.
 * Records arriving on other threads are re-posted to the grid's dispatcher, and each accepted
 * record triggers a refresh and a scroll to the last row.
 */
using System;
using System.Collections.Generic;
using Koercitimeter.Model;
using Koercitimeter.Common;
using System.Windows.Controls;
using System.Windows.Media;

namespace Koercitimeter.Views {
    /// <summary>
    /// Shows measurement records in the grid, appending them as MEASURE_DATA_RECEIVED messages
    /// arrive and clearing them on NEW_COMMAND.
    /// </summary>
    public class CDataView : CView {
        #region private data members

        private DataGrid _dgd;
        private List<CDataRecord> _records = new List<CDataRecord>();
        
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

            // Anything other than a DataGrid leaves the view detached, and its messages are then
            // ignored.
            _dgd = component as DataGrid;
            if (_dgd == null) { return; }
            // A plain List raises no change events, so every change must be followed by
            // Items.Refresh.
            _dgd.ItemsSource = _records;
            _dgd.AutoGenerateColumns = false;
            _dgd.Columns.Clear();

            DataGridTextColumn col = new DataGridTextColumn();
            col.Header = "Время измерения";
            col.Binding = new System.Windows.Data.Binding("MeasureTime");
            col.Binding.StringFormat = "dd.MM.yy HH:mm:ss";
            col.Width = 200;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            _dgd.Columns.Add(col);

            col = new DataGridTextColumn();
            col.Header = "Значение";
            col.Binding = new System.Windows.Data.Binding("Value");
            col.Width = 200;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            _dgd.Columns.Add(col);

            // NEW_COMMAND is subscribed here, so only once a grid is attached.
            CMessageBus.getInstance().subscribeToMessage(MessageCode.NEW_COMMAND, this.onNewCommand);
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
            if (_dgd == null) { return; }

            // BeginInvoke re-runs this method with the same argument on the UI thread without
            // making the sender wait.
            if (_dgd.Dispatcher.CheckAccess() == false) {
                _dgd.Dispatcher.BeginInvoke(new Action<object>(onMessage), arg);
                return;
            }

            CDataRecord record = arg as CDataRecord;
            // Payloads that are not a CDataRecord are dropped.
            if (record == null) { return; }
            _records.Add(record);

            _dgd.Items.Refresh();

            if (_dgd.Items.Count > 0) {
                // The grid's first visual child is expected to be a border holding the
                // ScrollViewer; with another template the casts give null and scrolling is
                // skipped.
                Decorator border = VisualTreeHelper.GetChild(_dgd, 0) as Decorator;

                if (border != null) {
                    ScrollViewer scroll = border.Child as ScrollViewer;
                    if (scroll != null) {

                        scroll.ScrollToEnd();
                    }
                }
            }
        }

        private void onNewCommand(object arg) {
            // Emptying the list also empties what a later save writes.
            _records.Clear();
            _dgd.Items.Refresh();
        }
        #endregion
    }
}
