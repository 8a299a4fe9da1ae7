/*
 * Shows the version in the title, creates the controller once the window has loaded, fills the
 * port list from the system's serial ports and opens or closes the chosen port. Toolbar buttons,
 * menu items and routed commands mostly forward to the controller, while a few send device
 * commands directly through CMessageDecoder. Measurement controls stay disabled until a port is
 * opened, and after each start or stop the start and stop controls swap visibility by the active
 * device's measure-cycle flag. The log and firmware dialogs each remember their last folder for
 * the session.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Ports;
using System.IO;
using Microsoft.Win32;
using Koercitimeter.Views;
using Koercitimeter.Model;
using Koercitimeter.Common;
using Koercitimeter.Controller;
using Koercitimeter.Adapter;

namespace Koercitimeter {
    #region class MainWindow

    public partial class MainWindow : Window {
        #region public routed commands
        public static RoutedCommand importDataCommand = new RoutedCommand();
        public static RoutedCommand measureCommand = new RoutedCommand();
        public static RoutedCommand startMeasureCommand = new RoutedCommand();
        #endregion

        #region private data members

        /// <summary>
        /// Last folders used by the port log and firmware dialogs; empty until first use, when the
        /// executable's folder is offered.
        /// </summary>
        private string saveLogPath = string.Empty;
        private string firmwarePath = string.Empty;

        /// <summary>
        /// Set in Window_Loaded; every handler that forwards a command uses it.
        /// </summary>
        private CMainController _cnt;
        /// <summary>
        /// Tracks the open state locally for the open/close toggle; it is never read back from the
        /// adapter.
        /// </summary>
        private bool _isPortOpen = false;

        #endregion

        #region public methods

        public MainWindow() {
            InitializeComponent();

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            Version ver = asm.GetName().Version;

            // The minor number is padded to two digits, as in the about dialog.
            this.Title = "КСП Лаборатория v" + ver.Major + "." + ver.Minor.ToString("00");
        }
        /// <summary>
        /// Switches all measurement and calibration controls together; the port toggle passes the
        /// new port state.
        /// </summary>
        public void enableControls(bool enabled) {
            btnMeasure.IsEnabled = enabled;
            mnuMeasure.IsEnabled = enabled;
            btnStartMeasure.IsEnabled = enabled;
            btnStopMeasure.IsEnabled = enabled;
            mnuStartMeasure.IsEnabled = enabled;
            mnuStopMeasure.IsEnabled = enabled;
            mnuCalibration.IsEnabled = enabled;
        }

        #endregion

        #region event handlers

        private void btnSavePortLog_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(saveLogPath)) {
                saveLogPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.InitialDirectory = saveLogPath;
            dlg.FileName = "Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            dlg.Filter = "*.txt|*.txt";

            if (dlg.ShowDialog() != true) {
                return;
            }

            saveLogPath = Path.GetDirectoryName(dlg.FileName);
            // Writes the whole port log text as it stands, replacing an existing file.
            File.WriteAllText(dlg.FileName, txtPortLog.Text);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The controller binds views to this window's named controls; afterwards the port list
            // is filled and measurement controls start disabled until a port is opened.
            _cnt = new CMainController(this);
            updatePortNameList();
            enableControls(false);
        }
        private void btnUpdatePortList_Click(object sender, RoutedEventArgs e) {
            updatePortNameList();
        }
        private void btnOpenPort_Click(object sender, RoutedEventArgs e) {
            // Closing resets the flag and button text, closes the port, unlocks port selection and
            // disables the controls.
            if (_isPortOpen) {
                _isPortOpen = false;
                btnOpenPort.Content = "Открыть";

                _cnt.onPortClose();
                cmbPortName.IsEnabled = true;

                enableControls(false);
            }
            else {
                string portName = cmbPortName.SelectedItem as string;

                // With no port selected nothing changes and the port stays closed.
                if (string.IsNullOrWhiteSpace(portName)) { return; }

                _isPortOpen = true;
                btnOpenPort.Content = "Закрыть";

                _cnt.onPortOpen(portName);
                // Port selection is locked while open, so the combo keeps showing the port in use.
                cmbPortName.IsEnabled = false;

                enableControls(true);

                // Right after opening, the device is asked for its version.
                CMessageDecoder.sendGetVersionCommand();
            }

        }
        private void btnSetTime_Click(object sender, RoutedEventArgs e) {
            // Sends the PC's current local time to the device.
            CMessageDecoder.sendSetTimeCommand(DateTime.Now);
        }
        private void btnStartMeasures_Click(object sender, RoutedEventArgs e) {
        }
        private void btnClearPortLog_Click(object sender, RoutedEventArgs e) {
            txtPortLog.Clear();
        }
        private void btnUpdateFirmware_Click(object sender, RoutedEventArgs e) {
            // Shares firmwarePath with the menu handler, so both start in the folder of the last
            // chosen file.
            if (string.IsNullOrWhiteSpace(firmwarePath)) {
                firmwarePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = firmwarePath;
            dlg.Filter = "*.bin|*.bin";

            if (dlg.ShowDialog() != true) {
                return;
            }

            string fileName = dlg.FileName;
            firmwarePath = Path.GetDirectoryName(fileName);

            // The controller checks the file again and does nothing without an active device.
            _cnt.onUpdateFirmware(fileName);
        }
        private void btnGetMeasure_Click(object sender, RoutedEventArgs e) {
            // Sends work mode 2 directly, the same command measureCommand sends through the
            // controller.
            CMessageDecoder.sendWorkModeCommand(2/*DEVICE_MODE_MEASURE*/);
        }
        private void btnTuningMeasure_Click(object sender, RoutedEventArgs e) {
            // Work mode 3, marked in the call as tuning.
            CMessageDecoder.sendWorkModeCommand(3/*DEVICE_MODE_TUNING*/);
        }
        private void btnNew_Click(object sender, RoutedEventArgs e) {
            _cnt.newCommand();
        }
        private void btnSave_Click(object sender, RoutedEventArgs e) {
            _cnt.saveCommand();
        }
        private void btnMeasure_Click(object sender, RoutedEventArgs e) {
            _cnt.measureCommand();
        }
        private void mnuNew_Click(object sender, RoutedEventArgs e) {
            _cnt.newCommand();
        }
        private void mnuSave_Click(object sender, RoutedEventArgs e) {
            _cnt.saveCommand();
        }
        private void mnuMeasure_Click(object sender, RoutedEventArgs e) {
            _cnt.measureCommand();
        }
        private void mnuExit_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
        private void mnuAbout_Click(object sender, RoutedEventArgs e) {
            AboutDialog aboutDlg = new AboutDialog();
            aboutDlg.Owner = this;
            aboutDlg.ShowDialog();
        }
        private void btnStartMeasure_Click(object sender, RoutedEventArgs e) {
            // The controller sets the device's cycle flag first; changeStartMeasureControls then
            // reads it, so this order matters.
            _cnt.startMeasureCommand();
            this.changeStartMeasureControls();
        }
        private void btnStopMeasure_Click(object sender, RoutedEventArgs e) {
            _cnt.stopMeasureCommand();
            this.changeStartMeasureControls();
        }
        private void mnuStartMeasure_Click(object sender, RoutedEventArgs e) {
            // Menu items reuse the button handlers so both paths update the same controls.
            btnStartMeasure_Click(this, new RoutedEventArgs());
        }
        private void mnuStopMeasure_Click(object sender, RoutedEventArgs e) {
            btnStopMeasure_Click(this, new RoutedEventArgs());
        }

        #endregion

        #region private methods

        private void NewCommandExecuted(object sender, ExecutedRoutedEventArgs e) {
            _cnt.newCommand();
        }
        private void SaveCommandExecuted(object sender, ExecutedRoutedEventArgs e) {
            _cnt.saveCommand();
        }
        private void ExitCommandExecuted(object sender, ExecutedRoutedEventArgs e) {
            this.Close();
        }
        private void ImportDataExecuted(object sender, ExecutedRoutedEventArgs e) {
            this.Close();
        }
        private void measureExecuted(object sender, ExecutedRoutedEventArgs e) {
            btnMeasure_Click(this, new RoutedEventArgs());
        }
        private void startMeasureExecuted(object sender, ExecutedRoutedEventArgs e) {
            // The command can be raised while the button is disabled, such as before a port is
            // open, so it is ignored then.
            if (btnStartMeasure.IsEnabled == false) { return; }

            btnStartMeasure_Click(this, new RoutedEventArgs());
        }
        private void changeStartMeasureControls() {
            // With no active device the controls are left as they are.
            CDevice dev = _cnt.getModel().getActiveDevice();
            if (dev == null) { return; }

            // Exactly one of start and stop shows, in toolbar and menu alike: stop while a cycle
            // runs, start otherwise.
            if (dev.IsMeasureCycleEnabled) {
                btnStartMeasure.Visibility = Visibility.Collapsed;
                btnStopMeasure.Visibility = Visibility.Visible;
                mnuStartMeasure.Visibility = Visibility.Collapsed;
                mnuStopMeasure.Visibility = Visibility.Visible;
            }
            else {
                btnStartMeasure.Visibility = Visibility.Visible;
                btnStopMeasure.Visibility = Visibility.Collapsed;
                mnuStartMeasure.Visibility = Visibility.Visible;
                mnuStopMeasure.Visibility = Visibility.Collapsed;
            }
        }

        private void mnuUpdateFirmware_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(firmwarePath)) {
                firmwarePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = firmwarePath;
            dlg.Filter = "*.bin|*.bin";

            if (dlg.ShowDialog() != true) {
                return;
            }

            string fileName = dlg.FileName;
            firmwarePath = Path.GetDirectoryName(fileName);

            _cnt.onUpdateFirmware(fileName);
        }
        private void mnuCalibration_Click(object sender, RoutedEventArgs e) {
            _cnt.showCalibrationDialog();
        }
        #endregion

        #region private methods

        private void updatePortNameList() {
            // Keep the selection from before the list is rebuilt.
            string portName = cmbPortName.SelectedItem as string;

            cmbPortName.Items.Clear();
            string[] ports = SerialPort.GetPortNames();
            foreach (string p in ports) {
                cmbPortName.Items.Add(p);
            }

            // Keeps the earlier port if it still exists, otherwise picks the last one; with COM3
            // selected and only COM1 and COM4 found, COM4 is chosen. With no ports the index is -1
            // and nothing is selected.
            if (!string.IsNullOrWhiteSpace(portName) && ports.Contains(portName)) {
                cmbPortName.SelectedItem = portName;
            }
            else {
                cmbPortName.SelectedIndex = cmbPortName.Items.Count - 1;
            }
        }

        #endregion

    }

    #endregion
}
