/*
 * Holds per-model service settings and turns them into maintenance packets and waste counter
 * readings. Find maps a model string to a profile, or returns null for an unknown model.
 * CleaningPacket and ChargingPacket look up a one-byte code and wrap it in a factory command with
 * the profile's two session bytes. Counters turns EEPROM bytes read from CounterAddresses into
 * counter objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlleRel.Protocol;

namespace AlleRel {
    public sealed class ServiceProfile {
        public string Model;
        public byte FactoryA;
        public byte FactoryB;
        public int MemorySize;
        public Dictionary<string, byte> Cleaning;
        public byte? Charging;
        public int[] CounterAddresses;
        public static ServiceProfile Find(string model) {
            switch (model) {
                case "L800":
                    return New(model, 0x96, 0x05, 0x0100,
                        new[] { "normal" }, new byte[] { 2 },
                        new[] { 28, 29, 30, 31 }, 0x0e);
                case "L805":
                    return New(model, 0x43, 0x01, 0x0200,
                        new[] { "gentle", "normal", "medium", "strong" },
                        new byte[] { 0, 1, 2, 11 },
                        new[] { 28, 29, 30, 31, 258, 259 }, null);
                case "L130":
                    return New(model, 0x82, 0x02, 0x0200,
                        new[] { "gentle", "normal", "strong" },
                        new byte[] { 0, 1, 2 },
                        new[] { 24, 25, 30 }, 0x0a);
                case "L8050":
                    return New(model, 0x4b, 0x33, 0x0800,
                        new[] { "gentle", "normal", "medium", "strong" },
                        new byte[] { 1, 2, 3, 10 },
                        new int[0], 0xff);
                default:
                    return null;
            }
        }
        private static ServiceProfile New(string model, byte a, byte b,
            int size, string[] modes, byte[] codes, int[] addresses,
            byte? charging) {
            return new ServiceProfile {
                Model = model, FactoryA = a, FactoryB = b,
                MemorySize = size,
                Cleaning = modes.Select((s, i) => new { s, code = codes[i] })
                    .ToDictionary(x => x.s, x => x.code),
                CounterAddresses = addresses,
                Charging = charging
            };
        }
        /// <summary>
        /// data must hold every address the model's formula reads, or the indexer throws; models
        /// without a formula throw at the end.
        /// </summary>
        public object[] Counters(Dictionary<int, byte> data) {
            // Two bytes combine low byte first: 0x10 and 0x02 give 528, which against a maximum of
            // 17650 is 2.99 percent.
            Func<int, int, int> w = (x, y) => data[x] | (data[y] << 8);
            if (Model == "L800") {
                return new object[] { Counter(1, w(28, 29), 17650),
                    Counter(2, w(30, 31), 49200) };
            }
            if (Model == "L805") {
                return new object[] {
                    Counter(1, w(28, 29) + Math.Max((data[258] & 15) - 1, 0)*703, 17572),
                    Counter(2, w(30, 31) + Math.Max((data[259] & 15) - 1, 0)*1900, 47300)
                };
            }
            if (Model == "L130") {
                return new object[] {
                    Counter(1, w(24, 25) + Math.Max(data[30] - 1, 0)*250, 6207)
                };
            }
            throw new InvalidOperationException("Для этой модели нет проверенного профиля счётчиков отработки");
        }
        private static object Counter(int number, int value, int maximum) {
            // The anonymous object carries the counter number, the value, the maximum and the
            // percent rounded to two decimals.
            return new { counter = number, value, maximum,
                percent = Math.Round(value*100.0/maximum, 2) };
        }
        public byte[] CleaningPacket(string mode) {
            byte code;
            // A null mode is looked up as an empty string, so it fails with the same
            // ArgumentException as an unknown mode.
            if (!Cleaning.TryGetValue(mode ?? "", out code))
                throw new ArgumentException("Этот режим прочистки отсутствует у модели");
            return MaintenancePacket(code);
        }
        public byte[] ChargingPacket() {
            if (!Charging.HasValue)
                throw new InvalidOperationException("Для этой модели команда прокачки в профиле PrintHelp отсутствует");
            return MaintenancePacket(Charging.Value);
        }
        private byte[] MaintenancePacket(byte code) {
            // Two bytes come before the factory command, whose opcode is fixed and whose payload
            // is the single code.
            byte[] prefix = { 0x1b, (byte)'@' };
            return prefix.Concat(MivolixPackets.FactoryCommand(
                FactoryA, FactoryB, new byte[] { 0x84, 0x7b, (byte)'B' },
                new byte[] { code })).ToArray();
        }
    }
}
