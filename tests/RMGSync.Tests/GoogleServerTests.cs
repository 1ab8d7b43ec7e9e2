/*
 * Tests GoogleServer's conversions between CommonEvent and the client library's Event in both
 * directions, and its rule for the last sync time. The conversion methods are non-public, so each
 * is called by name through the Call helper of the InProcess base. All tests use one GoogleServer
 * per test-class instance. xUnit builds a new instance for every test, so a setting that one test
 * changes, such as DefTimeZone or the default reminder minutes, does not carry into another.
 */
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace RMGSync.Tests
{
    public class GoogleServerTests : InProcess
    {
        private readonly GoogleServer server = new GoogleServer("user@example.com", "");

        /// <summary>
        /// ConvertCommon2Google takes its cursor by reference. The cursor goes in through the args
        /// array and is read back from the same slot after the call. Per the series test, cursor 0
        /// gives the series and leaves 1. Cursor n then gives the cancelled instance for exception
        /// n. When no exception is left, the cursor comes back as -1.
        /// </summary>
        private Event ToGoogle(CommonEvent ce, ref int cursor)
        {
            object[] args = { ce, cursor };
            var e = (Event)Call(server, "ConvertCommon2Google", args);
            cursor = (int)args[1];
            return e;
        }

        private Event ToGoogle(CommonEvent ce)
        {
            int cursor = 0;
            return ToGoogle(ce, ref cursor);
        }

        private CommonEvent ToCommon(Event e) => (CommonEvent)Call(server, "ConvertGoogle2Common_worker", e);

        /// <summary>
        /// The event runs from 09:30 on the 7th to 10:00 on the 8th, across midnight. The all-day
        /// case can therefore show that the end keeps its own date, 2026-03-08, rather than the
        /// start date.
        /// </summary>
        private static CommonEvent OneTime(bool timed, int reminder) => new CommonEvent
        {
            Title = "T", Onetime = true, Timed = timed, Reminder = reminder,
            Start = new DateTime(2026, 3, 7, 9, 30, 0), End = new DateTime(2026, 3, 8, 10, 0, 0),
        };

        /// <summary>
        /// Recurrence is left null, not an empty list, when no lines are passed.
        /// </summary>
        private static Event Google(EventDateTime start, EventDateTime end, Event.RemindersData reminders = null, params string[] recurrence) => new Event
        {
            Id = "g1", Summary = "T", Status = "confirmed", Start = start, End = end, Reminders = reminders,
            Recurrence = recurrence.Length == 0 ? null : recurrence,
        };

        private static EventDateTime At(DateTime t) => new EventDateTime { DateTime = t };
        private static EventDateTime Day(string date) => new EventDateTime { Date = date };

        [Fact]
        public void RemindersAndDatesGoToGoogleAsTheRulesSay()
        {
            Event popup = ToGoogle(OneTime(true, 15));
            Assert.False(popup.Reminders.UseDefault);
            Assert.Equal("popup", popup.Reminders.Overrides[0].Method);
            Assert.Equal(15, popup.Reminders.Overrides[0].Minutes);
            Assert.Equal(new DateTime(2026, 3, 7, 9, 30, 0), popup.Start.DateTime);
            Assert.True(ToGoogle(OneTime(true, -2)).Reminders.UseDefault);
            Event allDay = ToGoogle(OneTime(false, -2));
            Assert.False(allDay.Reminders.UseDefault);
            Assert.Null(allDay.Reminders.Overrides);
            Assert.Equal("2026-03-07", allDay.Start.Date);
            Assert.Equal("2026-03-08", allDay.End.Date);
            Event none = ToGoogle(OneTime(true, -1));
            Assert.False(none.Reminders.UseDefault);
            Assert.Null(none.Reminders.Overrides);
        }

        [Fact]
        public void ASeriesIsFollowedByOneCancelledInstancePerException()
        {
            server.DefTimeZone = "Etc/GMT";
            var ce = OneTime(true, -1);
            ce.Onetime = false;
            ce.GoogleID = "s1";
            ce.RepeatRule = "RRULE:FREQ=WEEKLY";
            ce.EndTimeZone = "Europe/Paris";
            ce.Exceptions.Add(new CmnEventException { ExceptionStart = new DateTime(2026, 3, 14, 9, 30, 0) });
            ce.Exceptions.Add(new CmnEventException { Allday = true, ExceptionStart = new DateTime(2026, 3, 21) });
            int cursor = 0;
            Event series = ToGoogle(ce, ref cursor);
            Assert.Equal(new[] { "RRULE:FREQ=WEEKLY" }, series.Recurrence);
            Assert.Equal("Etc/GMT", series.Start.TimeZone);
            Assert.Equal("Europe/Paris", series.End.TimeZone);
            Assert.Null(series.RecurringEventId);
            Assert.Equal(1, cursor);
            Event first = ToGoogle(ce, ref cursor);
            Assert.Equal(("s1", "cancelled", new DateTime(2026, 3, 14, 9, 30, 0)), (first.RecurringEventId, first.Status, first.OriginalStartTime.DateTime.Value));
            Assert.Equal(2, cursor);
            Event second = ToGoogle(ce, ref cursor);
            Assert.Equal("2026-03-21", second.OriginalStartTime.Date);
            Assert.Equal(-1, cursor);
            cursor = 0;
            // A one-time event has nothing to follow it, so the first call already ends with
            // cursor -1.
            ToGoogle(OneTime(true, -1), ref cursor);
            Assert.Equal(-1, cursor);
        }

        [Fact]
        public void GoogleEventsComeBackAsTheRulesSay()
        {
            // The default reminder length is a private field with no setter, so it is set through
            // reflection, to 30 here.
            typeof(GoogleServer).GetField("m_defReminderMinutes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(server, 30);
            var useDefault = new Event.RemindersData { UseDefault = true };
            // With UseDefault, a timed event takes the 30 set above, while an all-day event gets
            // -2. The unpadded date "2026-3-7" still parses to 7 March. Of the EXDATE and RRULE
            // lines, only the RRULE line ends up in RepeatRule.
            CommonEvent timed = ToCommon(Google(At(new DateTime(2026, 3, 7, 9, 30, 0)), At(new DateTime(2026, 3, 7, 10, 0, 0)), useDefault));
            Assert.True(timed.Timed);
            Assert.True(timed.Onetime);
            Assert.Equal(30, timed.Reminder);
            CommonEvent allDay = ToCommon(Google(Day("2026-3-7"), Day("2026-03-08"), useDefault, "EXDATE:20260314", "RRULE:FREQ=DAILY"));
            Assert.False(allDay.Timed);
            Assert.Equal(new DateTime(2026, 3, 7), allDay.Start);
            Assert.Equal(-2, allDay.Reminder);
            Assert.Equal("RRULE:FREQ=DAILY", allDay.RepeatRule);
            // With an email override of 60 and a popup override that has no minutes, the result is
            // 5: neither the 60 nor the default 30 comes back.
            var overrides = new Event.RemindersData { UseDefault = false, Overrides = new List<EventReminder> { new EventReminder { Method = "email", Minutes = 60 }, new EventReminder { Method = "popup" } } };
            Assert.Equal(5, ToCommon(Google(Day("2026-03-07"), Day("2026-03-08"), overrides)).Reminder);
            // A cancelled event needs no dates. It comes back deleted, keeping only its Google ID.
            CommonEvent cancelled = ToCommon(new Event { Id = "g2", Status = "cancelled" });
            Assert.True(cancelled.Deleted);
            Assert.Equal("g2", cancelled.GoogleID);
            // Each of these error cases is caught by its message. Two non-RRULE lines with no
            // RRULE fail one way. A timed start with an all-day end fails another way. A start
            // date written without dashes fails a third way.
            Assert.Contains("multiple non-RRULE", Assert.Throws<ApplicationException>(() => ToCommon(Google(Day("2026-03-07"), Day("2026-03-08"), null, "EXDATE:1", "EXDATE:2"))).Message);
            Assert.Contains("invalid date", Assert.Throws<ApplicationException>(() => ToCommon(Google(At(DateTime.Now), Day("2026-03-08")))).Message);
            Assert.Contains("invalid start date", Assert.Throws<ApplicationException>(() => ToCommon(Google(Day("20260307"), Day("2026-03-08")))).Message);
        }

        [Fact]
        public void ChildInstancesJoinTheirSeries()
        {
            var events = new List<CommonEvent>();
            Event series = Google(Day("2026-03-07"), Day("2026-03-08"), null, "RRULE:FREQ=WEEKLY");
            Call(server, "ConvertGoogle2Common", series, events, false);
            var cancelled = new Event { Id = "g1_20260314", RecurringEventId = "g1", Status = "cancelled", OriginalStartTime = Day("2026-03-14") };
            Assert.Same(events[0], Call(server, "ConvertGoogle2Common", cancelled, events, false));
            Assert.True(events[0].Exceptions[0].Allday);
            Assert.Equal(new DateTime(2026, 3, 14), events[0].Exceptions[0].ExceptionStart);
            var moved = Google(At(new DateTime(2026, 3, 21, 11, 0, 0)), At(new DateTime(2026, 3, 21, 12, 0, 0)));
            moved.Id = "g1_20260321";
            moved.RecurringEventId = "g1";
            moved.OriginalStartTime = Day("2026-03-21");
            Call(server, "ConvertGoogle2Common", moved, events, false);
            Assert.Equal(new[] { "g1", "g1_20260321" }, events.ConvertAll(e => e.GoogleID));
            Assert.Equal(2, events[0].Exceptions.Count);

            // When the series g9 is not in the list, its cancelled instance with the last argument
            // false yields null and adds nothing. The same instance, confirmed and passed with
            // true, is added as an OnlyException event under the series ID. Its exception is timed
            // because OriginalStartTime holds a DateTime.
            var orphans = new List<CommonEvent>();
            var orphan = new Event { Id = "g9_20260314", RecurringEventId = "g9", Status = "cancelled", OriginalStartTime = At(new DateTime(2026, 3, 14, 9, 0, 0)) };
            Assert.Null(Call(server, "ConvertGoogle2Common", orphan, orphans, false));
            Assert.Empty(orphans);
            orphan.Status = "confirmed";
            orphan.Start = At(new DateTime(2026, 3, 14, 9, 0, 0));
            orphan.End = At(new DateTime(2026, 3, 14, 10, 0, 0));
            Call(server, "ConvertGoogle2Common", orphan, orphans, true);
            Assert.True(orphans[0].OnlyException);
            Assert.Equal("g9", orphans[0].GoogleID);
            Assert.False(orphans[0].Exceptions[0].Allday);
        }

        [Fact]
        public void SyncTimeOnlyMovesForward()
        {
            Assert.Throws<ApplicationException>(() => server.SyncTime);
            Call(server, "UpdateSyncTime", (DateTime?)null);
            Assert.False(server.IsSyncTimeSet);
            Call(server, "UpdateSyncTime", new DateTime(2026, 3, 7, 10, 0, 0));
            Call(server, "UpdateSyncTime", new DateTime(2026, 3, 7, 9, 30, 0));
            Assert.Equal(new DateTime(2026, 3, 7, 10, 0, 0), server.SyncTime);
            Call(server, "UpdateSyncTime", (DateTime?)new DateTime(2026, 3, 7, 10, 5, 0));
            Assert.Equal(new DateTime(2026, 3, 7, 10, 5, 0), server.SyncTime);
        }
    }
}
