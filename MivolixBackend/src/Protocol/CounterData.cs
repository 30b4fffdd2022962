/*
 * Validates a counter reply in one of two framings and records where its body lies. A cd:00 header
 * keeps its length at bytes 14 and 15; a PS2 header keeps it at bytes 10 and 11.
 */
using System;
using System.Linq;
using System.Text;

namespace AlleRel.Protocol
{
    sealed class CounterData
    {
        internal int BodyStart;
        internal int BodyEnd;

        /// <summary>
        /// Returns true when the bytes received so far match the start of the cd header, even if
        /// fewer than its 14 bytes have arrived.
        /// </summary>
        internal static bool IsCdPrefix(byte[] bytes)
        {
            return bytes.Length > 0 && bytes.Take(Math.Min(bytes.Length, CdHeader.Length)).SequenceEqual(CdHeader.Take(Math.Min(bytes.Length, CdHeader.Length)));
        }
        internal static int CdReplyLength(byte[] bytes)
        {
            if (bytes.Length < 16 || !IsCdPrefix(bytes)) throw new FormatException("Оборванный заголовок счётчиков cd");
            // Total length is the stored count plus 20. For example, bytes 0x30, 0x00 give 68, and
            // the body runs from 16 to 64, leaving out the last four bytes, which must end in ';'
            // and a form feed.
            int length = bytes[14] + (bytes[15] << 8) + 20;
            if (length > 65536) throw new FormatException("Слишком большой ответ счётчиков cd");
            return length;
        }

        static readonly byte[] CdHeader = Encoding.ASCII.GetBytes("@BDC PS\r\ncd:00");
        static readonly byte[] Ps2Header = Encoding.ASCII.GetBytes("@BDC PS2\r\n");

        internal static CounterData Parse(byte[] bytes)
        {
            if (IsCdPrefix(bytes))
            {
                int length = CdReplyLength(bytes);
                if (bytes.Length < length) throw new FormatException("Оборванный ответ счётчиков cd");
                if (bytes[length - 2] != 0x3B || bytes[length - 1] != 0x0C) throw new FormatException("Неверный конец ответа счётчиков cd");
                for (int i = length; i < bytes.Length; i++) if (bytes[i] != 0) throw new FormatException("Лишние данные после счётчиков cd");
                return new CounterData { BodyStart = 16, BodyEnd = length - 4 };
            }
            if (bytes.Length < 10 || !bytes.Take(10).SequenceEqual(Ps2Header)) throw new FormatException("Неизвестный формат счётчиков: ожидается PS/cd:00 или PS2; получено " + bytes.Length + " байт, начало " + BitConverter.ToString(bytes.Take(16).ToArray()));
            if (bytes.Length < 12) throw new FormatException("Оборванный заголовок счётчиков PS2");
            // The count is stored low byte first: a count of 5 gives end 17, so the body runs from
            // 12 to 17. Only zero or form-feed bytes may follow.
            int end = 12 + bytes[10] + (bytes[11] << 8);
            if (bytes.Length < end) throw new FormatException("Оборванный ответ счётчиков PS2");
            for (int i = end; i < bytes.Length; i++) if (bytes[i] != 0 && bytes[i] != 0x0C) throw new FormatException("Лишние данные после счётчиков PS2");
            return new CounterData { BodyStart = 12, BodyEnd = end };
        }
    }
}
