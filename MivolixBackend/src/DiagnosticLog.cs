/*
 * Appends diagnostic events as JSON lines to a per-day file, and reads the log folder back either
 * as plain text tails or, through Journal, as parsed, filtered and paged entries. Write serialises
 * the event together with its operation context and appends it under a lock shared by all
 * instances. Readers open files with sharing that tolerates that writer and deletion. Files orders
 * files oldest first, and Tail, DebugBundle and Journal all rely on that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace AlleRel {
    /// <summary>
    /// One JSON line per event in backend-yyyy-MM-dd.jsonl of the log folder, beside the audit
    /// files of the launcher and the updater.
    /// </summary>
    public sealed class DiagnosticLog {
        /// <summary>
        /// The lock is static, so two DiagnosticLog objects on one folder still write their lines
        /// one at a time.
        /// </summary>
        static readonly object sync = new object();
        public string DirectoryPath { get; private set; }
        public DiagnosticLog(string directory) { DirectoryPath = Path.GetFullPath(directory); Directory.CreateDirectory(DirectoryPath); }
        /// <summary>
        /// A new serializer is made per call, with the length limit lifted so large details are not
        /// rejected for size.
        /// </summary>
        static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; } }

        /// <summary>An IOException is let through; the caller decides whether it matters.</summary>
        public void Write(ActionContext context, string action, string stage, object details) {
            // A null context still logs, using the default ActionContext values.
            context = context ?? new ActionContext();
            string line = Json.Serialize(new {
                time = DateTimeOffset.Now.ToString("o"), version = Program.Version, operationId = context.Id, source = context.Source, ip = context.Ip,
                category = context.Category, device = context.Device, operation = context.Operation, actionName = context.ActionName,
                printerName = context.PrinterName, port = context.Port, model = context.Model, action, stage, details
            });
            // The file name uses the local date at write time, so events after midnight start a
            // new file.
            string path = Path.Combine(DirectoryPath, "backend-" + DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl");
            // Each line opens, appends to and closes the file. UTF-8 without a byte order mark
            // keeps every line plain JSON.
            lock (sync)
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(line + "\n");
        }

        /// <summary>The newest maxChars characters of the backend's own log files.</summary>
        public string Read(int maxChars) { return Tail(Files(DirectoryPath, "backend-*.jsonl"), maxChars); }

        /// <summary>Every log of the folder, the launcher's and updater's audit lines included.</summary>
        public string DebugBundle() {
            var text = new StringBuilder();
            text.Append("AlleRel backend ").Append(Program.Version).Append(", ").Append(DateTimeOffset.Now.ToString("o")).Append(", ").Append(Environment.OSVersion).Append("\n");
            // Takes every .jsonl file in the folder, capped at 8 × 1024 × 1024 = 8388608
            // characters.
            text.Append(Tail(Files(DirectoryPath, "*.jsonl"), 8 * 1024 * 1024));
            return text.ToString();
        }

        /// <summary>
        /// Sorted by oldest write time first, with the name as tie-breaker. A missing folder yields
        /// no files rather than throwing.
        /// </summary>
        internal static IEnumerable<string> Files(string directory, string pattern) {
            return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern).OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// ReadWrite and Delete sharing let this read while Write appends or while the file is
        /// removed.
        /// </summary>
        internal static string ReadShared(string path) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        static string Tail(IEnumerable<string> files, int maxChars) {
            var text = new StringBuilder();
            foreach (var file in files) text.Append("== ").Append(Path.GetFileName(file)).Append(" ==\n").Append(ReadShared(file));
            // Keeps the last maxChars characters, so the cut falls at the start and may split a
            // header or a line; 10 characters with maxChars 4 keep the final 4.
            return text.Length <= maxChars ? text.ToString() : text.ToString(text.Length - maxChars, maxChars);
        }
    }

    /// <summary>The filters the journal tab of the web page sends.</summary>
    public sealed class JournalRequest {
        public string Text { get; set; }
        public string Category { get; set; }
        public string Device { get; set; }
        public bool ErrorsOnly { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
    }

    /// <summary>Logged entries of a folder, newest first, filtered and paged.</summary>
    public static class Journal {
        public static object Read(string directory, JournalRequest request) {
            request = request ?? new JournalRequest();
            // Limit defaults to 100 when below 1 and is capped at 500; a negative offset counts as
            // 0.
            int limit = request.Limit < 1 ? 100 : Math.Min(request.Limit, 500), offset = Math.Max(0, request.Offset);
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var entries = new List<Dictionary<string, object>>();
            foreach (var file in DiagnosticLog.Files(directory, "*.jsonl"))
                foreach (var line in DiagnosticLog.ReadShared(file).Split('\n')) {
                    if (line.Trim().Length == 0) continue;
                    Dictionary<string, object> entry;
                    // Blank or malformed lines are skipped, so a half-written line never stops the
                    // read.
                    try { entry = json.Deserialize<Dictionary<string, object>>(line); } catch (ArgumentException) { continue; } catch (InvalidOperationException) { continue; }
                    if (entry == null) continue;
                    // The file name is added after parsing, so it overrides any logged field of
                    // the same name.
                    entry["file"] = Path.GetFileName(file);
                    if (Matches(entry, line, request)) entries.Add(entry);
                }
            // Sorted by the time text, ordinal and newest first. Round-trip time strings sort
            // chronologically only while their offsets match, and entries without a time come
            // last.
            var ordered = entries.OrderByDescending(e => e.ContainsKey("time") ? Convert.ToString(e["time"]) : "", StringComparer.Ordinal).ToList();
            // Total counts every match before paging.
            return new { total = ordered.Count, offset, limit, entries = ordered.Skip(offset).Take(limit).ToArray() };
        }

        static bool Matches(Dictionary<string, object> entry, string line, JournalRequest request) {
            Func<string, string> field = name => { object value; return entry.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : ""; };
            if (!string.IsNullOrEmpty(request.Category) && !string.Equals(field("category"), request.Category, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.IsNullOrEmpty(request.Device) && !string.Equals(field("device"), request.Device, StringComparison.OrdinalIgnoreCase)) return false;
            // Errors-only keeps entries whose stage contains "error" in any case.
            if (request.ErrorsOnly && field("stage").IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0) return false;
            // Text is searched in the raw JSON line, key names included, so a term such as "stage"
            // matches every entry that has that key.
            return string.IsNullOrEmpty(request.Text) || line.IndexOf(request.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
