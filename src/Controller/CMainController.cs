/*
 * Connects the main window to the model, the COM port adapter and the views. Construction builds
 * them, binds each view to a window control and a message code on the shared message bus, and
 * starts a status watchdog. User commands become device commands through CMessageDecoder, and the
 * measure-cycle state lives on the model's active device. A two-second timer clears device
 * information once no status message has come for more than five seconds. Saving reads the records
 * straight from the data grid's item source.
 */
using System;
using System.Collections.Generic;
using Koercitimeter.Model;
using Koercitimeter.Views;
using Koercitimeter.Adapter;
using Koercitimeter.Common;
using System.IO;

namespace Koercitimeter.Controller {
    public class CMainController {

        #region private data members

        private MainWindow _mainWindow;

        private CModel _model;
        private CViewList _viewList;

        /// <summary>
        /// Folder of the last data save; empty until the first save, when the executable's folder
        /// is offered instead.
        /// </summary>
        private string _saveLogPath = string.Empty;

        private CComPortAdapter _adapter;

        /// <summary>
        /// Ticks every two seconds from construction onward to notice a device that has stopped
        /// reporting status.
        /// </summary>
        private System.Timers.Timer _checkDeviceStateTimer;
        private System.Timers.Timer _debugTimer;
        #endregion

        #region public methods

        public CMainController(MainWindow window) {
            _mainWindow = window;

            _model = new CModel();
            _viewList = new CViewList();
            _adapter = new CComPortAdapter();
            // The adapter gets the same model that activateViews later hands to the view list.
            _adapter.setModel(_model);

            _checkDeviceStateTimer = new System.Timers.Timer();
            _checkDeviceStateTimer.Interval = 2000;
            _checkDeviceStateTimer.Elapsed += new System.Timers.ElapsedEventHandler(_checkDeviceStateTimer_Elapsed);
            _checkDeviceStateTimer.Enabled = true;

            activateViews(window);
        }
        public CModel getModel() {
            return _model;
        }
        public void newCommand() {
            // Posted with no payload; the data view empties its records on it.
            CMessageBus.getInstance().sendMessage(MessageCode.NEW_COMMAND, null);
        }
        public void saveCommand() {
            // The grid's source is the data view's own record list, so the cast succeeds only if
            // that view attached to the grid; otherwise nothing is saved.
            System.Collections.Generic.List<CDataRecord> dataRecords = _mainWindow.dgdData.ItemsSource as System.Collections.Generic.List<CDataRecord>;
            if (dataRecords == null) { return; }

            if (string.IsNullOrWhiteSpace(_saveLogPath)) {
                _saveLogPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }

            // The default name is Data_ followed by the current date and time in yyyyMMdd_HHmmss
            // form.
            string fileName = "Data_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";

            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.InitialDirectory = _saveLogPath;
            fileDialog.FileName = fileName;
            fileDialog.Filter = "*.csv|*.csv";

            if (fileDialog.ShowDialog() == true) {
                fileName = fileDialog.FileName;
                _saveLogPath = Path.GetDirectoryName(fileName);

                // Each record becomes one line of measure time and value joined by a semicolon; an
                // existing file is overwritten.
                using (StreamWriter sw = File.CreateText(fileName)) {
                    for (int i = 0; i < dataRecords.Count; i++) {
                        CDataRecord rec = dataRecords[i];
                        string s = rec.MeasureTime.ToString() + ";" + rec.Value.ToString();
                        sw.WriteLine(s);
                    }
                }
            }
        }
        public void measureCommand() {
            CMessageDecoder.sendWorkModeCommand(2/*DEVICE_MODE_MEASURE*/);
        }

