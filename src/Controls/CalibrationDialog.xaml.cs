/*
 * Lets the user calibrate the instrument against ten reference samples, where each row holds a
 * measured X, a height H typed by the user, and line coefficients A and B. updateTable builds the
 * rows from device tags 11 and 12 and from heights in Etalons.txt beside the executable, so
 * setController must run first. While the window is loaded, measurements from the message bus are
 * added to the selected row, and A and B are then recomputed for every row. Save checks the rows,
 * writes A/B pairs and X values to tags 11 and 12, and stores the heights in the same file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Koercitimeter.Model;
using Koercitimeter.Common;
using System.IO;

namespace Koercitimeter.Controls
{
    public partial class CalibrationDialog : Window
    {
        /// <summary>
        /// Gives access to the model and its active device; while it is null the table stays empty.
        /// </summary>
        Koercitimeter.Controller.CMainController _cnt;
        /// <summary>
        /// Token returned by the bus subscription; Unloaded passes it back to remove the handler,
        /// and unsubscribe ignores a null token.
        /// </summary>
        object _messageDelegate;

        public CalibrationDialog()
        {
            InitializeComponent();
            initializeColumns();
        }

        public void setController(Koercitimeter.Controller.CMainController cnt)
        {
            _cnt = cnt;
        }

        /// <summary>
        /// Columns are defined by hand, so each binding path must match a property name on
        /// CCalibrationRecord. Only the H column is editable, and users cannot add or delete rows,
        /// so the table keeps the size it was loaded with.
        /// </summary>
        private void initializeColumns()
        {
            dgdEtalons.AutoGenerateColumns = false;
            dgdEtalons.Columns.Clear();

            dgdEtalons.CanUserAddRows = false;
            dgdEtalons.CanUserDeleteRows = false;

            DataGridTextColumn col = new DataGridTextColumn();
            col.Header = "№";
            col.Binding = new Binding("Index");
            col.Width = 30;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            dgdEtalons.Columns.Add(col);

            col = new DataGridTextColumn();
            col.Header = "X, В";
            col.Binding = new Binding("X");
            col.Width = 100;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            col.Binding.StringFormat = "F8";
            dgdEtalons.Columns.Add(col);

            col = new DataGridTextColumn();
            col.Header = "Hc, А/М";
            col.Binding = new Binding("H");
            col.Width = 80;
            col.IsReadOnly = false;
            col.CanUserSort = false;
            col.Binding.StringFormat = "F0";
            dgdEtalons.Columns.Add(col);

            col = new DataGridTextColumn();
            col.Header = "A";
            col.Binding = new Binding("A");
            col.Width = 50;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            col.Binding.StringFormat = "F4";
            dgdEtalons.Columns.Add(col);

            col = new DataGridTextColumn();
            col.Header = "B";
            col.Binding = new Binding("B");
            col.Width = 50;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            col.Binding.StringFormat = "F4";
            dgdEtalons.Columns.Add(col);

            //Таблица измерений
            dgdMeasures.AutoGenerateColumns = false;
            dgdMeasures.Columns.Clear();

            col = new DataGridTextColumn();
            col.Header = "Время измерения";
            col.Binding = new Binding("MeasureTime");
            col.Binding.StringFormat = "dd.MM.yy HH:mm:ss";
            col.Width = 200;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            dgdMeasures.Columns.Add(col);

            col = new DataGridTextColumn();
            col.Header = "Значение";
            col.Binding = new Binding("Value");
            col.Width = 200;
            col.IsReadOnly = true;
            col.CanUserSort = false;
            dgdMeasures.Columns.Add(col);
        }

        /// <summary>
        /// Replaces all the rows. Selecting row 0 raises SelectionChanged, which binds the
        /// measurement grid and the H box to the first reference.
        /// </summary>
        public void updateTable()
        {
            List<CCalibrationRecord> table = getEtalonsTableFromDevice();

            dgdEtalons.ItemsSource = table;

            if (table != null && table.Count > 0)
                dgdEtalons.SelectedIndex = 0;
        }

        //Получить таблицу из данных прибора
        private List<CCalibrationRecord> getEtalonsTableFromDevice()
        {
            // This list is returned empty whenever the controller, model, device or either tag
            // list is missing. Save then refuses the table because it needs exactly 10 rows.
            List<CCalibrationRecord> list = new List<CCalibrationRecord>();

            if (_cnt == null)
                return list;

            CModel model = _cnt.getModel();

            if (model == null)
                return list;

            CDevice device = model.getActiveDevice();

            if (device == null)
                return list;

            //Получить данные из прибора
            List<KeyValuePair<float, float>> coefficients = device.getTagValue(11) as List<KeyValuePair<float, float>>;

            // Tag 11 must hold a list of (A, B) float pairs and tag 12 a float list; a value of
            // any other type casts to null, and the table stays empty.
            if (coefficients == null)
                return list;

            List<float> xValues = device.getTagValue(12) as List<float>;

            if (xValues == null)
                return list;

            //Сформировать записи эталонов по данным прибора
            for (int i = 1; i <= 10; i++)
            {
                // Exactly ten rows are created, with indices starting at 1. When the device lists
                // are shorter, the missing values keep their defaults; for example, a 7-item X
                // list leaves rows 8 to 10 with the default X.
                CCalibrationRecord r = new CCalibrationRecord();

                r.Index = i;

                if (xValues.Count > i - 1)
                    r.X = xValues[i - 1];

                if (coefficients.Count > i - 1)
                {
                    r.A = coefficients[i - 1].Key;
                    r.B = coefficients[i - 1].Value;
                }

                list.Add(r);
            }

            //Получить из файла таблицу высот h
            string path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Etalons.txt");

            // The file holds one height per line, in row order. If the file is missing, every H
            // keeps its default. A short file stops filling at its last line, and a line that does
            // not parse leaves only that row's H unchanged.
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < 10; i++)
                {
                    if (i < lines.Length && i < list.Count)
                    {
                        double h;
                        if (double.TryParse(lines[i].Trim(), out h))
                        {
                            list[i].H = h;
                        }
                    }
                    else
                        break;
                }

            }


            return list;
        }

        /// <summary>
        /// Treats each pair of neighbouring rows as two points on the line H = A·X + B and stores
        /// the slope A and intercept B on the first row of the pair. For example, X1 = 0.1, H1 =
        /// 100, X2 = 0.3, H2 = 500 gives A = 400 / 0.2 = 2000 and B = (30 − 50) / 0.2 = −100; then
        /// 2000·0.1 − 100 = 100, which is H1 again.
        /// </summary>
        private void calculateCoefficients()
        {
            List<CCalibrationRecord> list = dgdEtalons.ItemsSource as List<CCalibrationRecord>;

            if (list == null)
                return;

            for (int i = 1; i < list.Count; i++)
            {
                CCalibrationRecord r2 = list[i];
                CCalibrationRecord r1 = list[i-1];

                //не вычисляем если на выходе 0.
                if (Math.Abs(r2.X - r1.X) > double.Epsilon)
                {
                    // A pair is skipped only when the two X values are exactly equal, since
                    // double.Epsilon is the smallest positive double. The skipped row keeps the A
                    // and B it had before.
                    r1.A = (r2.H - r1.H) / (r2.X - r1.X);
                    r1.B = (r2.X * r1.H - r1.X * r2.H) / (r2.X - r1.X);
                }

            }

            //Последней записи присваиваем коэффициенты a и b предыдущей
            if (list.Count >= 2)
            {
                // The last row has no next row, so it reuses the line of the final segment, which
                // extends that line beyond the largest X.
                list[list.Count - 1].A = list[list.Count - 2].A;
                list[list.Count - 1].B = list[list.Count - 2].B;
            }
        }


        /// <summary>
        /// The subscription is active between Loaded and Unloaded, and the returned token is kept
        /// so it can be removed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // MEASURE_DATA_RECEIVED carries each CDataRecord received from the instrument.
            _messageDelegate = CMessageBus.getInstance().subscribeToMessage(MessageCode.MEASURE_DATA_RECEIVED, onDataReceived);
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            CMessageBus.getInstance().unsubscribeFromMessage(MessageCode.MEASURE_DATA_RECEIVED, _messageDelegate);
        }

        /// <summary>
        /// May be called on the sender's thread. In that case it posts itself to the grid's
        /// dispatcher with the same argument and returns, so the grids are only changed on the UI
        /// thread. A record that arrives while no row is selected is dropped.
        /// </summary>
        private void onDataReceived(object arg)
        {
            CDataRecord record = arg as CDataRecord;

            if (record == null)
                return;

            //Сихронизация
            if (!dgdEtalons.Dispatcher.CheckAccess())
            {
                dgdEtalons.Dispatcher.BeginInvoke(new Action<object>(onDataReceived), arg);
                return;
            }

            CCalibrationRecord rec = dgdEtalons.SelectedItem as CCalibrationRecord;

            if (rec == null)
                return;

            //Добавляем полученное сообщение к выбранному эталону
            rec.DataRecords.Add(record);
            // updateX runs after the record is added and before the coefficients are recomputed,
            // because that recomputation reads X from every row.
            rec.updateX();

            //Пересчитываем коэффициенты
            calculateCoefficients();

            // The item sources are plain lists, so both grids are refreshed explicitly to show the
            // new values.
            dgdEtalons.Items.Refresh();
            dgdMeasures.Items.Refresh();
        }

        /// <summary>
        /// Save is enabled only while the last reference is selected. Indices start at 1, so with
        /// 10 rows only Index 10 meets Index &gt;= Count. Setting txtH.Text below raises
        /// txtH_TextChanged, which writes the parsed text back into the newly selected row.
        /// </summary>
        private void dgdEtalons_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CCalibrationRecord rec = dgdEtalons.SelectedItem as CCalibrationRecord;

            if (rec == null)
                return;

            List<CCalibrationRecord> list = dgdEtalons.ItemsSource as List<CCalibrationRecord>;

            if (list == null)
                return;

            dgdMeasures.ItemsSource = rec.DataRecords;

            txtEtalonNumber.Text = rec.Index.ToString();
            txtH.Text = rec.H.ToString();

            if (rec.Index >= list.Count)
                btnSave.IsEnabled = true;
            else
                btnSave.IsEnabled = false;
        }

        //Сформировать поле данных KSP для передачи коэффциентов
        private byte[] getCoefficients()
        {
            // Packs ten (A, B) pairs as 4-byte floats in BitConverter's platform byte order, 80
            // bytes in all. Rows past the end of the list, or every row when the list is null, are
            // sent as zeros.
            List<byte> bytes = new List<byte>();

            List<CCalibrationRecord> list = dgdEtalons.ItemsSource as List<CCalibrationRecord>;
            //Только 10 записей
            for (int i = 0; i < 10; i++)
            {
                float a = 0, b = 0;

                if (list != null && i < list.Count)
                {
                    a = (float)(list[i].A);
                    b = (float)(list[i].B);
                }

                bytes.AddRange(BitConverter.GetBytes(a));
                bytes.AddRange(BitConverter.GetBytes(b));
            }

            return bytes.ToArray();
        }

        //Сформировать поле данных KSP для передачи напряжений X, которые прибор возвращает в параметре 12
        private byte[] getForce()
        {
            // Uses the same layout for X alone: ten 4-byte floats, 40 bytes in all, filled with
            // zeros past the end of the list.
            List<byte> bytes = new List<byte>();

            List<CCalibrationRecord> list = dgdEtalons.ItemsSource as List<CCalibrationRecord>;
            //Только 10 записей
            for (int i = 0; i < 10; i++)
            {
                float a = 0;
                if (list != null && i < list.Count)
                {
                    a = (float)(list[i].X);
                }

                bytes.AddRange(BitConverter.GetBytes(a));
            }

            return bytes.ToArray();
        }

        //Записать данные в прибор
        private void writeCoefficients()
        { 
            //Коэффициенты A и B c плавающей запятой
            byte[] bytes = getCoefficients();
            // Writes to the same tags, 11 and 12, that getEtalonsTableFromDevice reads, so the
            // next updateTable shows these values.
            Koercitimeter.Adapter.CMessageDecoder.writeParameter(11, bytes);

            bytes = getForce();
            Koercitimeter.Adapter.CMessageDecoder.writeParameter(12, bytes);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Coefficients are recomputed first, so the bytes sent match the current X and H
            // values.
            calculateCoefficients();

            List<CCalibrationRecord> list = dgdEtalons.ItemsSource as List<CCalibrationRecord>;

            //Должно быть 10 записей
            if (list == null || list.Count != 10)
            {
                MessageBox.Show("Количество записей эталонов должно быть 10");
                return;
            }

            //Величина H в каждой последующей записи должна быть больше предыдущей
            for (int i = 1; i < list.Count; i++)
            {
                // Only a strict decrease is rejected, so neighbouring rows with equal H pass.
                if (list[i].H < list[i -1].H)
                {
                    MessageBox.Show("Величина H в каждой последующей записи должна быть больше предыдущей");
                    return;
                }
            }

            //Величина X в каждой последующей записи должна быть больше предыдущей
            for (int i = 1; i < list.Count; i++)
            {
                // The same rule applies to X. Equal neighbouring X values pass here, and
                // calculateCoefficients then skips that pair.
                if (list[i].X < list[i - 1].X)
                {
                    MessageBox.Show("Величина X в каждой последующей записи должна быть больше предыдущей");
                    return;
                }
            }

            //Величина X в каждой записи должна быть больше 0.01
            for (int i = 0; i < list.Count; i++)
            {
                // Any row with X below 0.01 stops the save before anything is sent to the device.
                if (list[i].X < 0.01)
                {
                    MessageBox.Show("Величина X не может быть менее 0.01");
                    return;
                }
            }

            //Передача коэффициентов и X на прибор
            writeCoefficients();

            MessageBox.Show("Данные калибровки переданы на прибор");

            //Сохраняем высоты в файл
            string path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Etalons.txt");

            // Heights are written one per line in row order, the format that
            // getEtalonsTableFromDevice reads back. A file error is ignored: the device has
            // already been written, and the dialog still closes with DialogResult = true.
            try
            {
                List<string> linesToWrite = new List<string>();
                for (int i = 0; i < 10; i++)
                {
                    if (i < list.Count)
                    {
                        linesToWrite.Add(list[i].H.ToString());
                    }
                    else
                        break;
                }

                File.WriteAllLines(path, linesToWrite.ToArray());
            }
            catch (Exception)
            { }

            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything, so heights typed during this session are not saved
            // to the file.
            DialogResult = false;
        }

        private void btnNextEtalon_Click(object sender, RoutedEventArgs e)
        {
            List<CCalibrationRecord> list = dgdEtalons.ItemsSource as List<CCalibrationRecord>;

            if (list == null)
                return;

            // Stops at the last row. Moving the selection raises SelectionChanged, which rebinds
            // the measurement grid and can enable Save.
            if (dgdEtalons.SelectedIndex < list.Count - 1)
                dgdEtalons.SelectedIndex++;
        }

        private void txtH_TextChanged(object sender, TextChangedEventArgs e)
        {
            CCalibrationRecord rec = dgdEtalons.SelectedItem as CCalibrationRecord;

            if (rec == null)
                return;

            double val;
            // Text that does not parse leaves H unchanged. A and B are not recomputed here, only
            // on the next measurement or on Save.
            if (double.TryParse(txtH.Text, out val))
            {
                rec.H = val;
                dgdEtalons.Items.Refresh();
            }
        }

        //Отправка на загонку
        private void btnMakeMeasure_Click(object sender, RoutedEventArgs e)
        { 
            // Passes work mode 4 unchanged to the decoder's static command sender.
            Koercitimeter.Adapter.CMessageDecoder.sendWorkModeCommand(4);
        }
    }
}
