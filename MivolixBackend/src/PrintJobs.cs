/*
 * Lists the jobs of a Windows print queue through the winspool API, and cancels only this
 * program's own colour test jobs. Read opens a queue handle, sizes and fills a level-2 job buffer
 * with EnumJobs, and maps each native record through ConvertJob and Describe into a PrintJobView.
 * CancelTest opens the queue with an access request and re-reads the jobs on that same handle. It
 * checks the chosen job with RequireOwnTest and only then issues SetJob on it. Test jobs are
 * recognised purely by document name, in the forms built by TestName and LegacyTestName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AlleRel
{
    /// <summary>
    /// Flat snapshot of one spooler job. Text turns absent strings into empty ones, and SubmittedAt
    /// stays null when the native submit time cannot form a valid date.
    /// </summary>
    public sealed class PrintJobView
    {
        public uint Id, RawStatus, Bytes, TotalPages, PagesPrinted;
        public string Document, Owner, Machine, DataType, Processor, Status, SubmittedAt;
        /// <summary>
        /// Computed from Document on every read, so it follows the same name rule as IsServiceTest
        /// and is never stored.
        /// </summary>
        public bool CanCancelTest { get { return PrintJobs.IsServiceTest(Document); } }
    }

    public sealed class PrintJobs : IPrintJobs
    {
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool Open(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        internal static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumJobs(IntPtr printer, uint first, uint count, uint level,
            IntPtr data, uint capacity, out uint needed, out uint returned);
        [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetJob(IntPtr printer, uint id, uint level, IntPtr data, uint command);
        public const string LegacyTestName = "AlleRel — цветовой тест";
        /// <summary>
        /// Operation is inserted verbatim; IsServiceTest only recognises the result when operation
        /// is exactly 32 lowercase hex digits.
        /// </summary>
        public static string TestName(string operation) { return "AlleRel — цветовой тест [" + operation + "]"; }
        public static bool IsServiceTest(string name)
        {
            // Accepts the fixed legacy name or the bracketed form, anchored at both ends. A null
            // name becomes an empty string, which matches neither, so it yields false.
            return name == LegacyTestName || Regex.IsMatch(name ?? "", "\\AAlleRel — цветовой тест \\[[0-9a-f]{32}\\]\\z");
        }

        /// <summary>
        /// Throws before calling winspool when no queue name is given. On success the caller owns
        /// the returned handle and must pass it to ClosePrinter.
        /// </summary>
        internal static IntPtr OpenQueue(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Не выбрана очередь Windows");
            IntPtr printer;
            if (!Open(name, out printer, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось открыть очередь «" + name + "»");
            return printer;
        }

        /// <summary>
        /// Zero pointers, which the spooler uses for absent strings, become empty text instead of
        /// null.
        /// </summary>
        internal static string Text(IntPtr p) { return p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p); }

        internal static PrintJobView ConvertJob(JobInfo2 j)
        {
            // The native submit time is taken as UTC and rendered as a local round-trip ISO 8601
            // string. A zero or otherwise invalid date throws inside the constructor, is caught,
            // and leaves SubmittedAt null.
            string submitted = null;
            try {
                submitted = new DateTimeOffset(j.Submitted.Year, j.Submitted.Month, j.Submitted.Day,
                    j.Submitted.Hour, j.Submitted.Minute, j.Submitted.Second, TimeSpan.Zero).ToLocalTime().ToString("o");
            } catch (ArgumentOutOfRangeException) { }
            // Status prefers the spooler's own status text and only falls back to decoding the
            // RawStatus bits in Describe.
            return new PrintJobView { Id = j.JobId, Document = Text(j.Document), Owner = Text(j.User), Machine = Text(j.Machine), DataType = Text(j.Datatype), Processor = Text(j.Processor), RawStatus = j.Status,
                Status = Describe(j.Status, Text(j.StatusText)), Bytes = j.Size, TotalPages = j.TotalPages, PagesPrinted = j.PagesPrinted, SubmittedAt = submitted }; }

        public PrintJobView[] Read(string queue)
        {
            IntPtr printer = OpenQueue(queue);
            // The handle is closed even when enumeration throws.
            try { return Read(printer); }
            finally { ClosePrinter(printer); }
        }

        private static PrintJobView[] Read(IntPtr printer)
        {
            // EnumJobs is called twice: a sizing call with no buffer, then a fill call. If jobs
            // arrive between the two calls, the fill call reports a too-small buffer again (code
            // 122). The loop then resizes and retries, giving up after three attempts.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                uint needed, returned;
                // With no buffer, the call is expected to fail with code 122 while setting needed;
                // any other failure code is an error. Jobs 0 to 999 are requested at level 2.
                if (!EnumJobs(printer, 0, 1000, 2, IntPtr.Zero, 0, out needed, out returned))
                {
                    int code = Marshal.GetLastWin32Error();
                    if (code != 122) throw new Win32Exception(code, "Не удалось прочитать задания печати");
                }
                // A needed size of zero means the queue has no jobs, so nothing is allocated.
                if (needed == 0) return new PrintJobView[0];
                // Caps the allocation at 32 MiB, so an oversized size report cannot trigger a huge
                // allocation.
                if (needed > 32 * 1024 * 1024u) throw new InvalidOperationException("Слишком большой ответ очереди печати");
                uint capacity = needed; IntPtr data = Marshal.AllocHGlobal(checked((int)capacity));
                try
                {
                    if (!EnumJobs(printer, 0, 1000, 2, data, capacity, out needed, out returned))
                    {
                        int code = Marshal.GetLastWin32Error();
                        // The queue grew after sizing. The finally block frees this buffer and the
                        // next attempt sizes again.
                        if (code == 122) continue;
                        throw new Win32Exception(code, "Не удалось получить задания печати");
                    }
                    int stride = Marshal.SizeOf(typeof(JobInfo2));
                    // Rejects a record count that would not fit in the buffer before any struct is
                    // read from it. The product is computed in ulong, so it cannot overflow.
                    if ((ulong)returned * (ulong)stride > capacity) throw new FormatException("Неверная длина JOB_INFO_2");
                    // Record i starts at data plus i times the managed size of JobInfo2. ToArray
                    // forces every conversion, including the string copies in Text, before the
                    // finally block frees data.
                    return Enumerable.Range(0, checked((int)returned)).Select(i => ConvertJob((JobInfo2)Marshal.PtrToStructure(IntPtr.Add(data, i * stride), typeof(JobInfo2)))).ToArray();
                }
                finally { Marshal.FreeHGlobal(data); }
            }
            throw new InvalidOperationException("Очередь меняется: повторите чтение заданий");
        }

        // Перед отменой задание заново ищется в очереди по идентификатору и
        // проверяется, что это выбранный цветовой тест.
        public void CancelTest(string queue, uint id, string expectedDocument)
        {
            // The defaults block carries the access mask requested for the handle. It lives in
            // unmanaged memory only for the duration of the Open call and is freed right after.
            PrinterDefaults defaults = new PrinterDefaults { Access = 0x000c };
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PrinterDefaults)));
            IntPtr printer;
            try { Marshal.StructureToPtr(defaults, pointer, false); if (!Open(queue, out printer, pointer)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Нет прав отмены тестового задания"); }
            finally { Marshal.FreeHGlobal(pointer); }
            try
            {
                PrintJobView[] jobs = Read(printer);
                // SingleOrDefault throws if two jobs share the id. A missing id means the job is
                // gone since the list was shown.
                PrintJobView job = jobs.SingleOrDefault(j => j.Id == id);
                if (job == null) throw new InvalidOperationException("Задание уже исчезло из очереди. Обновите список.");
                RequireOwnTest(job, expectedDocument);
                // Runs only after RequireOwnTest passes, on the same handle used for the re-read;
                // command 5 is sent at level 0 with no job data.
                if (!SetJob(printer, id, 0, IntPtr.Zero, 5)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось отменить тестовое задание");
            }
            finally { ClosePrinter(printer); }
        }

        public static void RequireOwnTest(PrintJobView job, string expectedDocument)
        {
            // Both conditions must hold: the name has a test-job form, and it equals the exact
            // name the caller selected. This keeps one test job from being cancelled in place of
            // another.
            if (!job.CanCancelTest || job.Document != expectedDocument)
                throw new InvalidOperationException("Можно отменить только выбранный цветовой тест AlleRel. Другие документы не изменяются.");
        }

        public static string Describe(uint status, string text)
        {
            // Non-empty spooler text wins over the bit flags.
            if (!string.IsNullOrEmpty(text)) return text;
            var names = new Dictionary<uint, string> {
                {1,"Приостановлено"},{2,"Ошибка"},{4,"Удаляется"},{8,"Приём в очередь"},{16,"Печать"},
                {32,"Принтер недоступен"},{64,"Нет бумаги"},{128,"Напечатано по данным Windows"},{256,"Удалено"},
                {512,"Заблокировано драйвером"},{1024,"Требуется вмешательство"},{2048,"Перезапуск задания"},
                {4096,"Передано принтеру; выход листа не подтверждён"},{8192,"Сохранено в очереди"},{16384,"Локальное преобразование"}
            };
            // Status is a bit set, and each known flag that is set contributes its name. For
            // example, 0x18 gives the names for 8 and 16 joined by a comma. Bits outside the table
            // are dropped whenever at least one known bit is present.
            string[] known = names.Where(x => (status & x.Key) != 0).Select(x => x.Value).ToArray();
            if (known.Length > 0) return string.Join(", ", known);
            // When only unknown bits are set, e.g. 0x8000, the raw hex is shown; zero means no
            // flag at all.
            if (status != 0) return "Статус 0x" + status.ToString("X");
            return "Ожидает обработки очередью";
        }

        /// <summary>
        /// Field order and types mirror the native level-2 job record, because PtrToStructure
        /// copies it field by field. Reordering or retyping a field shifts every later offset and
        /// the stride used in Read.
        /// </summary>
        internal struct JobInfo2
        {
            public uint JobId; public IntPtr Printer, Machine, User, Document, Notify, Datatype, Processor, Parameters, Driver, DevMode, StatusText; public IntPtr Security;
            public uint Status, Priority, Position, StartTime, UntilTime, TotalPages, Size; public SystemTime Submitted; public uint Time, PagesPrinted;
        }
        private struct PrinterDefaults { public IntPtr Datatype, DevMode; public uint Access; }
        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout; ConvertJob ignores DayOfWeek and Milliseconds.
        /// </summary>
        internal struct SystemTime { public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; }
    }
}
