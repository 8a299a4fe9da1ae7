using System;
using System.Text;
using System.IO.Ports;
using Koercitimeter.Common;
using Koercitimeter.Model;

namespace Koercitimeter.Adapter
{
    /// <summary>
    /// Класс, обеспечивающий формирование команд и отправку их устройству через COM-порт,
    /// а также прием данных от устройства и передачу их декодеру
    /// </summary>
    public class CComPortAdapter
    {
        //Класс, на основе которого работает порт
        private SerialPort _port;

        //Декодер пакетов
        private CMessageDecoder _decoder;

        //Модель
       private Model.CModel _model;

        //Конструктор
        public CComPortAdapter()
        {
            // Only the baud rate and buffer size are set here; the other port settings keep the
            // SerialPort defaults.
            _port = new SerialPort();
            _port.BaudRate = 115200;
            // DataReceived is raised on a thread-pool thread, so everything downstream runs off
            // the UI thread.
            _port.DataReceived += new SerialDataReceivedEventHandler(onDataReceived);

            _port.ReadBufferSize = 10240;

            _decoder = new CMessageDecoder();
            _decoder.setSendDataAction(sendCommand);
        }

        public void setModel(Model.CModel model)
        {
            _model = model; 

            _decoder.setModel(model);
        }
        
        //Событие при приеме порцию данных от СОМ порта - декодируем
        private void onDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //Определяем, сколько байт было принято и читаем их из порта
            int bytesToRead = _port.BytesToRead;

            if (bytesToRead == 0)
                return;

            byte[] bytes = new byte[bytesToRead];

            // Reads only the bytes available now; a packet can be split across events, so the
            // decoder must keep partial state between calls.
            Array.Resize(ref bytes, _port.Read(bytes, 0, bytesToRead));

            // Data received is passed on as raw bytes; packet decoding happens in the decoder.
            _decoder.decode(bytes);
        }

        //Отправка одной команды
        public void sendCommand(byte commandCode, byte[] data)
        {
            // Commands sent while the port is closed are dropped without notice.
            if (!_port.IsOpen)
                return;

            //Упаковать команду для отправки

            //Длина поля данных
            int dataLen = 0;

            if (data != null)
                dataLen = data.Length;

            //Длина сообщения без служебных байтов
            int lenNoService = dataLen + 3;

            byte[] dataNoService = new byte[lenNoService];

            dataNoService[0] = commandCode;

            if (dataLen != 0)
                Buffer.BlockCopy(data, 0, dataNoService, 1, data.Length);

            //Рассчитать контрольную сумму и записать в два последних байта
            UInt16 crc = CMessageHelper.getCrc(dataNoService, lenNoService - 2);

            // CRC is stored low byte first.
            dataNoService[lenNoService - 2] = (byte)(crc & 0xff);
            dataNoService[lenNoService - 1] = (byte)(crc >> 8);

            //Кодируем полученные данные для записи в порт
            byte[] encodedData = CMessageHelper.getEncodedData(dataNoService);

            //Записать в порт
            _port.Write(encodedData, 0, encodedData.Length);

            //Записать отправленное сообщение в журнал
            addDataLog(encodedData, true);
        }

        //Открыть порт
        public void openPort(string portName)
        {
            if (_port.IsOpen)
                return;

            if (string.IsNullOrWhiteSpace(portName))
                return;

            CDevice device = _model.getActiveDevice();

            if (device == null)
                return;

            // Cleared before the attempt so a failed open leaves the flag false.
            device.isPortOpened = false;

            try
            {
                _port.PortName = portName;
                _port.Open();
                device.isPortOpened = true;
            }
            catch (Exception ex)
            {
                string err = "Open port error: " + ex.Message;
                CMessageBus.getInstance().sendMessage(MessageCode.ERROR_MESSAGE, err);
            }

            //Сообщить представлению
            CMessageBus.getInstance().sendMessage(MessageCode.COMPORT_STATE_CHANGED, portName);
        }

        //Закрыть порт
        public void closePort()
        {
            CDevice device = _model.getActiveDevice();

            if (device == null)
                return;

            // The flag is cleared even if the port is already closed.
            device.isPortOpened = false;

            if (!_port.IsOpen)
                return;


            try
            {
                _port.Close();
            }
            catch (Exception ex)
            {
               string err = "Close port error: " + ex.Message;
               CMessageBus.getInstance().sendMessage(MessageCode.ERROR_MESSAGE, err);
            }

            //Сообщить представлению
            CMessageBus.getInstance().sendMessage(MessageCode.COMPORT_STATE_CHANGED, _port.PortName);
        }

        //Пополнить лог обмена данными для отладки
        public void addDataLog(byte[] data, bool isOutgoingPacket)
        {
            StringBuilder sb = new StringBuilder();

            if (isOutgoingPacket)
                sb.Append("> ");
            else
                sb.Append("< ");

            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2") + " ");
            }

            // COMPORT_DATA_MESSAGE carries the hex dump, e.g. "> 0A 1F ".
            CMessageBus.getInstance().sendMessage(MessageCode.COMPORT_DATA_MESSAGE, sb.ToString());
        }
    }
}
