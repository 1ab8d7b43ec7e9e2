using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RMGSync.Tests
{
    public class IDMapperTests : InProcess
    {
        /// <summary>
        /// Writes lines in the layout LoadMap reads: STARTMAP, version, calendar, user, the Google
        /// and Remind-Me sync times, one tab-separated line per pair (Google ID, Remind-Me ID,
        /// CRC), then the pair count and ENDMAP. The count is passed on its own so a test can make
        /// it disagree with the pairs.
        /// </summary>
        private static void WriteMap(string version, string calendar, string user, string google, string remindme, string count, params string[] pairs)
        {
            var lines = new List<string> { "STARTMAP", version, calendar, user, google, remindme };
            lines.AddRange(pairs);
            lines.Add(count);
            lines.Add("ENDMAP");
            File.WriteAllLines(Program.RMGSyncMap, lines);
        }

        [Fact]
        public void LoadMapReadsBothVersions()
        {
            var mapper = new IDMapper();
            // A version 1 map stores the Google ID as a feed URL, yet a lookup by the trailing
            // "abc" succeeds, and its times are written as month/day with AM/PM.
            WriteMap("1", "cal", "user@example.com", "12/18/2026 10:00:00 AM", "12/18/2026 1:05:00 PM", "1", "http://host/feeds/abc\t5\tcrc5");
            Assert.True(mapper.LoadMap());
            Assert.Equal("5", mapper.GetRemindmeIDFromGoogleID("abc"));
            Assert.Equal(new DateTime(2026, 12, 18, 10, 0, 0), mapper.GoogleLastSync);
            Assert.Equal(new DateTime(2026, 12, 18, 13, 5, 0), mapper.RemindmeLastSync);
            // Loading again into the same mapper drops the pairs from the first load, so "abc" is
            // gone, and in version 2 the ID "a/b" is kept whole, slash included.
            WriteMap("2", "cal", "user@example.com", "2026-12-18 10:00:00", "2026-12-18 11:00:00", "2", "a/b\t6\tcrc6", "c\t7\tcrc7");
            Assert.True(mapper.LoadMap());
            Assert.Null(mapper.GetRemindmeIDFromGoogleID("abc"));
            Assert.Equal("a/b", mapper.GetGoogleIDFromRemindmeID("6"));
            Assert.Equal("crc7", mapper.GetCRCFromGoogleID("c"));
            Assert.Equal("crc6", mapper.GetCRCFromRemindmeID("6"));
            Assert.Equal(new DateTime(2026, 12, 18, 11, 0, 0), mapper.RemindmeLastSync);
        }

        [Fact]
        public void LoadMapRefusesMapsItCannotUse()
        {
            var mapper = new IDMapper();
            // The folder is fresh and holds no map yet, so LoadMap returns false rather than
            // throwing.
            Assert.False(mapper.LoadMap());
            // Version 3, a calendar other than "cal" and a user other than the one set each give
            // false, while a wrong count, a pair line with two fields and a header cut short each
            // throw ApplicationException.
            WriteMap("3", "cal", "user@example.com", "12/18/2026 10:00:00 AM", "12/18/2026 10:00:00 AM", "0");
            Assert.False(mapper.LoadMap());
            WriteMap("2", "other", "user@example.com", "12/18/2026 10:00:00 AM", "12/18/2026 10:00:00 AM", "0");
            Assert.False(mapper.LoadMap());
            WriteMap("2", "cal", "other@example.com", "12/18/2026 10:00:00 AM", "12/18/2026 10:00:00 AM", "0");
            Assert.False(mapper.LoadMap());
            WriteMap("2", "cal", "user@example.com", "12/18/2026 10:00:00 AM", "12/18/2026 10:00:00 AM", "2", "a\t1\tcrc");
            Assert.Contains("Badly formatted ID mapping file", Assert.Throws<ApplicationException>(() => mapper.LoadMap()).Message);
            WriteMap("2", "cal", "user@example.com", "12/18/2026 10:00:00 AM", "12/18/2026 10:00:00 AM", "1", "a\t1");
            Assert.Contains("Bad line: a\t1", Assert.Throws<ApplicationException>(() => mapper.LoadMap()).Message);
            File.WriteAllLines(Program.RMGSyncMap, new[] { "STARTMAP", "2", "cal", "user@example.com", "x" });
            Assert.Contains("Invalid format of ID mapping file", Assert.Throws<ApplicationException>(() => mapper.LoadMap()).Message);
        }

        [Fact]
        public void StoreMapKeepsPairedEventsAndMovesTheTimesOn()
        {
            var paired = new CommonEvent { GoogleID = "g1", RemindmeID = 1, Title = "paired", Onetime = true };
            var unpaired = new CommonEvent { RemindmeID = 2, Title = "unpaired", Onetime = true };
            var google = new DateTime(2026, 12, 18, 10, 0, 0);
            var remindme = new DateTime(2026, 12, 18, 9, 0, 0);
            // Only the paired event is stored, and the one without a GoogleID is dropped; each
            // kept pair gets the CommonEvent2CRC of its event. The times are moved on when saved,
            // so Google 10:00:00 is stored as 10:00:02 and Remind-Me 09:00:00 as 09:00:01.
            new IDMapper().StoreMap(new List<CommonEvent> { paired, unpaired }, google, true, remindme);
            var mapper = new IDMapper();
            Assert.True(mapper.LoadMap());
            Assert.Equal("1", mapper.GetRemindmeIDFromGoogleID("g1"));
            Assert.Null(mapper.GetGoogleIDFromRemindmeID("2"));
            Assert.Equal(CommonEvent.CommonEvent2CRC(paired), mapper.GetCRCFromRemindmeID("1"));
            Assert.Equal(google.AddSeconds(2), mapper.GoogleLastSync);
            Assert.Equal(remindme.AddSeconds(1), mapper.RemindmeLastSync);

            // g2 is added and then removed by its Remind-Me ID, and g3 is added and then removed
            // by its Google ID, so after the reload neither 2 nor 3 has a pair.
            mapper.AddToMap("g2", 2, "crc2");
            mapper.UpdateMapCRC("g1", 1, "new");
            mapper.DeleteByRemindmeID(2);
            mapper.AddToMap("g3", 3, "crc3");
            mapper.DeleteByGoogleID("g3");
            // With the flag false the Google time is not written and the log says so. The
            // Remind-Me time still moves on, from 10:00:00 to 10:00:01.
            mapper.StoreMap(DateTime.Now, false, remindme.AddHours(1));
            Assert.Contains("Google last sync time not set", Log);
            Assert.True(mapper.LoadMap());
            Assert.Equal(remindme.AddHours(1).AddSeconds(1), mapper.RemindmeLastSync);
            Assert.Equal("new", mapper.GetCRCFromGoogleID("g1"));
            Assert.Null(mapper.GetGoogleIDFromRemindmeID("2"));
            Assert.Null(mapper.GetGoogleIDFromRemindmeID("3"));
        }

        [Fact]
        public void MapChangesRefuseWhatBreaksThePairs()
        {
            var mapper = new IDMapper();
            mapper.AddToMap("g1", 1, "crc");
            // A pair is refused when either of its IDs is already in the map, and so is a null
            // CRC. Deleting an unknown ID throws, and the message names which side's ID was not
            // found.
            Assert.Contains("already there", Assert.Throws<ApplicationException>(() => mapper.AddToMap("g1", 2, "crc")).Message);
            Assert.Contains("already there", Assert.Throws<ApplicationException>(() => mapper.AddToMap("g2", 1, "crc")).Message);
            Assert.Contains("null value", Assert.Throws<ApplicationException>(() => mapper.AddToMap("g2", 2, null)).Message);
            Assert.Contains("google ID", Assert.Throws<ApplicationException>(() => mapper.DeleteByGoogleID("g9")).Message);
            Assert.Contains("Remind-Me ID", Assert.Throws<ApplicationException>(() => mapper.DeleteByRemindmeID(9)).Message);
        }

        [Fact]
        public void ChildIdsAreFoundByTheirSeriesPrefix()
        {
            var mapper = new IDMapper();
            mapper.AddToMap("p", 1, "c");
            mapper.AddToMap("p_20261228", 2, "c");
            mapper.AddToMap("q", 3, "c");
            mapper.AddToMap("p_20270104", 4, "c");
            // Children are IDs made of the parent, an underscore and a date. The index counts only
            // those, so the parent p and the unrelated q are skipped, and index 2 finds nothing.
            Assert.Equal("p_20261228", mapper.GetChildGoogleIDFromParentGoogleID("p", 0));
            Assert.Equal("p_20270104", mapper.GetChildGoogleIDFromParentGoogleID("p", 1));
            Assert.Null(mapper.GetChildGoogleIDFromParentGoogleID("p", 2));
        }
    }
}
