/*
 * Parses a printer status reply into raw hex, text, a field map and numeric state and error codes,
 * accepting either a text form of "XX:hex;" pairs or a binary ST2 form of id, length and value
 * fields. Parse fills everything in one pass and then picks a display label. HasError, Busy and
 * Ready read State, Error and Fields afterwards and depend on the private binary flag that only
 * Parse sets, so an instance built any other way is judged as the text form.
 */
using System;
using System.Collections.Generic;

namespace AlleRel {
    public sealed class MivolixStatus {
        /// <summary>
        /// Set by Parse for ST2 replies; it changes how HasError and Ready judge the error code.
        /// </summary>
        private bool binary;

        public string RawHex { get; set; }
        public string Text { get; set; }
        public int? State { get; set; }
        public int? Error { get; set; }
        public string StateName { get; set; }
        public Dictionary<string, string> Fields { get; set; }
        public bool HasError {
            // In binary replies any error field, even one holding zero, counts as an error; in
            // text replies only a nonzero ER does. State 0 is an error in both forms.
            get { return State == 0x00 || (binary ? Error != null : (Error != null && Error != 0)); }
        }
        public bool Busy {
            get {
                return !HasError && (State == 0x01 || State == 0x02 ||
                    State == 0x03 || State == 0x07 || State == 0x0d ||
                    State == 0x11);
            }
        }
        public bool Ready {
            // Text replies need ER present and zero, so a reply with ST:04 but no ER is not Ready.
            get { return State == 0x04 && (binary ? !Fields.ContainsKey("0x02") : Error == 0); }
        }

        public static MivolixStatus Parse(byte[] bytes) {
            string text = System.Text.Encoding.ASCII.GetString(bytes);
            if (!text.StartsWith("@BDC ST\r\n") &&
                !text.StartsWith("@BDC ST2\r\n"))
                throw new FormatException("Неизвестный формат статуса Mivolix");

            MivolixStatus status = new MivolixStatus {
                RawHex = BitConverter.ToString(bytes),
                Text = text,
                Fields = new Dictionary<string, string>()
            };
            if (text.StartsWith("@BDC ST2\r\n")) {
                status.binary = true;
                if (bytes.Length < 12)
                    throw new FormatException("Оборванный заголовок ST2");
                // Offsets 10 and 11 hold the field data length, low byte first; for 0x05, 0x00 the
                // fields end at offset 17.
                int position = 12 + bytes[10] + (bytes[11] << 8);
                if (position > bytes.Length)
                    throw new FormatException("Оборванные данные ST2");
                // Bytes past the field data are tolerated only when each is 0 or 12.
                for (int extra = position; extra < bytes.Length; extra++)
                    if (bytes[extra] != 0 && bytes[extra] != 12)
                        throw new FormatException("Лишние данные после ST2");
                position = 12;
                // Each field is an id byte, a length byte and that many value bytes, all bounded
                // by the same end offset.
                while (position < 12 + bytes[10] + (bytes[11] << 8)) {
                    if (position + 2 > 12 + bytes[10] + (bytes[11] << 8))
                        throw new FormatException("Оборванное поле ST2");
                    int field = bytes[position++]; int length = bytes[position++];
                    if (position + length > 12 + bytes[10] + (bytes[11] << 8))
                        throw new FormatException("Неверная длина поля ST2");
                    if ((field == 1 || field == 2) && length != 1)
                        throw new FormatException("Неверная длина состояния или ошибки ST2");
                    string name = "0x" + field.ToString("X2");
                    // Other field ids may repeat, and the last copy wins in Fields.
                    if ((field == 1 || field == 2) && status.Fields.ContainsKey(name))
                        throw new FormatException("Повторное поле состояния или ошибки ST2");
                    status.Fields[name] = BitConverter.ToString(bytes, position, length);
                    if (field == 1 && length == 1) status.State = bytes[position];
                    if (field == 2 && length == 1) status.Error = bytes[position];
                    position += length;
                }
            }
            // A text reply such as "ST:04;ER:00;" gives Fields ST=04 and ER=00, which the lookups
            // below turn into State 4 and Error 0.
            if (!status.binary)
                foreach (System.Text.RegularExpressions.Match match in
                    System.Text.RegularExpressions.Regex.Matches(text,
                        "([A-Z]{2}):([0-9A-Fa-f]+);")) {
                    status.Fields[match.Groups[1].Value] = match.Groups[2].Value;
                }
            string value;
            int number;
            // Only text replies produce ST and ER keys, since binary keys have the form "0x01", so
            // ST2 values set above stay as they are. A value that fails hex parsing leaves the
            // property null.
            if (status.Fields.TryGetValue("ST", out value) &&
                int.TryParse(value, System.Globalization.NumberStyles.HexNumber,
                null, out number)) status.State = number;
            if (status.Fields.TryGetValue("ER", out value) &&
                int.TryParse(value, System.Globalization.NumberStyles.HexNumber,
                null, out number)) status.Error = number;
            // An error takes precedence over every state; an unlisted state code gets the final
            // fallback label.
            status.StateName = status.HasError ? "Ошибка" :
                (status.State == 0x04 ? "Готов" :
                (status.State == 0x07 ? "Прочистка" :
                (status.State == 0x11 ? "Прокачка чернил" :
                (status.State == 0x08 ? "Принтер не инициализирован" :
                (status.State == 0x01 ? "Самотестирование" :
                (status.State == 0x03 ? "Печать" :
                (status.State == 0x02 || status.State == 0x0d ? "Занят" :
                "См. исходный ответ")))))));
            return status;
        }
    }
}
