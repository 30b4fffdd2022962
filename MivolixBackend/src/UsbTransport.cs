/*
 * Sends and receives raw bytes over a Windows USB printer interface opened by its device path. It
 * uses overlapped Win32 reads and writes so each transfer can time out or be cancelled. Transfer
 * makes the single native call; Write repeats it until every byte is accepted, and Read returns
 * one reply of at most 65535 bytes. All calls share the one handle, which Dispose closes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace AlleRel
{
    public sealed class UsbTransport : IPrinterTransport
    {
        readonly SafeFileHandle handle;
        [StructLayout(LayoutKind.Sequential)]
        struct NativeOverlappedData
        {
            public IntPtr Internal, InternalHigh;
            public uint Offset, OffsetHigh;
            public IntPtr Event;
        }
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle Open(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(SafeFileHandle h, IntPtr buffer, uint count, IntPtr returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(SafeFileHandle h, IntPtr buffer, uint count, IntPtr returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetOverlappedResult(SafeFileHandle h, IntPtr overlapped, out uint count, bool wait);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CancelIoEx(SafeFileHandle h, IntPtr overlapped);

        public UsbTransport(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\?\usb#", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Нужен присутствующий USBPRINT-интерфейс");
            const uint readWrite = 0x80000000u | 0x40000000u;
            handle = Open(path, readWrite, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
            // The error code is read before Dispose makes any further native call.
            if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error, "Не удалось открыть USB для сервисного обмена"); }
        }

        int Transfer(byte[] bytes, bool writing, int timeout, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The buffer stays pinned and the OVERLAPPED block stays allocated until finally,
            // because the kernel writes to both while the operation is pending.
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            IntPtr overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlappedData)));
            using (ManualResetEvent completed = new ManualResetEvent(false))
            try
            {
                Marshal.StructureToPtr(new NativeOverlappedData { Event = completed.SafeWaitHandle.DangerousGetHandle() }, overlapped, false);
                bool immediate = writing ? WriteFile(handle, pin.AddrOfPinnedObject(), (uint)bytes.Length, IntPtr.Zero, overlapped) : ReadFile(handle, pin.AddrOfPinnedObject(), (uint)bytes.Length, IntPtr.Zero, overlapped);
                const int errorPending = 997;
                int error = immediate ? 0 : Marshal.GetLastWin32Error();
                if (!immediate && error != errorPending) throw new Win32Exception(error);
                if (!immediate)
                {
                    // WaitAny returns 0 when the event fires, 1 on cancellation and a timeout code
                    // otherwise, so any non-zero state aborts the transfer.
                    int state = WaitHandle.WaitAny(new[] { completed, token.WaitHandle }, timeout);
                    if (state != 0)
                    {
                        // After CancelIoEx, the blocking GetOverlappedResult waits until the
                        // kernel has released the buffer, so finally does not free it too early.
                        // Cancellation is then reported ahead of the timeout.
                        CancelIoEx(handle, overlapped); uint ignored;
                        GetOverlappedResult(handle, overlapped, out ignored, true);
                        token.ThrowIfCancellationRequested();
                        throw new TimeoutException("Таймаут USB " + (writing ? "записи" : "чтения"));
                    }
                }
                // This is reached both for immediate and for signalled completion, and the byte
                // count comes from the OVERLAPPED block.
                uint count; if (!GetOverlappedResult(handle, overlapped, out count, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return checked((int)count);
            }
            finally { Marshal.FreeHGlobal(overlapped); pin.Free(); }
        }
        public void Write(byte[] bytes, int timeout, CancellationToken token)
        {
            for (int offset = 0; offset < bytes.Length; )
            {
                // Each pass sends a copy of the remaining bytes. A zero count throws instead of
                // looping forever.
                int count = Transfer(bytes.Skip(offset).ToArray(), true, timeout, token);
                if (count <= 0) throw new IOException("USB не принял данные");
                offset += count;
            }
        }
        public byte[] Read(int timeout, CancellationToken token)
        {
            // A single read of up to 65535 bytes; only the bytes received are returned, which may
            // be none.
            byte[] buffer = new byte[65535];
            int count = Transfer(buffer, false, timeout, token);
            return buffer.Take(count).ToArray();
        }
        public void Dispose() { handle.Dispose(); }
    }
}
