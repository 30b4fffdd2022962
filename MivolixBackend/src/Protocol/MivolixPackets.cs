/*
 * Builds the byte commands sent to the printer. ControlCommand is the basic item: a two-character
 * ASCII code, a little-endian two-byte payload length and the payload. RemoteCommand wraps one
 * such item between the fixed enter and exit sequences, while the status query and EEPROM read
 * items are returned bare. EepromByteRead and ParseEepromByteRead pair a one-byte read request
 * with a check of its text reply.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace AlleRel.Protocol {
    public static class MivolixPackets {
        public static readonly byte[] EnterRemote = new byte[] {
            0x1b, 0x28, 0x52, 0x08, 0x00, 0x00,
            0x52, 0x45, 0x4d, 0x4f, 0x54, 0x45, 0x31
        };


        public static readonly byte[] ExitRemote = new byte[] {
            0x1b, 0x00, 0x00, 0x00
        };


        public static byte[] ControlCommand(string command, byte[] payload) {
            // Each character must be printable ASCII, so it maps to exactly one byte.
            if (command == null || command.Length != 2 ||
                command.Any(c => c < 32 || c > 126))
                throw new ArgumentException(
                    "Требуется двухсимвольная команда ASCII");
            if (payload == null || payload.Length > 65535)
                throw new ArgumentOutOfRangeException("payload");
            byte[] item = new byte[payload.Length + 4];
            item[0] = (byte)command[0];
            item[1] = (byte)command[1];
            // The length goes low byte first: "st" with one payload byte encodes as 's', 't', 1,
            // 0, 1.
            item[2] = (byte)payload.Length;
            item[3] = (byte)(payload.Length >> 8);
            Buffer.BlockCopy(payload, 0, item, 4, payload.Length);
            return item;
        }


        public static byte[] RemoteCommand(string command, byte[] payload) {
            return EnterRemote.Concat(ControlCommand(command, payload))
                .Concat(ExitRemote).ToArray();
        }


        public static byte[] NozzleTest() {
            return RemoteCommand("NC", new byte[] { 0, 0 }).Concat(
                new byte[] { 13, 10, 13, 10, 0x0c }).ToArray();
        }

        public static byte[] StatusQuery() {
            return ControlCommand("st", new byte[] { 1 });
        }

        public static byte[] EepromByteRead(byte sessionA, byte sessionB,
            ushort address) {
            byte[] payload = { sessionA, sessionB, 0x41, 0xbe, 0xa0, 0x00,
                0x00 };
            // The address replaces the last two bytes, low byte first; address 0x001C gives 0x1C,
            // 0x00.
            payload[5] = (byte)address;
            payload[6] = (byte)(address >> 8);
            return ControlCommand("||", payload);
        }

        public static byte ParseEepromByteRead(string response,
            ushort expectedAddress) {
            Match match = Regex.Match(response ?? "",
                @"\A@BDC PS\r\nEE:([0-9A-Fa-f]{4})([0-9A-Fa-f]{2});\x0c\x00*\z");
            ushort address = match.Success ? ushort.Parse(match.Groups[1].Value,
                NumberStyles.HexNumber) : (ushort)0;
            if (!match.Success || address != expectedAddress)
                throw new FormatException(
                    "Адрес или формат ответа EEPROM не соответствует запросу");
            return byte.Parse(match.Groups[2].Value, NumberStyles.HexNumber);
        }

        public static byte[] FactoryCommand(byte sessionA, byte sessionB,
            byte[] opcode, byte[] payload) {
            if (opcode == null || opcode.Length != 3)
                throw new ArgumentException(
                    "Код заводской команды состоит из трёх байт");
            if (payload == null || payload.Length > 65530)
                throw new ArgumentOutOfRangeException("payload");
            // The length counts the two session bytes, the three opcode bytes and the payload, so
            // a one-byte payload gives 6.
            int length = payload.Length + 5;
            byte[] prefix = { 0x1b, 0x7c, 0, (byte)length,
                (byte)(length >> 8), sessionA, sessionB };
            return prefix.Concat(opcode).Concat(payload).ToArray();
        }
    }
}
