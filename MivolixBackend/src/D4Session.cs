/*
 * Drives a printer over a USB transport in IEEE 1284.4 packet mode. Start must run first. It
 * writes the mode switch, runs Init on socket 0, and then for each service looks up a socket,
 * opens a channel and grants the printer credit. Query and SendMessage split data into packets
 * through Send. Every wait goes through Receive, which decodes the byte stream and routes each
 * frame to either the transaction queue or a channel's own queue. Credit counters on both sides
 * gate every packet, and Remaining turns one overall time budget into the timeout of each read and
 * write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlleRel.Protocol;

namespace AlleRel {
    /// <summary>
    /// An IEEE 1284.4 session over the USB transport: the transaction channel (socket 0) opens a
    /// channel for the control service and for MIVOLIX-DATA, each with its own credit.
    /// </summary>
    public sealed class D4Session : IDisposable {
        /// <summary>Switches the printer from plain data into 1284.4 packet mode.</summary>
        static readonly byte[] EnterPacketMode = Encoding.ASCII.GetBytes("\0\0\0\x1b\x01@EJL 1284.4\n@EJL\n@EJL\n");
        const string ControlService = "MIVOLIX-CTRL", DataService = "MIVOLIX-DATA";
        const byte Init = 0x00, OpenChannel = 0x01, CloseChannel = 0x02, Credit = 0x03, CreditRequest = 0x04, Exit = 0x08, GetSocketId = 0x09;
        const byte Revision = 0x10, EndOfMessage = 0x02;
        /// <summary>
        /// The two size bytes make 0x0200, so the channel asks for 512-byte packets in each
        /// direction. GrantedCredit is the amount used for the open, every credit grant and every
        /// credit request.
        /// </summary>
        const byte PacketHigh = 0x02, PacketLow = 0x00, GrantedCredit = 8;

        /// <summary>
        /// Per-channel state. PacketSize includes the 6 bytes that Send reserves per packet.
        /// HostCredit is how many packets the host may still send, and PrinterCredit is how many
        /// the printer may still send. Received holds frames that Receive routed here until Next
        /// takes them.
        /// </summary>
        sealed class Channel { public byte Socket; public int PacketSize; public int HostCredit; public int PrinterCredit; public readonly Queue<D4Frame> Received = new Queue<D4Frame>(); }

        readonly IPrinterTransport transport;
        readonly Action<string, byte[]> trace;
        readonly CancellationToken token;
        readonly int totalTimeout;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly D4StreamDecoder decoder = new D4StreamDecoder(65535);
        readonly Queue<D4Frame> transactions = new Queue<D4Frame>();
        readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();
        /// <summary>
        /// Socket 0 starts with one credit. Each Transact spends one, and each reply frame adds
        /// whatever credit it carries, so a reply without credit makes the next Transact throw.
        /// </summary>
        int transactionCredit = 1;
        bool disposed;

        public D4Session(IPrinterTransport transport, Action<string, byte[]> trace, CancellationToken token, int totalTimeout) {
            this.transport = transport; this.trace = trace ?? ((s, b) => { }); this.token = token; this.totalTimeout = totalTimeout;
        }

        /// <summary>
        /// Must run once before Query, SendMessage or Complete. A short or refused reply throws,
        /// and any channels opened before it stay in the dictionary.
        /// </summary>
        public void Start() {
            WriteRaw(EnterPacketMode);
            var init = Transact(Init, new[] { Revision });
            // Transact returns the reply with the command in byte 0 and the result code in byte 1,
            // so the returned data starts at byte 2 here and below.
            if (init.Length < 3 || init[2] != Revision) throw new IOException("Принтер не подтвердил ревизию IEEE 1284.4");
            foreach (var service in new[] { ControlService, DataService }) {
                var socket = Transact(GetSocketId, Encoding.ASCII.GetBytes(service));
                if (socket.Length < 3) throw new IOException("Нет номера сокета для " + service);
                byte id = socket[2];
                var open = Transact(OpenChannel, new byte[] { id, id, PacketHigh, PacketLow, PacketHigh, PacketLow, 0, GrantedCredit });
                if (open.Length < 12) throw new IOException("Неполный ответ OpenChannel для " + service);
                // Bytes 4–5 and 10–11 of the reply are read big-endian; for example, 0x02 then
                // 0x00 gives a packet size of 512.
                var channel = new Channel { Socket = id, PacketSize = (open[4] << 8) | open[5], HostCredit = (open[10] << 8) | open[11] };
                // A size of 6 or less would leave Send no room for payload.
                if (channel.PacketSize <= 6) throw new IOException("Недопустимый размер пакета канала " + service);
                channels[service] = channel;
                // Gives the printer its first credit so it can answer on this channel.
                Grant(channel);
            }
        }

        /// <summary>Sends a command on the control channel and returns the whole reply.</summary>
        public byte[] Query(byte[] command) {
            var channel = OpenedChannel(ControlService);
            trace("d4.query", command);
            Send(channel, command);
            var reply = new MemoryStream();
            while (true) {
                // The printer cannot send a reply packet without credit, so credit is topped up
                // before each wait once it runs out.
                if (channel.PrinterCredit == 0) Grant(channel);
                var frame = Next(channel);
                reply.Write(frame.Payload, 0, frame.Payload.Length);
                // Payloads are appended until a frame carries the EndOfMessage bit, so a
                // multi-packet reply comes back as one array.
                if ((frame.Control & EndOfMessage) != 0) break;
            }
            var bytes = reply.ToArray();
            trace("d4.reply", bytes);
            return bytes;
        }

        public void SendMessage(string service, byte[] data) { Send(OpenedChannel(service), data); }

        /// <summary>Closes the channels and leaves 1284.4 mode; any refusal throws.</summary>
        public void Complete() {
            // ToArray copies the channel list so the dictionary can be cleared after the loop.
            // Each close names the socket on both sides, as it was opened.
            foreach (var channel in channels.Values.ToArray()) Transact(CloseChannel, new[] { channel.Socket, channel.Socket });
            channels.Clear();
            Transact(Exit, new byte[0]);
        }

        /// <summary>
        /// Only the transport is released, and only once. Leaving packet mode is up to the caller,
        /// through Complete.
        /// </summary>
        public void Dispose() { if (!disposed) { disposed = true; transport.Dispose(); } }

        Channel OpenedChannel(string service) {
            Channel channel;
            if (!channels.TryGetValue(service, out channel)) throw new InvalidOperationException("Канал " + service + " не открыт");
            return channel;
        }

        /// <summary>Packets within the channel's size, one credit each; EndOfMessage marks the last.</summary>
        void Send(Channel channel, byte[] data) {
            // Payload per packet: a 512-byte packet size gives 506 bytes, so a 1200-byte message
            // goes out as 506, 506 and 188, with the last one marked EndOfMessage.
            int size = channel.PacketSize - 6;
            // The offset == 0 test lets empty data still go out as one zero-length EndOfMessage
            // packet; the break below then ends the loop.
            for (int offset = 0; offset == 0 || offset < data.Length; ) {
                if (channel.HostCredit == 0) {
                    // When out of credit, the host asks for more on socket 0 and adds bytes 4–5 of
                    // the reply. A grant of zero throws rather than waiting.
                    var granted = Transact(CreditRequest, new byte[] { channel.Socket, channel.Socket, 0, GrantedCredit });
                    channel.HostCredit += granted.Length >= 6 ? (granted[4] << 8) | granted[5] : 0;
                    if (channel.HostCredit == 0) throw new IOException("Принтер не выдал кредит для передачи");
                }
                int length = Math.Min(size, data.Length - offset);
                var payload = new byte[length]; Buffer.BlockCopy(data, offset, payload, 0, length);
                offset += length;
                // Credit for the printer rides on data packets. While the printer holds fewer than
                // 2, it is topped back up to GrantedCredit (1 gives a grant of 7); otherwise 0 is
                // sent.
                byte grant = (byte)(channel.PrinterCredit < 2 ? GrantedCredit - channel.PrinterCredit : 0);
                channel.PrinterCredit += grant;
                channel.HostCredit--;
                WriteFrame(new D4Frame(channel.Socket, channel.Socket, grant, offset >= data.Length ? EndOfMessage : (byte)0, payload));
                if (length == 0) break;
            }
        }

        /// <summary>One command on socket 0 and its reply; a non-zero result code throws.</summary>
        byte[] Transact(byte command, byte[] parameters) {
            // Only one command can be outstanding, because credit comes back only with a reply
            // frame routed by Receive.
            if (transactionCredit == 0) throw new IOException("Нет кредита канала транзакций IEEE 1284.4");
            transactionCredit--;
            // A socket 0 frame carries one credit for the reply, and its payload is the command
            // byte followed by the parameters.
            WriteFrame(new D4Frame(0, 0, 1, 0, new[] { command }.Concat(parameters).ToArray()));
            while (true) {
                while (transactions.Count == 0) Receive();
                var reply = transactions.Dequeue().Payload;
                // A reply is recognised by its command with the high bit set; other transaction
                // frames are dropped.
                if (reply.Length == 0 || reply[0] != (command | 0x80)) continue;
                // Byte 1 is the result code. Zero means success; any other value, or a missing
                // byte, throws with the command and code in the message.
                if (reply.Length < 2 || reply[1] != 0) throw new IOException("Принтер отклонил команду IEEE 1284.4 0x" + command.ToString("X2") + (reply.Length < 2 ? "" : ", код 0x" + reply[1].ToString("X2")));
                return reply;
            }
        }

        /// <summary>Gives the printer credit for its packets on a channel.</summary>
        void Grant(Channel channel) {
            // PrinterCredit is set rather than added to, so it becomes GrantedCredit whatever was
            // left.
            Transact(Credit, new byte[] { channel.Socket, channel.Socket, 0, GrantedCredit });
            channel.PrinterCredit = GrantedCredit;
        }

        D4Frame Next(Channel channel) {
            while (channel.Received.Count == 0) Receive();
            return channel.Received.Dequeue();
        }

        void Receive() {
            byte[] bytes = transport.Read(Remaining(), token);
            // An empty read waits 5 ms. Cancellation throws; otherwise the caller's loop reads
            // again, and Remaining ends the wait at the session deadline.
            if (bytes.Length == 0) { if (token.WaitHandle.WaitOne(5)) token.ThrowIfCancellationRequested(); return; }
            trace("usb.read", bytes);
            foreach (var frame in decoder.Feed(bytes)) {
                // Frames with socket 0 on both sides are transaction replies, and their credit
                // goes to transactionCredit.
                if (frame.HostSocket == 0 && frame.PrinterSocket == 0) { transactionCredit += frame.Credit; transactions.Enqueue(frame); continue; }
                // Channels are found by host socket only.
                var channel = channels.Values.FirstOrDefault(c => c.Socket == frame.HostSocket);
                if (channel == null) throw new FormatException("Пакет IEEE 1284.4 для неоткрытого сокета " + frame.HostSocket);
                // Each packet from the printer spends one of its credits, and any credit the
                // packet carries adds to what the host may send.
                if (channel.PrinterCredit == 0) throw new IOException("Принтер передал пакет без кредита");
                channel.PrinterCredit--;
                channel.HostCredit += frame.Credit;
                channel.Received.Enqueue(frame);
            }
        }

        void WriteFrame(D4Frame frame) { WriteRaw(frame.Encode()); }

        void WriteRaw(byte[] bytes) {
            trace("usb.write", bytes);
            transport.Write(bytes, Remaining(), token);
        }

        /// <summary>
        /// Returns the milliseconds left of totalTimeout since construction, and is checked before
        /// every read and write. Cancellation or an expired budget throws instead of returning zero
        /// or less.
        /// </summary>
        int Remaining() {
            token.ThrowIfCancellationRequested();
            long left = totalTimeout - clock.ElapsedMilliseconds;
            if (left <= 0) throw new TimeoutException("Время сеанса USB/D4 истекло");
            return (int)left;
        }
    }
}
