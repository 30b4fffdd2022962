using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AlleRel.Protocol;

namespace AlleRel {
    /// <summary>
    /// Paper movement as plain printer data, and the EEPROM byte write of the "||" family.
    /// </summary>
    public static class MaintenancePackets {
        static readonly byte[] Reset = { 0x1b, (byte)'@' };

        /// <summary>Feeds count lines (1–1000) of the loaded sheet.</summary>
        public static byte[] PaperPass(int count) {
            if (count < 1 || count > 1000) throw new ArgumentOutOfRangeException("count", "Допустимо 1–1000 строк");
            return Reset.Concat(Enumerable.Repeat(new byte[] { 13, 10 }, count).SelectMany(b => b)).Concat(Reset).ToArray();
        }

        /// <summary>Feeds count whole sheets (1–100), one form feed each.</summary>
        public static byte[] PaperFeed(int count) {
            if (count < 1 || count > 100) throw new ArgumentOutOfRangeException("count", "Допустимо 1–100 листов");
            return Reset.Concat(Enumerable.Repeat((byte)0x0c, count)).Concat(Reset).ToArray();
        }

        /// <summary>
        /// Like EepromByteRead, with the write opcode 0x42 and its complement, the value and the
        /// model's write key.
        /// </summary>
        public static byte[] WriteByte(ServiceProfile profile, WasteResetProfile reset, int address, byte value) {
            if (address < 0 || address >= profile.MemorySize) throw new ArgumentOutOfRangeException("address");
            byte[] payload = new byte[] { profile.FactoryA, profile.FactoryB, 0x42, 0xbd, 0x21, (byte)address, (byte)(address >> 8), value }.Concat(reset.WriteKey).ToArray();
            return MivolixPackets.ControlCommand("||", payload);
        }

        /// <summary>The printer acknowledges a write with "OK;" in the PS reply family.</summary>
        public static void RequireWriteAck(byte[] reply) {
            string text = Encoding.ASCII.GetString(reply ?? new byte[0]);
            if (!Regex.IsMatch(text, @"\A@BDC PS\r\nOK;\x0c\x00*\z")) throw new FormatException("Принтер не подтвердил запись EEPROM: " + BitConverter.ToString(reply ?? new byte[0]));
        }
    }

    /// <summary>
    /// The EEPROM bytes a waste-counter reset writes, in order: the bytes ServiceProfile.Counters
    /// reads, set to zero.
    /// </summary>
    public sealed class WasteResetProfile {
        public KeyValuePair<int, byte>[] Writes;
        public byte[] WriteKey;

        public static WasteResetProfile Find(string model) {
            var service = ServiceProfile.Find(model);
            if (service == null || service.CounterAddresses.Length == 0) return null;
            // Placeholder key: no project file gives the models' write keys.
            byte[] key = Encoding.ASCII.GetBytes(model + "-KEY");
            return new WasteResetProfile { WriteKey = key, Writes = service.CounterAddresses.Select(a => new KeyValuePair<int, byte>(a, 0)).ToArray() };
        }
    }
}