        public void startMeasureCommand() {
            CDevice dev = _model.getActiveDevice();
            if (dev == null) { return; }

            // The flag keeps request mode from being sent again while a cycle runs; the window
            // reads the same flag to swap start and stop controls.
            if (dev.IsMeasureCycleEnabled == false) {
                CMessageDecoder.sendWorkModeCommand(1/*DEVICE_MODE_REQUEST*/);
                dev.IsMeasureCycleEnabled = true;
            }
        }
        public void stopMeasureCommand() {
            CDevice dev = _model.getActiveDevice();
            if (dev == null) { return; }

            // Only a running cycle is stopped, by switching the device to work mode 0.
            if (dev.IsMeasureCycleEnabled == true) {
                CMessageDecoder.sendWorkModeCommand(0/*DEVICE_MODE_NONE*/);
                dev.IsMeasureCycleEnabled = false;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Each block creates one view, binds it to a window control and subscribes it to the code
        /// that refreshes it; four views share DEVICE_INFO_CHANGED, and both the grid and text data
        /// views take MEASURE_DATA_RECEIVED.
        /// </summary>
        private void activateViews(MainWindow window) {
            {
                CDataView view = new CDataView();
                view.activate(window.dgdData);
                view.subscribeToMessage(MessageCode.MEASURE_DATA_RECEIVED);
                _viewList.addView(view);
            }
            {
                CPortStatusView view = new CPortStatusView();
                view.activate(window.stsComPortStatus);
                view.subscribeToMessage(MessageCode.COMPORT_STATE_CHANGED);
                _viewList.addView(view);
            }
            {
                CFirmwareVersionView view = new CFirmwareVersionView();
                view.activate(window.stsFirmwareVersion);
                view.subscribeToMessage(MessageCode.DEVICE_INFO_CHANGED);
                _viewList.addView(view);
            }
            {
                CDeviceTimeView view = new CDeviceTimeView();
                view.activate(window.stsDeviceTime);
                view.subscribeToMessage(MessageCode.DEVICE_INFO_CHANGED);
                _viewList.addView(view);
            }
            {
                CDeviceStatusView view = new CDeviceStatusView();
                view.activate(window.stsDeviceParameters);
                view.subscribeToMessage(MessageCode.DEVICE_INFO_CHANGED);
                _viewList.addView(view);
            }
            {
                CSerialNumberView view = new CSerialNumberView();
                view.activate(window.stsSerialNumber);
                view.subscribeToMessage(MessageCode.DEVICE_INFO_CHANGED);
                _viewList.addView(view);
            }
            {
                // The log view is set up through initialize and the window instead of a control
                // and a message code.
                CLogView view = new CLogView();
                view.initialize();
                view.setMainWindow(_mainWindow);
                _viewList.addView(view);
            }
            {
                CDeviceTagsView view = new CDeviceTagsView();
                // One tags view is activated once per tag box, ten in all, but subscribed once.
                foreach (System.Windows.Controls.TextBox txtTag in new[] { window.txtTag0, window.txtTag1, window.txtTag2, window.txtTag3, window.txtTag4,
                    window.txtTag5, window.txtTag6, window.txtTag7, window.txtTag8, window.txtTag9 }) {
                    view.activate(txtTag);
                }
                view.subscribeToMessage(MessageCode.DEVICE_TAGS_CHANGED);
                _viewList.addView(view);
            }
            {
                CTextLogView view = new CTextLogView();
                view.activate(window.txtPortLog);
                view.subscribeToMessage(MessageCode.COMPORT_DATA_MESSAGE);
                _viewList.addView(view);
            }
            {
                CTextDataView view = new CTextDataView();
                view.activate(window.txtTextData);
                view.subscribeToMessage(MessageCode.MEASURE_DATA_RECEIVED);
                _viewList.addView(view);
            }

            // The model is handed to the view list once, after every view has been added.
            _viewList.setModel(_model);
        }

        public void onPortOpen(string portName) {
            _adapter.openPort(portName);
        }
        public void onPortClose() {
            _adapter.closePort();
        }

        public void onUpdateFirmware(string fileName) {
            // Returns silently on an empty or missing path, no active device or no firmware
            // buffer.
            if (string.IsNullOrWhiteSpace(fileName)) { return; }
            if (File.Exists(fileName) == false) { return; }

            CDevice dev = _model.getActiveDevice();
            if (dev == null) { return; }

            CFirmwareBuffer buffer = dev.FirmwareBuffer;
            if (buffer == null) { return; }

            // The file is loaded into the device's buffer before the erase command goes out; only
            // the erase is sent here.
            buffer.readFirmwareFile(fileName);
            CMessageDecoder.sendEraseMemoryCommand();

            CMessageBus.getInstance().sendMessage(MessageCode.DIALOG_LOG_MESSAGE, "Обновление прошивки...");
        }
        #endregion

        private void _debugTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            CMessageBus.getInstance().sendMessage(MessageCode.DIALOG_LOG_MESSAGE, "Обновление прошивки");
        }

        /// <summary>
        /// Runs on a thread-pool thread, so views receiving DEVICE_INFO_CHANGED must marshal to the
        /// UI thread themselves.
        /// </summary>
        private void _checkDeviceStateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            CDevice dev = _model.getActiveDevice();
            if (dev == null) { return; }

            // Example: last status at 12:00:00 and a tick at 12:00:06 gives 6 s, over 5 s, so the
            // info is cleared; this repeats on every tick until a new status arrives.
            TimeSpan ts = DateTime.Now - dev.LastStatusMessageTime;
            if (ts.TotalSeconds > 5) {
                dev.StatusRecord = null;
                // -1 marks version, revision and device time as unknown; with a null status record
                // the device status view keeps its dashes.
                dev.FirmwareVersion = -1;
                dev.FirmwareRevision = -1;
                dev.DeviceTime = -1;

                CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_INFO_CHANGED, null);
            }
        }

        public void showCalibrationDialog() {
            // setController must come before updateTable; ShowDialog blocks until the dialog
            // closes.
            Controls.CalibrationDialog dlg = new Controls.CalibrationDialog();
            dlg.setController(this);
            dlg.updateTable();
            dlg.ShowDialog();
        }
    }
}
