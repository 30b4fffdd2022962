/*
 * Prints a one-page colour test through the queue's own driver using GDI. Print opens the queue
 * and gets a DEVMODE from DevMode: the printer's shared settings if it has them, otherwise the
 * driver's current ones, forced to portrait, one copy, colour and single-sided. It then creates a
 * device context from that DEVMODE, starts a document and draws the page with DrawPage. The job id
 * from StartDoc goes to a callback before drawing and is also returned. Handles, the DEVMODE
 * buffer and the abort delegate are released or kept alive in Print's finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlleRel {
    // raw pages through the installed GDI print-path driver
    public sealed class NativeColourPrinter : IColourPrinter {
        /// <summary>
        /// Called by GDI while spooling; returning false makes GDI abort the job.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate bool AbortProcedure(IntPtr dc, int error);
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetPrinter(IntPtr printer, uint level, IntPtr data, uint capacity, out uint needed);
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int DocumentProperties(IntPtr window, IntPtr printer, string queue, IntPtr output, IntPtr input, uint mode);
        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateDC(string driver, string device, string output, IntPtr devmode);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DocInfo {
            public int Size;
            public string Name, Output, Datatype;
            public uint Type;
        }
        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern int StartDoc(IntPtr dc, ref DocInfo info);
        [DllImport("gdi32.dll", SetLastError = true)] static extern int StartPage(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)] static extern int EndPage(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)] static extern int EndDoc(IntPtr dc);
        [DllImport("gdi32.dll")] static extern int AbortDoc(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)] static extern int SetAbortProc(IntPtr dc, AbortProcedure abort);
        [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("gdi32.dll")] static extern int SetMapMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")] static extern bool SetWindowExtEx(IntPtr dc, int x, int y, IntPtr old);
        [DllImport("gdi32.dll")] static extern bool SetViewportExtEx(IntPtr dc, int x, int y, IntPtr old);
        [DllImport("gdi32.dll")] static extern int SetBkMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFont(int height, int width, int angle, int orientation, int weight, uint italic, uint underline, uint strike, uint charset, uint output, uint clip, uint quality, uint pitch, string face);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(uint color);
        [DllImport("gdi32.dll")] static extern bool Rectangle(IntPtr dc, int x, int y, int right, int bottom);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern bool TextOut(IntPtr dc, int x, int y, string text, int length);
        [DllImport("gdi32.dll")] static extern bool MoveToEx(IntPtr dc, int x, int y, IntPtr old);
        [DllImport("gdi32.dll")] static extern bool LineTo(IntPtr dc, int x, int y);
        /// <summary>
        /// Turns a false result into a Win32Exception that carries the last Win32 error and the
        /// stage name.
        /// </summary>
        static void Require(bool ok, string stage) {
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(), "Цветовой тест: " + stage);
        }
        /// <summary>
        /// Edits a DEVMODEW image in place at its fixed offsets: dmSize at 68, dmDriverExtra at 70,
        /// dmFields at 72, then orientation 76, copies 86, colour 92 and duplex 94. The buffer must
        /// cover both declared parts; for example, dmSize 220 with dmDriverExtra 1000 needs at
        /// least 1220 bytes.
        /// </summary>
        internal static void ConfigurePage(byte[] mode) {
            const short portrait = 1, oneCopy = 1, colour = 2, singleSided = 1;
            const uint fields = 0x1901; // orientation, copies, colour, duplex
            if (mode.Length < 96 || BitConverter.ToUInt16(mode, 68) < 96 ||
                    BitConverter.ToUInt16(mode, 68) + BitConverter.ToUInt16(mode, 70) > mode.Length)
                throw new FormatException("Некорректный DEVMODE драйвера");
            // Existing field bits are kept, and the four new bits are OR-ed in.
            Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToUInt32(mode, 72) | fields), 0, mode, 72, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(portrait), 0, mode, 76, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(oneCopy), 0, mode, 86, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(colour), 0, mode, 92, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(singleSided), 0, mode, 94, 2);
        }
        /// <summary>
        /// Returns an unmanaged buffer that the caller must free with FreeHGlobal; if anything here
        /// fails, the buffer is freed before the exception leaves.
        /// </summary>
        static IntPtr DevMode(IntPtr printer, string queue) {
            const uint get = 2, set = 10, doc = 8;
            // Mode 0 only returns the full size, public part plus driver extra.
            int size = DocumentProperties(IntPtr.Zero, printer, queue, IntPtr.Zero, IntPtr.Zero, 0);
            if (size < 96 || size > 16 * 1024 * 1024)
                throw new InvalidOperationException("Драйвер не предоставил DEVMODE");
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try {
                byte[] mode = new byte[size];
                bool sharedMode = false;
                uint needed;
                // This first call has no buffer and only learns the PRINTER_INFO_8 size, so error
                // 122 (insufficient buffer) is the expected failure.
                if (!GetPrinter(printer, 8, IntPtr.Zero, 0, out needed) && Marshal.GetLastWin32Error() != 122)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось получить общие настройки драйвера");
                if (needed < (uint)IntPtr.Size || needed > 32 * 1024 * 1024)
                    throw new FormatException("Неверная длина PRINTER_INFO_8");
                IntPtr shared = Marshal.AllocHGlobal(checked((int)needed));
                try {
                    if (!GetPrinter(printer, 8, shared, needed, out needed))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось прочитать общие настройки драйвера");
                    // PRINTER_INFO_8 holds only the global DEVMODE pointer, and that DEVMODE lies
                    // inside the same returned block, so its offset is checked against needed
                    // before any read.
                    IntPtr sharedModePointer = Marshal.ReadIntPtr(shared);
                    if (sharedModePointer != IntPtr.Zero) {
                        long offset = sharedModePointer.ToInt64() - shared.ToInt64();
                        if (offset < 0 || offset + 72 > needed)
                            throw new FormatException("Неверный указатель общего DEVMODE");
                        // The copy length is dmSize plus dmDriverExtra and may not exceed the size
                        // from DocumentProperties; any bytes beyond it stay zero.
                        int bytes = (ushort)Marshal.ReadInt16(sharedModePointer, 68) + (ushort)Marshal.ReadInt16(sharedModePointer, 70);
                        if (bytes < 96 || bytes > size || offset + bytes > needed)
                            throw new FormatException("Неверный размер общего DEVMODE");
                        Marshal.Copy(sharedModePointer, mode, 0, bytes);
                        sharedMode = true;
                    }
                } finally { Marshal.FreeHGlobal(shared); }
                // With no shared DEVMODE, the driver's own settings are read instead; 1 means
                // success.
                if (!sharedMode) {
                    Require(DocumentProperties(IntPtr.Zero, printer, queue, buffer, IntPtr.Zero, get) == 1, "чтение настроек драйвера");
                    Marshal.Copy(buffer, mode, 0, size);
                }
                ConfigurePage(mode);
                Marshal.Copy(mode, 0, buffer, size);
                // set | doc is 10, the in-buffer and out-buffer flags, so the driver merges the
                // edited values and writes its own result back into the same buffer.
                Require(DocumentProperties(IntPtr.Zero, printer, queue, buffer, buffer, set | doc) == 1, "проверка настроек драйвера");
                return buffer;
            } catch {
                Marshal.FreeHGlobal(buffer);
                throw;
            }
        }
        public uint Print(string queue, string document, CancellationToken cancellation, Action<uint> created) {
            cancellation.ThrowIfCancellationRequested();
            IntPtr printer = PrintJobs.OpenQueue(queue), mode = IntPtr.Zero, dc = IntPtr.Zero;
            var timer = Stopwatch.StartNew();
            // The job is abandoned once cancellation is requested or 60 seconds have passed since
            // Print began.
            AbortProcedure abort = (IntPtr abortedDc, int error) =>
                !cancellation.IsCancellationRequested && timer.ElapsedMilliseconds < 60000;
            bool open = false;
            try {
                mode = DevMode(printer, queue);
                dc = CreateDC("WINSPOOL", queue, null, mode);
                Require(dc != IntPtr.Zero, "создание контекста драйвера");
                Require(SetAbortProc(dc, abort) > 0, "установка отмены");
                var info = new DocInfo { Size = Marshal.SizeOf(typeof(DocInfo)), Name = document, Datatype = "RAW" };
                cancellation.ThrowIfCancellationRequested();
                int jobId = StartDoc(dc, ref info);
                Require(jobId > 0, "StartDoc");
                // If anything before EndDoc throws, finally calls AbortDoc on the started job.
                open = true;
                // The job id reaches the caller before the page is drawn.
                created((uint)jobId);
                Require(StartPage(dc) > 0, "StartPage");
                cancellation.ThrowIfCancellationRequested();
                DrawPage(dc, GetDeviceCaps(dc, 8), GetDeviceCaps(dc, 10), queue); // HORZRES/VERTRES
                Require(EndPage(dc) > 0, "EndPage");
                cancellation.ThrowIfCancellationRequested();
                Require(EndDoc(dc) > 0, "EndDoc");
                open = false;
                return (uint)jobId;
            } finally {
                if (open && dc != IntPtr.Zero) AbortDoc(dc);
                if (dc != IntPtr.Zero) DeleteDC(dc);
                if (mode != IntPtr.Zero) Marshal.FreeHGlobal(mode);
                PrintJobs.ClosePrinter(printer);
                // Keeps the abort delegate alive until here, because native code holds only a
                // function pointer to it.
                GC.KeepAlive(abort);
            }
        }
        /// <summary>
        /// Maps a 1000 by 1400 logical page onto the printable area. For a 4800 by 6600 pixel area,
        /// one unit is 4.8 pixels across and about 4.7 down. Areas under 100 pixels in either
        /// direction are refused.
        /// </summary>
        internal static void DrawPage(IntPtr dc, int width, int height, string queue) {
            const int anisotropic = 8, transparent = 1;
            if (width < 100 || height < 100) throw new InvalidOperationException("Недоступна печатная область страницы");
            Require(SetMapMode(dc, anisotropic) != 0 && SetWindowExtEx(dc, 1000, 1400, IntPtr.Zero) &&
                SetViewportExtEx(dc, width, height, IntPtr.Zero), "масштаб страницы");
            SetBkMode(dc, transparent);
            IntPtr font = CreateFont(28, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0, "Arial");
            Require(font != IntPtr.Zero, "создание шрифта");
            IntPtr oldFont = SelectObject(dc, font);
            try {
                Label(dc, 60, 60, "AlleRel - Colour test");
                Label(dc, 60, 110, queue);
                Label(dc, 60, 160, DateTimeOffset.Now.ToString("o"));
                // Values are COLORREF 0x00BBGGRR, so 0x00ffff00 is full blue plus green, which
                // matches Cyan at the same index in names.
                uint[] colours = { 0x00ffff00, 0x00ff00ff, 0x0000ffff, 0x00000000, 0x000000ff, 0x0000ff00, 0x00ff0000, 0x00808080 };
                string[] names = { "Cyan", "Magenta", "Yellow", "Black", "Red", "Green", "Blue", "Gray" };
                for (int i = 0; i < colours.Length; i++) {
                    IntPtr brush = CreateSolidBrush(colours[i]);
                    Require(brush != IntPtr.Zero, "создание цветовой полосы");
                    IntPtr oldBrush = SelectObject(dc, brush);
                    // Bars are 60 units tall and 90 apart: the first spans 240 to 300 and the
                    // eighth 870 to 930, each with its name at x 770.
                    try { Require(Rectangle(dc, 60, 240 + i * 90, 740, 300 + i * 90), "печать цветовой полосы"); }
                    finally { SelectObject(dc, oldBrush); DeleteObject(brush); }
                    Label(dc, 770, 250 + i * 90, names[i]);
                }
                for (int i = 0; i < 70; i++) Require(MoveToEx(dc, 60 + i * 10, 1050, IntPtr.Zero) && LineTo(dc, 60 + i * 10, 1140), "печать линий");
            } finally { SelectObject(dc, oldFont); DeleteObject(font); }
        }
        static void Label(IntPtr dc, int x, int y, string text) {
            Require(TextOut(dc, x, y, text, text.Length), "печать текста");
        }
    }
}
