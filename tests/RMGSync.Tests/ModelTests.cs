/*
 * Unit tests of the model: CommonEvent equality and CRC, the Crc32 hash, and the Logger's
 * filtering by level, the last of these writing to the InProcess log folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RMGSync.Tests
{
    public class CommonEventTests
    {
        /// <summary>
        /// Builds a timed event on Monday 21 December 2026 from 16:00 to 17:00, with one exception
        /// a week later at the same time. Tests vary only the content, the rule, the reminder or
        /// that exception.
        /// </summary>
        private static CommonEvent Repeating(string content, string rule, int reminder) => new CommonEvent
        {
            Title = "T", Content = content, Timed = true, Start = new DateTime(2026, 12, 21, 16, 0, 0), End = new DateTime(2026, 12, 21, 17, 0, 0),
            RepeatRule = rule, Reminder = reminder,
            Exceptions = new List<CmnEventException> { new CmnEventException { ExceptionStart = new DateTime(2026, 12, 28, 16, 0, 0) } },
        };

        [Fact]
        public void EqualityAndCrcIgnoreLineEndingsIntervalOneAndRuleCase()
        {
            // INTERVAL=1, lower-case rule parts in another order, and CRLF versus LF each count as
            // no change, both for AreEqual and for the CRC.
            var a = Repeating("x\r\ny", "RRULE:FREQ=WEEKLY;INTERVAL=1;BYDAY=MO", 5);
            var b = Repeating("x\ny", "RRULE:byday=mo;freq=weekly", 5);
            Assert.True(CommonEvent.AreEqual(a, b, true));
            Assert.Equal(CommonEvent.CommonEvent2CRC(a), CommonEvent.CommonEvent2CRC(b));
        }

        [Fact]
        public void EqualityAndCrcSeeRealChanges()
        {
            var a = Repeating("x", "RRULE:FREQ=WEEKLY;BYDAY=MO", 5);
            var reminder = Repeating("x", "RRULE:FREQ=WEEKLY;BYDAY=MO", 10);
            // The last argument of AreEqual decides whether the reminder counts, while the CRC
            // always counts it.
            Assert.True(CommonEvent.AreEqual(a, reminder, false));
            Assert.False(CommonEvent.AreEqual(a, reminder, true));
            Assert.NotEqual(CommonEvent.CommonEvent2CRC(a), CommonEvent.CommonEvent2CRC(reminder));
            var rule = Repeating("x", "RRULE:FREQ=WEEKLY;BYDAY=TU", 5);
            Assert.False(CommonEvent.AreEqual(a, rule, false));
            Assert.NotEqual(CommonEvent.CommonEvent2CRC(a), CommonEvent.CommonEvent2CRC(rule));
            var exception = Repeating("x", "RRULE:FREQ=WEEKLY;BYDAY=MO", 5);
            // Moving the one exception to 4 January counts as a change for both AreEqual and the
            // CRC.
            exception.Exceptions[0].ExceptionStart = new DateTime(2027, 1, 4, 16, 0, 0);
            Assert.False(CommonEvent.AreEqual(a, exception, false));
            Assert.NotEqual(CommonEvent.CommonEvent2CRC(a), CommonEvent.CommonEvent2CRC(exception));
        }

        [Fact]
        public void Crc32GivesTheStandardCheckValue()
        {
            byte[] hash = new Crc32().ComputeHash(System.Text.Encoding.ASCII.GetBytes("123456789"));
            // The hash bytes are joined in order as lowercase hex and must give the standard
            // CRC-32 check value for the nine ASCII digits.
            Assert.Equal("cbf43926", string.Concat(Array.ConvertAll(hash, x => x.ToString("x2"))));
        }
    }

    public class LoggerTests : InProcess
    {
        [Fact]
        public void EachLevelWritesOnlyWhatItCovers()
        {
            // At Standard, Detailed lines and Detailed event dumps are dropped. Standard lines are
            // written as they are, and Detailed ones get a === prefix.
            SyncWorker.OurLogger.LogLevel = LogLevels.Standard;
            SyncWorker.OurLogger.Log("standard line", LogLevels.Standard);
            SyncWorker.OurLogger.Log("detailed line", LogLevels.Detailed);
            SyncWorker.OurLogger.LogCommonEvent(new CommonEvent { Title = "hidden" }, LogLevels.Detailed);
            SyncWorker.OurLogger.LogLevel = LogLevels.Detailed;
            SyncWorker.OurLogger.Log("shown", LogLevels.Detailed);
            SyncWorker.OurLogger.LogCommonEvent(new CommonEvent { Title = "seen", Onetime = true }, LogLevels.Detailed);
            string[] lines = File.ReadAllLines(Program.RMGSyncLog);
            Assert.Equal("standard line", lines[0]);
            Assert.Equal("===shown", lines[1]);
            Assert.Contains("Title: seen", Log);
            Assert.DoesNotContain("hidden", Log);
        }
    }
}
