/*
 * Builds and splits D4 packets: a six-byte header of host socket, printer socket, big-endian total
 * length, credit and control, followed by the payload. D4Frame encodes and parses one packet.
 * D4StreamDecoder buffers bytes across Feed calls, cuts out complete packets by the header length
 * and hands each to D4Frame.Parse. Complete is called after the last Feed to reject a
 * half-received packet.
 */
using System;
using System.Collections.Generic;

namespace AlleRel.Protocol {
    public sealed class D4Frame {
        public byte HostSocket { get; private set; }
        public byte PrinterSocket { get; private set; }
        public byte Credit { get; private set; }
        public byte Control { get; private set; }
        public byte[] Payload { get; private set; }


        public D4Frame(byte host, byte printer, byte credit, byte control,
            byte[] payload) {
            // 65529 payload bytes plus the six header bytes is the largest total the two-byte
            // length field can hold.
            if (payload == null || payload.Length > 65529)
                throw new ArgumentOutOfRangeException("payload");
            HostSocket = host;
            PrinterSocket = printer;
            Credit = credit;
            Control = control;
            Payload = (byte[])payload.Clone();
        }


        public byte[] Encode() {
            // A two-byte payload gives a length of 8, stored as 0x00, 0x08.
            int length = Payload.Length + 6;
            byte[] bytes = new byte[length];
            bytes[0] = HostSocket;
            bytes[1] = PrinterSocket;
            bytes[2] = (byte)(length >> 8);
            bytes[3] = (byte)length;
            bytes[4] = Credit;
            bytes[5] = Control;
            Buffer.BlockCopy(Payload, 0, bytes, 6, Payload.Length);
            return bytes;
        }


        public static D4Frame Parse(byte[] bytes) {
            // The declared length must equal the whole buffer, header included.
            if (bytes == null || bytes.Length < 6 ||
                ((bytes[2] << 8) | bytes[3]) != bytes.Length)
                throw new FormatException("Некорректная длина пакета D4");
            byte[] payload = new byte[bytes.Length - 6];
            Buffer.BlockCopy(bytes, 6, payload, 0, payload.Length);
            return new D4Frame(bytes[0], bytes[1], bytes[4], bytes[5], payload);
        }
    }


    public sealed class D4StreamDecoder {
        private readonly List<byte> pending = new List<byte>();
        private readonly int maximum;


        public D4StreamDecoder(int maximumFrameLength) {
            if (maximumFrameLength < 6 || maximumFrameLength > 65535)
                throw new ArgumentOutOfRangeException("maximumFrameLength");
            maximum = maximumFrameLength;
        }


        public List<D4Frame> Feed(byte[] bytes) {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            List<D4Frame> frames = new List<D4Frame>();
            foreach (byte value in bytes) {
                pending.Add(value);
                if (pending.Count < 4)
                    continue;
                // The length is readable once four bytes are buffered; a bad value clears the
                // buffer, so the next Feed starts fresh.
                int length = (pending[2] << 8) | pending[3];
                if (length < 6 || length > maximum) {
                    pending.Clear();
                    throw new FormatException("Недопустимая длина D4");
                }
                // Reaching exactly the declared length closes a packet, and the following bytes
                // begin the next one, so one call may return several packets or none.
                if (pending.Count == length) {
                    frames.Add(D4Frame.Parse(pending.ToArray()));
                    pending.Clear();
                }
            }
            return frames;
        }


        public void Complete() {
            if (pending.Count != 0)
                throw new FormatException("Ответ D4 оборвался посреди пакета");
        }
    }
}
