/*
 * Runs the program end to end. Each test builds a Stand that starts it the way the host would,
 * writes its command file, drives the host through Host commands and the Google calendar through
 * AddEvent and Api, and then reads back the log, the titles on each side and the map. The exit
 * codes checked are 0 for a start that leads to no sync, -2 for a command-file error or a missing
 * host window, 1 for a finished sync and -1 for a cancelled one. The --type option picks the
 * direction: 1 copies the host to Google, 2 copies Google to the host and 0 syncs both ways.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RMGSync.Tests
{
    /// <summary>One test a job, each run as the host runs the program (see Stand).</summary>
    public class JobTests
    {
        [Fact]
        public void AnyStartButTheHostsEndsWithZeroBeforeASync()
        {
            using (var s = new Stand())
            {
                s.CommandFile("3", "cal", "1", "0", "user", "pw", "0");
                // Only a start with 973 goes on to read the command file. Without an argument, or
                // with 975, the program ends with 0 and writes no log file.
                Assert.Equal(0, s.Start(false));
                Assert.Equal(0, s.Start(false, "975"));
                Assert.Equal(1, s.Shown);
                Assert.False(File.Exists(Path.Combine(s.DataDir, "GSyncLog.txt")));
            }
        }

        [Fact]
        public void CommandFileErrorsEndWithMinusTwoAndAreLogged()
        {
            using (var s = new Stand())
            {
                // With no command file yet, the run ends with -2 and the log reports the missing
                // file.
                Assert.Equal(-2, s.Start(true, "973"));
                Assert.Contains("Missing ", s.Log);
                s.CommandFile("2", "cal", "1", "0", "user", "pw", "0");
                Assert.Equal(-2, s.Start(true, "973"));
                Assert.Contains("Un-supported Google sync communication version", s.Log);
                // Six fields instead of seven are refused, and the log gives the count it found.
                s.CommandFile("3", "cal", "1", "0", "user", "pw");
                Assert.Equal(-2, s.Start(true, "973"));
                Assert.Contains("Badly formatted command file 6", s.Log);
                s.CommandFile("3", "cal", "1", "0", "", "pw", "0");
                // Lines the host leaves in LogAppend.txt are copied to the very end of the log,
                // between the Supplemental Log markers and after the error message.
                File.WriteAllLines(Path.Combine(s.DataDir, "LogAppend.txt"), new[] { "host line 1", "host line 2" });
                Assert.Equal(-2, s.Start(true, "973"));
                Assert.Equal(2, s.Shown);
                string log = s.Log.Replace("\r\n", "\n");
                Assert.Contains("Application Error Message: Empty username not allowed", log);
                Assert.EndsWith("=== Supplemental Log Start ===\nhost line 1\nhost line 2\n=== Supplemental Log End ===\n", log);
            }
        }

        [Fact]
        public void WithoutTheHostTheSyncEndsWithMinusTwo()
        {
            using (var s = new Stand())
            {
                s.CommandFile("3", "cal", "1", "0", "user", "pw", "0");
                // A valid command file is not enough on its own: with no host window to talk to,
                // the sync ends with -2.
                Assert.Equal(-2, s.Start(true, "973"));
                Assert.Contains("We could not find the main Remind-Me window", s.Log);
            }
        }

        [Fact]
        public void ReminderToGoogleMakesTheCalendarACopyOfTheHost()
        {
            using (var s = new Stand())
            {
                // The Google-only event must be gone afterwards, because a one-way sync to Google
                // makes the calendar match the host.
                s.AddEvent(Stand.Timed("Google only", "2026-12-20T08:00:00Z", "2026-12-20T09:00:00Z"));
                s.Host("add", "--title", "Dentist", "--content", "line one\nline two", "--start", "20261220T0930", "--end", "20261220T1030", "--reminder", "15");
                s.Host("add", "--title", "Holiday", "--allday", "--start", "20261224", "--end", "20261225");
                // This is a Monday series from 21 December with an exception on the 28th. On
                // Google it becomes a cancelled instance whose original start is 2026-12-28 at
                // 16:00.
                s.Host("add", "--title", "Review", "--start", "20261221T1600", "--end", "20261221T1700", "--rrule", "RRULE:FREQ=WEEKLY;BYDAY=MO", "--exdate", "20261228");
                // --log 1 turns on detailed logging, which writes each event's title and content;
                // content spread over several lines keeps its line breaks.
                Assert.Equal(1, s.Sync(null, "--type", "1", "--log", "1"));
                Assert.Equal(1, s.Shown);
                Assert.Contains("Title: Dentist\nContent: line one\nline two", s.Log.Replace("\r\n", "\n"));
                Assert.Equal(new[] { "Dentist", "Holiday", "Review" }, s.EventTitles());
                var events = s.Events();
                var dentist = events.Single(e => (string)e["summary"] == "Dentist");
                // The host's 15-minute reminder arrives as a reminder override of 15 minutes, and
                // the all-day Holiday keeps a date rather than a dateTime.
                Assert.Equal(15, (int)dentist["reminders"]["overrides"][0]["minutes"]);
                Assert.Equal("2026-12-24", (string)events.Single(e => (string)e["summary"] == "Holiday")["start"]["date"]);
                var review = events.Single(e => (string)e["summary"] == "Review" && e["recurrence"] != null);
                var cancelled = events.Single(e => (string)e["recurringEventId"] == (string)review["id"]);
                Assert.Equal("cancelled", (string)cancelled["status"]);
                Assert.StartsWith("2026-12-28T16:00:00", (string)cancelled["originalStartTime"]["dateTime"]);
                // There is one map pair for each host event (Dentist, Holiday and the series), and
                // the cancelled instance adds none.
                Assert.Equal(3, s.MapPairs());
            }
        }

        [Fact]
        public void GoogleToReminderMakesTheHostACopyOfTheCalendar()
        {
            using (var s = new Stand())
            {
                s.Host("add", "--title", "Host only", "--start", "20261220T0930", "--end", "20261220T1030");
                // useDefault asks for the calendar's default reminder, which shows up on the host
                // as REMINDER:10.
                s.AddEvent(Stand.Timed("Default reminder", "2026-12-20T09:30:00Z", "2026-12-20T10:30:00Z", new { useDefault = true }));
                string series = (string)s.AddEvent(new { summary = "Series", start = new { date = "2026-12-21" }, end = new { date = "2026-12-22" }, recurrence = new[] { "RRULE:FREQ=WEEKLY;COUNT=5" } })["id"];
                // Item 1 of the instances is the second week, 21 + 7 = 28 December. Cancelling it
                // must reach the host as an all-day exception on that date.
                var instance = (Newtonsoft.Json.Linq.JObject)s.Api("GET", "calendars/primary/events/" + series + "/instances")["items"][1];
                instance["status"] = "cancelled";
                s.Api("PUT", "calendars/primary/events/" + (string)instance["id"], instance);
                Assert.Equal(1, s.Sync(null, "--type", "2"));
                Assert.Equal(new[] { "Default reminder", "Series" }, s.HostTitles());
                string list = s.Host("list");
                // The host-only reminder is removed, and the listing shows the event as one-time
                // and timed, with its start, end and reminder in host format.
                Assert.Contains("TITLE:Default reminder\nCONTENT:\nONETIME:1\nTIMED:1\nDTSTART:20261220T0930\nDTEND:20261220T1030\nREMINDER:10\n", list);
                Assert.Contains("REPEATRULE:RRULE:FREQ=WEEKLY;COUNT=5\nEXCEPTION:12/28/2026 00:00:00 AD:1\n", list);
            }
        }

        [Fact]
        public void FirstTwoWaySyncPairsEqualEventsAndCopiesTheRest()
        {
            using (var s = new Stand())
            {
                s.Host("add", "--title", "A", "--content", "alpha", "--start", "20261220T0930", "--end", "20261220T1030", "--reminder", "15");
                s.Host("add", "--title", "A", "--content", "alpha", "--start", "20261220T0930", "--end", "20261220T1030");
                s.Host("add", "--title", "B", "--start", "20261221T0930", "--end", "20261221T1030");
                s.AddEvent(new { summary = "A", description = "alpha", start = new { dateTime = "2026-12-20T09:30:00Z" }, end = new { dateTime = "2026-12-20T10:30:00Z" } });
                s.AddEvent(new { summary = "C", start = new { date = "2026-12-22" }, end = new { date = "2026-12-23" } });
                // Only one host A can pair with the single Google A. The other A and B are copied
                // to Google and C is copied to the host, which gives four pairs and the same
                // titles on both sides.
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                Assert.Equal(new[] { "A", "A", "B", "C" }, s.HostTitles());
                Assert.Equal(new[] { "A", "A", "B", "C" }, s.EventTitles());
                Assert.Equal(4, s.MapPairs());
            }
        }
    
        [Fact]
        public void NextTwoWaySyncCarriesEachSidesChanges()
        {
            using (var s = new Stand())
            {
                s.Host("add", "--title", "A", "--start", "20261220T0930", "--end", "20261220T1030");
                s.Host("add", "--title", "B", "--start", "20261221T0930", "--end", "20261221T1030");
                s.Host("add", "--title", "Café", "--start", "20261222T0930", "--end", "20261222T1030");
                string c = (string)s.AddEvent(Stand.Timed("C", "2026-12-22T08:00:00Z", "2026-12-22T09:00:00Z"))["id"];
                // A series with one instance changed in Google reaches the host as reminders 5 and 6.
                string series = (string)s.AddEvent(new { summary = "Series", start = new { dateTime = "2026-12-21T16:00:00Z" }, end = new { dateTime = "2026-12-21T17:00:00Z" }, recurrence = new[] { "RRULE:FREQ=WEEKLY" } })["id"];
                var instance = (Newtonsoft.Json.Linq.JObject)s.Api("GET", "calendars/primary/events/" + series + "/instances")["items"][1];
                instance["summary"] = "Series moved";
                s.Api("PUT", "calendars/primary/events/" + (string)instance["id"], instance);
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                // The map moves the stored sync times on by up to two seconds. Sleeping longer
                // than that makes the edits that follow newer than the last sync.
                Thread.Sleep(2500);
                s.Host("change", "2", "--title", "B changed");
                s.Api("DELETE", "calendars/primary/events/" + c);
                s.AddEvent(Stand.Timed("D", "2026-12-23T08:00:00Z", "2026-12-23T09:00:00Z"));
                // A change of non-ASCII letters alone.
                var cafe = s.Events().Single(e => (string)e["summary"] == "Café");
                cafe["summary"] = "Cafè";
                s.Api("PUT", "calendars/primary/events/" + (string)cafe["id"], cafe);
                // Deleting the series from Google takes the changed instance with it, so that one is
                // already gone when its own deletion follows.
                s.Host("delete", "5");
                s.Host("delete", "6");
                // The second sync must carry a host change, a Google deletion and a Google
                // addition, a title change of accents alone, and a series deleted on the host, all
                // without falling back to a full sync.
                Assert.Equal(1, s.Sync(null, "--type", "0", "--log", "1"));
                Assert.Equal(new[] { "A", "B changed", "Cafè", "D" }, s.HostTitles());
                Assert.Equal(new[] { "A", "B changed", "Cafè", "D" }, s.EventTitles());
                Assert.DoesNotContain("Reverting", s.Log);
            }
        }

        [Fact]
        public void AChangeMadeDuringASyncIsCarriedByTheNext()
        {
            using (var s = new Stand())
            {
                // Two hundred reminders make the first sync last long enough that the change made
                // two seconds in happens while it is running.
                s.ManyReminders(200);
                Assert.Equal(1, s.Sync(() => { Thread.Sleep(2000); s.Host("change", "1", "--title", "R1 changed"); }, "--type", "0"));
                Thread.Sleep(2500);
                // The first sync is not required to carry the change, but this second one must
                // bring it to Google.
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                Assert.Contains("R1 changed", s.EventTitles());
            }
        }

        [Fact]
        public void GoneHistoryFallsBackToAFullTwoWaySync()
        {
            using (var s = new Stand())
            {
                s.Host("add", "--title", "A", "--start", "20261220T0930", "--end", "20261220T1030");
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                Thread.Sleep(2500);
                // With the Google history gone after StartCalendar, the sync logs that it falls
                // back to a full two-way sync. A still ends up once on each side, with a single
                // pair, next to the new E.
                s.StartCalendar();
                s.AddEvent(Stand.Timed("E", "2026-12-23T08:00:00Z", "2026-12-23T09:00:00Z"));
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                Assert.Contains("Reverting to an initial full 2 way sync", s.Log);
                Assert.Equal(new[] { "A", "E" }, s.EventTitles());
                Assert.Equal(new[] { "A", "E" }, s.HostTitles());
                Assert.Equal(2, s.MapPairs());
            }
        }

        [Fact]
        public void CancelEndsTheSyncWithMinusOne()
        {
            using (var s = new Stand())
            {
                s.ManyReminders(300);
                // Escape, sent half a second in, cancels the upload of 300 reminders. The run ends
                // with -1, logs the cancel and leaves fewer than 300 events in the calendar.
                Assert.Equal(-1, s.Sync(() => { Thread.Sleep(500); Stand.Xdotool("key Escape"); }, "--type", "1"));
                Assert.Contains("User cancelled sync", s.Log);
                Assert.True(s.Events().Length < 300);
            }
        }

        [Fact]
        public void AutomatedRunStaysHidden()
        {
            using (var s = new Stand())
            {
                s.Host("add", "--title", "A", "--start", "20261220T0930", "--end", "20261220T1030");
                // --auto runs the sync without showing anything, so Shown stays 0 while the event
                // still reaches Google.
                Assert.Equal(1, s.Sync(null, "--type", "0", "--auto"));
                Assert.Equal(0, s.Shown);
                Assert.Equal(new[] { "A" }, s.EventTitles());
            }
        }
    }
}
