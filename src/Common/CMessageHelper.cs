/*
 * Turns protocol messages into COBS frames ended by a zero byte and back, and computes the 16-bit
 * message CRC and the 32-bit firmware CRC. It also converts the instrument's clock to and from
 * whole seconds since 1970. All methods are stateless, and the decoder expects the caller to have
 * already cut the frame at its zero and removed it.
 */
using System;
using System.Collections.Generic;

namespace Koercitimeter.Common
{
    /// <summary>
    /// Frame coding of the serial protocol (COBS with a closing zero byte), its checksums and the
    /// instrument's time format.
    /// </summary>
    public static class CMessageHelper
    {
        //Начало отсчета времени прибора
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0);

        //Кодирование COBS, в конце добавляется нулевой байт - конец пакета
        public static byte[] getEncodedData(byte[] data)
        {
            // Index 0 holds a placeholder for the first code byte, and codeIndex always points to
            // the code byte of the open block, which is filled in when the block closes. Example:
            // {1,0,2} encodes to {2,1,2,2,0}, and an empty array encodes to {1,0}.
            List<byte> result = new List<byte>();
            int codeIndex = 0;
            byte code = 1;
            result.Add(0);

            foreach (byte b in data)
            {
                if (b != 0)
                {
                    result.Add(b);
                    code++;
                }

                // A block closes either on a zero, which is not copied, or after 254 non-zero
                // bytes, when code reaches 0xFF; a 0xFF block implies no zero after it.
                if (b == 0 || code == 0xFF)
                {
                    result[codeIndex] = code;
                    codeIndex = result.Count;
                    result.Add(0);
                    code = 1;
                }
            }

            result[codeIndex] = code;
            result.Add(0);

            return result.ToArray();
        }

        //Декодирование COBS пакета без нулевого байта; null, если пакет испорчен
        public static byte[] getDecodedData(byte[] data)
        {
            List<byte> result = new List<byte>();
            int i = 0;

            while (i < data.Length)
            {
                byte code = data[i++];

                if (code == 0)
                    return null;

                for (int j = 1; j < code; j++)
                {
                    // A zero inside a block, or a block longer than the input left, makes the
                    // frame invalid.
                    if (i >= data.Length || data[i] == 0)
                        return null;

                    result.Add(data[i++]);
                }

                // Each block except a 0xFF block and the last one implies a zero after its data,
                // so {2,1,2,2} decodes back to {1,0,2}; an empty input gives an empty array.
                if (code != 0xFF && i < data.Length)
                    result.Add(0);
            }

            return result.ToArray();
        }

        //CRC-16/MODBUS первых length байт
        public static UInt16 getCrc(byte[] data, int length)
        {
            // Reflected polynomial 0xA001, start value 0xFFFF, no final inversion; only the first
            // length bytes count, so callers can leave out the CRC's own two bytes.
            UInt16 crc = 0xFFFF;

            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];

                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                        crc = (UInt16)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }

            return crc;
        }

        //CRC-32 (как в zlib) образа прошивки
        public static UInt32 getCRC32(byte[] data)
        {
            UInt32 crc = 0xFFFFFFFF;

            if (data != null)
            {
                foreach (byte b in data)
                {
                    crc ^= b;

                    for (int bit = 0; bit < 8; bit++)
                    {
                        if ((crc & 1) != 0)
                            crc = (crc >> 1) ^ 0xEDB88320;
                        else
                            crc >>= 1;
                    }
                }
            }

            // Null or empty data gives 0, because the all-ones start value is inverted back.
            return crc ^ 0xFFFFFFFF;
        }

        //Время прибора - секунды от 01.01.1970 по местным часам
        public static int encodeTime(DateTime time)
        {
            // DateTime.Kind is ignored on both sides, so local wall-clock time is counted as
            // seconds since 1970; the cast drops fractional seconds.
            return (int)(time - _epoch).TotalSeconds;
        }

        public static DateTime decodeTime(int time)
        {
            return _epoch.AddSeconds(time);
        }
    }
}
