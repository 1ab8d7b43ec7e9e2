/*
 * End-to-end xUnit tests of the sync rules. Each test builds a Stand, syncs, changes the host, the
 * calendar or the ID map, syncs again, and checks the host list, the calendar events, the map and
 * the log. Every completed sync is expected to exit with 1.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RMGSync.Tests
{
    /// <summary>The rules of SyncEventsFast, run as the host runs the program.</summary>
    public class SyncRuleTests
    {
        /// <summary>
        /// E1 to E4 each get a different conflict between the two syncs. The expected result is
        /// that E1 disappears, E2 keeps the host title, E3 keeps the calendar title and E4 exists
        /// in both versions, giving four titles on each side and four map pairs.
        /// </summary>
        [Fact]
        public void ConflictingChangesFollowTheSixWayRules()
        {
            using (var s = new Stand())
            {
                foreach (string title in new[] { "E1", "E2", "E3", "E4" })
                    s.Host("add", "--title", title, "--start", "20261220T0930", "--end", "20261220T1030");
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                Thread.Sleep(2500);
                // This snapshot is taken before any change, and Id and Change both look events up
                // in it by their original titles.
                JObject[] events = s.Events();
                // Single throws unless exactly one event has the title.
                string Id(string title) => (string)events.Single(e => (string)e["summary"] == title)["id"];
                void Change(string title, string to)
                {
                    JObject e = events.Single(x => (string)x["summary"] == title);
                    e["summary"] = to;
                    // The whole event object, with only the summary edited, is sent back with PUT.
                    s.Api("PUT", "calendars/primary/events/" + (string)e["id"], e);
                }
                // Deleted on both sides.
                s.Host("delete", "1");
                s.Api("DELETE", "calendars/primary/events/" + Id("E1"));
                // Changed in the host, deleted in Google: the host's version goes back to Google.
                s.Host("change", "2", "--title", "E2 host");
                s.Api("DELETE", "calendars/primary/events/" + Id("E2"));
                // Deleted in the host, changed in Google: Google's version comes back to the host.
                s.Host("delete", "3");
                Change("E3", "E3 google");
                // Changed differently on both sides: both versions end up on both sides.
                s.Host("change", "4", "--title", "E4 host");
                Change("E4", "E4 google");
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                // Listed in sorted order to match HostTitles and EventTitles, so "E4 google" comes
                // before "E4 host".
                var expected = new[] { "E2 host", "E3 google", "E4 google", "E4 host" };
                Assert.Equal(expected, s.HostTitles());
                Assert.Equal(expected, s.EventTitles());
                Assert.Equal(4, s.MapPairs());
            }
        }

        [Fact]
        public void ExceptionWithoutAMappedSeriesIsSkipped()
        {
            using (var s = new Stand())
            {
                // A weekly series is created only in the calendar, so the first sync brings it to
                // the host.
                string series = (string)s.AddEvent(new { summary = "Series", start = new { dateTime = "2026-12-21T16:00:00Z" }, end = new { dateTime = "2026-12-21T17:00:00Z" }, recurrence = new[] { "RRULE:FREQ=WEEKLY" } })["id"];
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                string map = Path.Combine(s.DataDir, "IDMap.txt");
                // Dropping every line that starts with the series ID leaves the series unmapped.
                // The next edit needs at least two lines left, otherwise it throws.
                var lines = File.ReadAllLines(map).Where(l => !l.StartsWith(series)).ToList();
                lines[lines.Count - 2] = "0";
                File.WriteAllLines(map, lines);
                Thread.Sleep(2500);
                // Cancelling the third instance creates an exception whose parent the map no
                // longer knows.
                var instance = (JObject)s.Api("GET", "calendars/primary/events/" + series + "/instances")["items"][2];
                instance["status"] = "cancelled";
                s.Api("PUT", "calendars/primary/events/" + (string)instance["id"], instance);
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                // The log message is matched exactly, including its double space.
                Assert.Contains("Skipping adding an exception because the parent doesn't exist.  Parent's Google ID: " + series, s.Log);
                Assert.Equal(new[] { "Series" }, s.HostTitles());
                Assert.DoesNotContain("EXCEPTION", s.Host("list"));
            }
        }
    
        /// <summary>
        /// The first sync maps host reminder 1 to one event. The real service is then replaced on
        /// the same port by a listener returning a cancelled copy and a changed copy of that event
        /// under the same ID.
        /// </summary>
        [Fact]
        public void DuplicateGoogleEntriesFoldIntoTheLiveOne()
        {
            using (var s = new Stand())
            {
                s.Host("add", "--title", "A", "--start", "20261220T0930", "--end", "20261220T1030");
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                string id = (string)s.Events()[0]["id"];
                // Stopping the service frees its port for the listener, so CALENDAR_API_PORT stays
                // valid for the next sync.
                s.StopCalendar();
                // A calendar that lists an old deleted copy of the event beside its changed version.
                string updated = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                var items = new JArray(new JObject { ["id"] = id, ["status"] = "cancelled", ["updated"] = updated },
                    new JObject { ["id"] = id, ["status"] = "confirmed", ["summary"] = "A changed", ["updated"] = updated,
                        ["start"] = new JObject { ["dateTime"] = "2026-12-20T09:30:00Z" }, ["end"] = new JObject { ["dateTime"] = "2026-12-20T10:30:00Z" } });
                var listener = new HttpListener();
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", s.Port));
                listener.Start();
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        // Requests whose path ends in /events get the two copies; every other
                        // request gets a fixed timezone answer.
                        string answer = context.Request.Url.AbsolutePath.EndsWith("/events") ? new JObject { ["items"] = items }.ToString() : "{\"value\":\"Etc/GMT\"}";
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
                Assert.Equal(1, s.Sync(null, "--type", "0"));
                listener.Close();
                // Reminder 1 stays undeleted and takes the title of the confirmed copy.
                Assert.Contains("ID:1\nDELETED:0\nTITLE:A changed\n", s.Host("list"));
            }
        }
    }
}
