using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmelix.Core
{
    // Condenses one (possibly large) log into a snippet: the most recent
    // `tailCap` bytes of *content*, with immediately-consecutive identical
    // lines collapsed into their first copy plus a repeat count.
    //
    // Timestamp-only differences do NOT break a run — a line's timestamp
    // prefix is stripped before comparing, so repeated failures collapse to
    // one entry with "(previous line repeated N more times, last at <ts>)".
    //
    // Why tail rather than head: the latest session is always at the end.
    // It is the content that is capped, never the line count; the tail is
    // emitted whole.
    //
    // When `startupMarker` is supplied, the lines of the most recent block
    // starting with a line carrying it (up to `startupCap` bytes) that fall
    // before the tail are emitted first as a "most recent startup" section.
    // Pure function on a TextReader so the caller can point it at any file
    // without this class doing any IO.
    public static class LogCondenser
    {
        /// <summary>
        /// Strips a leading date, a "T" or space, time characters, an optional "Z" and trailing
        /// whitespace. Lines without this prefix are compared whole.
        /// </summary>
        private static readonly Regex TimestampPrefix =
            new Regex(@"^\d{4}-\d{2}-\d{2}[T ][0-9:.,]+Z?\s*", RegexOptions.Compiled);

        private sealed class Entry
        {
            public long Seq;
            public string Text;
            // Approximate size including the trailing \r\n.
            public int Bytes => Text.Length + 2;
        }

        public static string Condense(TextReader reader, string? startupMarker,
                                      int tailCap, int startupCap)
        {
            // Whole-content tail ring.
            var tail = new Queue<Entry>();
            long tailBytes = 0L;

            // Most recent session-start block, capped at startupCap.
            var startup = new List<Entry>();
            long startupBytes = 0L;
            bool capturingStartup = false;   // block is live; lines append
            long seq = 0L;

            string? groupKey = null;
            string? groupFirstRaw = null;
            string? groupLastStamp = null;
            int groupCount = 0;

            // Append content to the tail, and collect the most recent
            // session-start block for the startup section. Once the block
            // reaches startupCap, collection stops until the next marker.
            void Emit(string text)
            {
                var e = new Entry { Seq = seq++, Text = text };

                tail.Enqueue(e);
                tailBytes += e.Bytes;
                // At least the newest entry is always kept, even when that single line alone
                // exceeds tailCap.
                while (tailBytes > tailCap && tail.Count > 1)
                    tailBytes -= tail.Dequeue().Bytes;

                // Plain case-sensitive substring match. Each new marker discards the previous
                // block, so only the last session's block survives.
                if (startupMarker != null && text.Contains(startupMarker))
                {
                    // A session-start boundary: start a fresh candidate block.
                    startup.Clear();
                    startupBytes = 0;
                    capturingStartup = true;
                }

                if (capturingStartup)
                {
                    // Once one line fails to fit, capture stops for good until the next marker,
                    // even if later lines are shorter.
                    if (startupBytes + e.Bytes > startupCap)
                    {
                        // Block reached startupCap — stop collecting.
                        capturingStartup = false;
                    }
                    else
                    {
                        startup.Add(e);
                        startupBytes += e.Bytes;
                    }
                }
            }

            // Close the current run: emit the first line of each distinct run,
            // plus a repeat-count line when the run collapsed duplicates.
            void FlushGroup()
            {
                if (groupCount == 0) return;

                Emit(groupFirstRaw!);

                if (groupCount > 1)
                {
                    Emit(groupLastStamp != null
                        ? $"    (previous line repeated {groupCount - 1} more times, last at {groupLastStamp})"
                        : $"    (previous line repeated {groupCount - 1} more times)");
                }

                groupCount = 0;
            }

            string? raw;
            while ((raw = reader.ReadLine()) != null)
            {
                Match m = TimestampPrefix.Match(raw);
                string content = m.Success ? raw.Substring(m.Length) : raw;

                // Empty content, whether a blank line or a timestamp-only one, never joins a run,
                // so such lines are always kept separately. The emitted line keeps the first
                // copy's own timestamp.
                if (groupCount > 0 && content.Length > 0 && content == groupKey)
                {
                    groupCount++;
                    groupLastStamp = m.Success ? m.Value.Trim() : null;
                }
                else
                {
                    // New run (also flushes the previous one).
                    FlushGroup();
                    groupKey = content;
                    groupFirstRaw = raw;
                    groupLastStamp = null;
                    groupCount = 1;
                }
            }

            FlushGroup();

            // Emit the startup block lines that precede the tail (if any),
            // then the whole-content tail.
            var sb = new StringBuilder();

            // With no input, seq is 0 and no omission notice is written. A value above 0 means
            // earlier lines were dropped from the tail.
            long tailFirstSeq = tail.Count > 0 ? tail.Peek().Seq : seq;
            if (tailFirstSeq > 0)
            {
                // Only startup lines older than the tail are printed, so lines already in the tail
                // are not shown twice.
                bool startupHasOldLines = startup.Count > 0 && startup[0].Seq < tailFirstSeq;

                if (startupHasOldLines)
                {
                    sb.AppendLine("(most recent startup:)");
                    foreach (var e in startup)
                        if (e.Seq < tailFirstSeq) sb.AppendLine(e.Text);
                }

                // 204,800 / 1024 prints "200 KB". The notice appears whenever lines were dropped,
                // with or without a startup section.
                sb.AppendLine($"(... earlier lines omitted; showing last {tailCap / 1024} KB ...)");
            }

            foreach (var e in tail) sb.AppendLine(e.Text);

            return sb.ToString();
        }
    }
}
