/*
 * Builds a complete colour print job for the L130 as a byte array. It writes a fixed header of ESC
 * ( commands, then the DiagnosticRaster page band by band for each ink plane, then a form feed, a
 * reset and two remote packets. Each band's rows pass through the run-length coder in Scanline.
 * Bands of different inks are shifted down by HeadAdvanceRows and sent in order of paper feed, so
 * inks from neighbouring bands interleave.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AlleRel.Protocol;

namespace AlleRel
{
    public static class ColourPattern
    {
        public const string PatternName = "l130-cmyk-v4";
        /// <summary>
        /// A band carries at most 59 raster rows but is always sent as 60 wire rows, so every band
        /// gets at least one zero padding row.
        /// </summary>
        const int ActiveRows = 59, WireRows = 60;
        /// <summary>
        /// Extra feed in rows for each ink index: inks 2 and 3 sit 60 and 120 rows below inks 0 and
        /// 1 of the same band.
        /// </summary>
        static readonly int[] HeadAdvanceRows = { 0, 0, 60, 120 };

        public static bool Supported(string model)
        {
            return model == "L130";
        }

        /// <summary>
        /// Writes ESC (, the command letter, the parameter count as two bytes with the low byte
        /// first, then the parameters.
        /// </summary>
        static void Esc(Stream output, char command, byte[] parameters)
        {
            output.WriteByte(27);
            output.WriteByte((byte)'(');
            output.WriteByte((byte)command);
            output.WriteByte((byte)parameters.Length);
            output.WriteByte((byte)(parameters.Length >> 8));
            output.Write(parameters, 0, parameters.Length);
        }

        static void Position(Stream output, char command, int value)
        {
            Esc(output, command, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Counts how many bytes from offset equal row[offset]. It stops at the row end or at 128,
        /// the longest run one code carries.
        /// </summary>
        static int Repeats(byte[] row, int offset)
        {
            int count = 1;
            while (offset + count < row.Length && count < 128 && row[offset + count] == row[offset]) count++;
            return count;
        }

        /// <summary>
        /// A run of three or more equal bytes is written as (257 - run) followed by the byte, so
        /// four 7s give 253, 7. Other bytes go out as a literal block headed by its length minus
        /// one, with at most 128 bytes per block. A literal block stops before the next run of
        /// three, so {7,7,7,7,1,2} encodes as 253, 7, 1, 1, 2.
        /// </summary>
        internal static void Scanline(Stream output, byte[] row)
        {
            for (int offset = 0; offset < row.Length;)
            {
                int run = Repeats(row, offset);
                if (run >= 3)
                {
                    output.WriteByte((byte)(257 - run));
                    output.WriteByte(row[offset]);
                    offset += run;
                    continue;
                }
                int start = offset;
                offset += run;
                while (offset < row.Length && offset - start < 128)
                {
                    run = Repeats(row, offset);
                    if (run >= 3) break;
                    // Min stops a literal block from passing 128 bytes when a pair of equal bytes
                    // straddles the limit.
                    offset += Math.Min(run, 128 - (offset - start));
                }
                output.WriteByte((byte)(offset - start - 1));
                output.Write(row, start, offset - start);
            }
        }

        public static byte[] Build(string model)
        {
            return Build(model, "TEST", "USB", new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero), "");
        }

        public static byte[] Build(string model, string printer, string port, DateTimeOffset captured, string operation)
        {
            if (!Supported(model)) throw new InvalidOperationException("Прямой цветовой шаблон не восстановлен для " + model);
            DiagnosticRaster raster = DiagnosticRaster.Page(printer, port, Program.Version, captured, operation);
            using (MemoryStream output = new MemoryStream())
            {
                output.WriteByte(27); output.WriteByte((byte)'@');
                Esc(output, 'G', new byte[] { 1 });
                Esc(output, 'U', new byte[] { 1, 1, 1, 160, 5 });
                Position(output, 'C', 16838);
                Esc(output, 'c', BitConverter.GetBytes(0).Concat(BitConverter.GetBytes(16838)).ToArray());
                Esc(output, 'S', BitConverter.GetBytes(11906).Concat(BitConverter.GetBytes(16838)).ToArray());
                Esc(output, 'D', new byte[] { (byte)'@', (byte)'8', (byte)'P', (byte)'(' });
                Esc(output, 'e', new byte[] { 0, 17 });
                output.WriteByte(27); output.WriteByte((byte)'U'); output.WriteByte(1);
                Esc(output, 'K', new byte[] { 0, 2 });
                byte[] colors = { 0, 2, 1, 4 };
                // The loop covers 28 bands times 4 inks, ordered by Feed. For example, band 2 ink
                // 0 (feed 118) comes before band 1 ink 2 (feed 59 + 60 = 119).
                foreach (var band in Enumerable.Range(0, 28)
                    .SelectMany(band => Enumerable.Range(0, colors.Length).Select(ink => new { Top = band * ActiveRows, Ink = ink, Feed = band * ActiveRows + HeadAdvanceRows[ink] }))
                    .OrderBy(band => band.Feed).ThenBy(band => band.Ink))
                {
                    int top = band.Top, ink = band.Ink;
                    // The last band may hold fewer than 59 rows. left and right start crossed, so
                    // a plane with no ink in this band leaves right < left and the band is
                    // skipped.
                    int active = Math.Min(ActiveRows, DiagnosticRaster.Rows - top), left = DiagnosticRaster.RowBytes, right = -1;
                    for (int y = 0; y < active; y++)
                        for (int x = 0; x < DiagnosticRaster.RowBytes; x++)
                            if (raster.Planes[ink][(top + y) * DiagnosticRaster.RowBytes + x] != 0) {
                                left = Math.Min(left, x); right = Math.Max(right, x);
                            }
                    if (right < left) continue;
                    // Positions come from the feed row and the leftmost inked byte, so only the
                    // inked column span is sent.
                    Position(output, 'V', 720 + band.Feed * 8);
                    Position(output, '$', 720 + left * 16);
                    int width = right - left + 1;
                    // In this header, byte 2 takes the ink's code from colors, bytes 5 and 6 hold
                    // the width in bytes with the low byte first, and byte 7 holds the 60 wire
                    // rows.
                    byte[] photo = { 27, (byte)'i', 0, 1, 2, 0, 0, WireRows, 0 };
                    photo[2] = colors[ink];
                    photo[5] = (byte)width; photo[6] = (byte)(width >> 8);
                    output.Write(photo, 0, photo.Length);
                    byte[] row = new byte[width];
                    for (int y = 0; y < active; y++)
                    {
                        Buffer.BlockCopy(raster.Planes[ink], (top + y) * DiagnosticRaster.RowBytes + left, row, 0, width);
                        Scanline(output, row);
                    }
                    // The same buffer is zeroed and reused to pad the band from its active rows up
                    // to 60.
                    Array.Clear(row, 0, width);
                    for (int feed = active; feed < WireRows; feed++) Scanline(output, row);
                    output.WriteByte(13);
                }
                // Form feed and reset, then the LD and JE remote packets close the job.
                output.WriteByte(12); output.WriteByte(27); output.WriteByte((byte)'@');
                byte[] logicalMarker = MivolixPackets.RemoteCommand("LD", new byte[0]);
                byte[] terminal = MivolixPackets.RemoteCommand("JE", new byte[1]);
                byte[] closing = logicalMarker.Concat(terminal).ToArray();
                output.Write(closing, 0, closing.Length);
                return output.ToArray();
            }
        }
    }
}
