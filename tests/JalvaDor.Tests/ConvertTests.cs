/*
 * Exercises the library's converters and small utilities against hand-worked values: struct and
 * string byte packing, day-of-year and timestamp arithmetic, time formatting, an array enumerator,
 * text-file splitting and a timer flag. Each test builds its inputs inline and checks the results
 * directly, so the numbers below are the behaviour callers rely on. Only the file-splitting test
 * touches disk, inside a fresh temp directory that it deletes afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using JalvaDor.Basic;
using JalvaDor.Binary;
using JalvaDor.core;
using JalvaDor.DB;
using JalvaDor.IO;
using JalvaDor.Time;
using Xunit;

namespace JalvaDor.Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// Pack = 1 removes padding, so the struct packs to exactly 4 + 2 + 1 = 7 bytes, which the
        /// length check relies on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Head
        {
            public int id;
            public short kind;
            public byte flag;
        }

        [Fact]
        public void BinaryConversions()
        {
            var head = new Head { id = -7, kind = 300, flag = 9 };
            byte[] bytes = BinaryConvert.StructToBytes(head);
            Assert.Equal(7, bytes.Length);
            Assert.Equal(head, BinaryConvert.BytesToStruct<Head>(bytes));
            byte[] buf = new byte[10];
            // Writing at offset 3 into the 10-byte buffer needs 3 + 7 = 10 bytes, the whole
            // buffer.
            BinaryConvert.StructToBytes(head, buf, 3);
            Assert.Equal(head, BinaryConvert.BytesToStruct<Head>(buf, 3));

            // The default encoding gives 3 bytes for 中 and 1 for a, so 4 bytes land at offsets 2
            // to 5, with a alone at offset 5.
            Assert.Equal(4, BinaryConvert.StringToBytes("中a", buf, 2));
            Assert.Equal("中a", BinaryConvert.BytesToString(buf, 2, 4));
            Assert.Equal("a", BinaryConvert.BytesToString(buf, 5, 1));
            // GB2312 takes 2 bytes per character here, so 中文 is 4 bytes against 6 in the default
            // encoding.
            Assert.Equal("中文", BinaryConvert.BytesToString(BinaryConvert.StringToBytes("中文", BinaryConvert.GB2312), 0, 4, BinaryConvert.GB2312));
            Assert.Equal(4, BinaryConvert.StringToBytes("中文", BinaryConvert.GB2312).Length);

            // A short string is one length byte followed by the text bytes, so "ab" becomes 2, a,
            // b.
            Assert.Equal(new byte[] { 2, (byte)'a', (byte)'b' }, BinaryConvert.ShortStringToBytes("ab"));
            Assert.Equal(3, BinaryConvert.ShortStringToBytes("ab", buf, 1));
            // buf still holds the 3 bytes written at offset 1, which are copied into a standalone
            // array before decoding.
            Assert.Equal("ab", BinaryConvert.BytesToShortString(buf.GetNewArray(1, 3)));
            Assert.Equal("", BinaryConvert.BytesToShortString(new byte[] { 0 }));
            // 255 is the largest length the single prefix byte can hold, and 256 characters
            // overflow it.
            Assert.Equal(new string('x', 255), BinaryConvert.BytesToShortString(BinaryConvert.ShortStringToBytes(new string('x', 255))));
            Assert.Throws<OverflowException>(() => BinaryConvert.ShortStringToBytes(new string('x', 256)));
            // 86 × 3 = 258 encoded bytes exceed the 255 limit even though the 300-byte buffer has
            // room, so the limit applies to encoded length, not to character count.
            Assert.Throws<OverflowException>(() => BinaryConvert.ShortStringToBytes(new string('中', 86), new byte[300]));
        }

        [Fact]
        public void TimeConversions()
        {
            Assert.True(TimeConvert.IsLeapYear(2000) && TimeConvert.IsLeapYear(2024));
            Assert.False(TimeConvert.IsLeapYear(1900) || TimeConvert.IsLeapYear(2023));
            // 2024 is a leap year, so January 31 + February 29 = 60 days and day 61 is 1 March; in
            // 2023, 31 + 28 = 59, so day 60 is already 1 March.
            Assert.Equal(3, TimeConvert.GetMonth(2024, 61));
            Assert.Equal(1, TimeConvert.GetDay(2024, 61));
            Assert.Equal(3, TimeConvert.GetMonth(2023, 60));
            Assert.Equal(1, TimeConvert.GetDay(2023, 60));
            Assert.Equal(29, TimeConvert.GetDay(2024, 60));
            Assert.Equal(31, TimeConvert.GetDay(2023, 365));
            // 2023 has only 365 days.
            Assert.Throws<ArgumentOutOfRangeException>(() => TimeConvert.GetMonth(2023, 366));

            // A 10-digit string round-trips as seconds and a 13-digit one as milliseconds; passing
            // false returns the millisecond stamp instead of seconds.
            DateTime t = TimeConvert.TimeStampToDateTime("1700000000");
            Assert.Equal(1700000000, TimeConvert.DateTimeToTimeStamp(t));
            DateTime ms = TimeConvert.TimeStampToDateTime("1700000000123");
            Assert.Equal(1700000000123, TimeConvert.DateTimeToTimeStamp(ms, false));
            Assert.Equal(123, ms.Millisecond);

            var when = new DateTime(2024, 3, 1, 13, 45, 30, 250);
            CustomTime ct = TimeConvert.DateTimeToCustomTime(when);
            Assert.Equal(2024, ct.year);
            // 31 + 29 + 1 = 61 for 1 March in a leap year.
            Assert.Equal(61, ct.dayofyear);
            Assert.Equal(when, TimeConvert.CustomTimeToDateTime(ct));

            // Hours come out in 24-hour form, 13, even in styles named hh, and milliseconds follow
            // a colon.
            Assert.Equal("2024-03-01 13:45:30", when.TimeToString());
            Assert.Equal("2024-03-01 13:45:30:250", when.TimeToString(TimeStyle.yyyyMMddhhmmssffff));
            Assert.Equal("2024/03/01", when.TimeToString(TimeStyle.yyyyMMdd, "/"));
            // Passing empty strings for all three separator arguments removes every separator.
            Assert.Equal("0301134530", when.TimeToString(TimeStyle.MMddhhmmss, "", "", ""));
            Assert.Equal("03-01 13:45:30:250", when.TimeToString(TimeStyle.MMddhhmmssfff));
            Assert.Equal("13.45.30", when.TimeToString(TimeStyle.hhmmss, timeChar: "."));
            Assert.Equal("250", when.TimeToString(TimeStyle.fff));
        }

        [Fact]
        public void ArrayEnumeratorWalksAndResets()
        {
            // After the last element, MoveNext keeps returning false while Current stays on the
            // last item; Reset goes back to before the first element.
            var e = new ArrayEnumerator<string>(new[] { "a", "b" });
            Assert.True(e.MoveNext());
            Assert.Equal("a", e.Current);
            Assert.True(e.MoveNext());
            Assert.False(e.MoveNext());
            Assert.False(e.MoveNext());
            Assert.Equal("b", e.Current);
            e.Reset();
            Assert.True(e.MoveNext());
            Assert.Equal("a", e.Current);
            Assert.False(new ArrayEnumerator<int>(new int[0]).MoveNext());
        }

        [Fact]
        public void SplitTxtWritesPartsBesideTheFile()
        {
            // A unique directory per run keeps files from other runs out of the file count.
            string dir = Path.Combine(Path.GetTempPath(), "jalvador-split-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "a.txt");
                string text = "第一行 line one\n第二行 line two\n三";
                File.WriteAllText(path, text);
                // The three-line text comes back as exactly three parts, a(0) to a(2), beside the
                // source, and their concatenation must equal the original, so nothing is lost or
                // doubled at the part boundaries.
                Assert.True(FileTool.SplitTxt(path, 10));
                var sb = new StringBuilder();
                for (int i = 0; i < 3; i++)
                {
                    sb.Append(File.ReadAllText(Path.Combine(dir, "a(" + i + ").txt")));
                }
                Assert.Equal(text, sb.ToString());
                // Four files means the source plus its three parts and nothing else.
                Assert.Equal(4, Directory.GetFiles(dir).Length);

                // A missing file, a part size of zero and an empty file are each rejected with
                // false.
                Assert.False(FileTool.SplitTxt(Path.Combine(dir, "missing.txt"), 10));
                Assert.False(FileTool.SplitTxt(path, 0));
                File.WriteAllText(Path.Combine(dir, "empty.txt"), "");
                Assert.False(FileTool.SplitTxt(Path.Combine(dir, "empty.txt"), 10));
            }
            finally
            {
                // The recursive delete also removes the parts when an assertion has failed.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SqlTimerRuns()
        {
            var timer = new SqlTimer();
            // isRuning follows Start and Stop immediately.
            Assert.False(timer.isRuning);
            timer.Start();
            Assert.True(timer.isRuning);
            timer.Stop();
            Assert.False(timer.isRuning);
        }
    }
}
