using System;
using System.Collections.Generic;

namespace App
{
    /// <summary>
    /// HTTP Range with start, end and length
    /// </summary>
    internal sealed class RangeParser
    {
        /// <summary>
        /// Length of the file in server
        /// </summary>
        private long length;

        /// <summary>
        /// Start of the range
        /// </summary>
        private long start;

        /// <summary>
        /// End of the range
        /// </summary>
        private long end;

        /// <summary>
        /// Start of the second range
        /// </summary>
        private long nextStart;

        /// <summary>
        /// End of the second range
        /// </summary>
        private long nextEnd;

        /// <summary>
        /// Pool of reusable parsers
        /// </summary>
        private static readonly Queue<RangeParser> Pool = new Queue<RangeParser>(100);

        /// <summary>
        /// Parse a range header
        /// </summary>
        /// <param name="fileLength">Length of the file</param>
        /// <param name="rangeHeader">Http range string</param>
        /// <param name="rangeStart">Start of the first range</param>
        /// <param name="rangeEnd">End of the first range</param>
        /// <param name="secondStart">Start of the second range</param>
        /// <param name="secondEnd">End of the second range</param>
        public static void Parse(long fileLength, string rangeHeader, ref long rangeStart, ref long rangeEnd, ref long secondStart,
            ref long secondEnd)
        {
            // The parser is taken from a shared pool of at most 100 instances, so access to the
            // queue is locked.
            RangeParser parser;
            lock (Pool)
            {
                parser = Pool.Count < 1 ? new RangeParser() : Pool.Dequeue();
            }

            // Load resets all four fields first, so values left by a previous user of a pooled
            // parser never leak into this result.
            parser.Load(fileLength, rangeHeader);

            // The fields are copied out before Release, because once the parser is back in the
            // pool another thread may overwrite them.
            rangeStart = parser.start;
            rangeEnd = parser.end;
            secondStart = parser.nextStart;
            secondEnd = parser.nextEnd;

            // Release takes the same lock again, which is allowed because Monitor locks are
            // re-entrant for the owning thread.
            lock (Pool)
            {
                parser.Release();
            }
        }

        /// <summary>
        /// Enqueue range
        /// </summary>
        private void Release()
        {
            lock (Pool)
            {
                // A full pool keeps 100 parsers, and any extra instance is left to the garbage
                // collector instead of being enqueued.
                if (Pool.Count > 99)
                {
                    return;
                }

                Pool.Enqueue(this);
            }
        }

        /// <summary>
        /// Range parse
        /// </summary>
        /// <param name="fileLength">Length of the file</param>
        /// <param name="rangeHeader">Http range string</param>
        private void Load(long fileLength, string rangeHeader)
        {
            // All results start at zero, so a failed parse yields 0-0 for both ranges and callers
            // can treat a zero end as "no range".
            end = 0;
            start = 0;
            nextEnd = 0;
            nextStart = 0;

            length = fileLength;
            // An empty file has no valid byte positions, so every range stays zero.
            if (length == 0)
            {
                return;
            }

            // With no header the whole file is returned as one range, for example length 1000
            // gives 0-999.
            if (string.IsNullOrEmpty(rangeHeader))
            {
                start = 0;
                end = length - 1;
                nextEnd = 0;
                nextStart = 0;
                return;
            }

            const StringComparison comparison = StringComparison.OrdinalIgnoreCase;
            if (rangeHeader.IndexOf("=", comparison) < 0)
            {
                start = 0;
                end = length - 1;
                nextEnd = 0;
                nextStart = 0;
                return;
            }

            // Only the text after the first '=' is used; a unit such as "bytes" is not checked.
            var ranges = rangeHeader.Split('=')[1];
            ranges = ranges.Trim();

            long rangeStart = 0;
            long rangeEnd = 0;
            if (ranges.IndexOf(",") < 0)
            {
                // One range
                if (TryParseRange(ranges, length, ref rangeStart, ref rangeEnd))
                {
                    start = rangeStart;
                    end = rangeEnd;
                }

                return;
            }

            // Multiple range
            var parts = ranges.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // A trailing comma, or a comma alone, leaves fewer than two parts.
            if (parts.Length > 0 && TryParseRange(parts[0].Trim(), length, ref rangeStart, ref rangeEnd))
            {
                start = rangeStart;
                end = rangeEnd;
            }

            if (parts.Length > 1 && TryParseRange(parts[1].Trim(), length, ref rangeStart, ref rangeEnd))
            {
                nextStart = rangeStart;
                nextEnd = rangeEnd;
            }
        }

        /// <summary>
        /// Range parse semi-automat
        /// </summary>
        /// <param name="fragment">String with range fragment</param>
        /// <param name="fileLength">File length in server</param>
        /// <param name="rangeStart">Begin position of file data</param>
        /// <param name="rangeEnd">End position of file data</param>
        /// <returns>Success or not</returns>
        private static bool TryParseRange(string fragment, long fileLength, ref long rangeStart, ref long rangeEnd)
        {
            long first, last, parsed;
            long begin = 0;
            long finish = 0;
            if (string.IsNullOrEmpty(fragment))
            {
                return false;
            }

            if (fileLength <= 0)
            {
                return false;
            }

            var parts = fragment.Split('-');
            // A fragment without '-' is read as an open start, so "500" on a 1000-byte file gives
            // 500-999; a start past the end fails.
            if (parts.Length == 1)
            {
                if (!long.TryParse(parts[0], out parsed) || parsed >= fileLength)
                {
                    return false;
                }

                rangeStart = parsed;
                rangeEnd = fileLength - 1;
                return true;
            }

            var part = parts[0];
            part = part.Trim();
            // A missing or unparsable start becomes -1, which marks a suffix range such as "-200".
            first = string.IsNullOrEmpty(part) ? -1 : (long.TryParse(part, out parsed) ? parsed : -1);

            part = parts[1];
            part = part.Trim();
            // A missing or unparsable end defaults to the last byte, so "100-" gives 100 to
            // length-1.
            last = string.IsNullOrEmpty(part) ? fileLength - 1 : (long.TryParse(part, out parsed) ? parsed : fileLength - 1);
            // This rejects "-0" and "0-0". Because an empty end becomes length-1, a lone "0-" is
            // still accepted when the file is longer than one byte.
            if (first <= 0 && last <= 0)
            {
                return false;
            }

            if (last < first)
            {
                return false;
            }

            // For a suffix range the last N bytes are returned; "-200" on 1000 bytes gives
            // 800-999. A suffix longer than the file gives a negative start, which the check below
            // rejects.
            if (first == -1 && last > 0)
            {
                begin = fileLength - last;
                finish = fileLength - 1;
            }
            else if (first == 0 && last > 0)
            {
                begin = 0;
                finish = last;
            }
            else if (first > 0 && last > 0)
            {
                begin = first;
                finish = last;
            }

            // An end past the file means "to the end of the file", so it is clamped to the last
            // byte. A finish of zero is rejected, so a range covering only byte 0 can never be
            // returned.
            if (finish >= fileLength)
            {
                finish = fileLength - 1;
            }

            if (begin < 0 || finish <= 0 || finish < begin)
            {
                return false;
            }

            rangeStart = begin;
            rangeEnd = finish;
            return true;
        }
    }
}
