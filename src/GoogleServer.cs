/*
 * Keeps the account's primary calendar and the local CommonEvent list in step through the Calendar
 * v3 API. Every public operation first calls Login, which builds the CalendarService once and
 * caches the account's default time zone and default popup reminder for later conversions.
 * Outgoing events go through ConvertCommon2Google, driven by a counter that
 * AddCommonEventToCalendar loops on, so one local event becomes a series insert followed by one
 * cancelled instance per exception. Incoming pages are read in two passes, parents first and then
 * child instances, because ConvertGoogle2Common attaches each child to a parent already in the
 * list. Every request that returns an update stamp feeds UpdateSyncTime, which only moves SyncTime
 * forward, while progress and status go to the shared SyncWorker fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace RMGSync
{
    /// <summary>
    /// One instance holds one account's session and cached settings; its public methods are
    /// synchronous and block the calling thread on Login().Wait() and on retry sleeps of up to 150
    /// seconds each.
    /// </summary>
    class GoogleServer
    {
        /// <summary>
        /// Set by Login from the account settings or the fixed fallback; until Login runs it is
        /// null.
        /// </summary>
        public string DefTimeZone { get { return m_deftimezone; } set { m_deftimezone = value; } }
        /// <summary>
        /// Reading SyncTime before anything has set it throws, so callers check IsSyncTimeSet
        /// first, as UpdateSyncTime and AddEvents do.
        /// </summary>
        public DateTime SyncTime { get { if (!m_setsynctime) throw new ApplicationException("Attempted to get current Google sync time, without setting it."); return m_synctime; } set { m_setsynctime = true; m_synctime = value; } }
        public bool IsSyncTimeSet { get { return m_setsynctime; } }

        /// <summary>
        /// Set only at the very end of Login and never cleared here, so the time zone and reminder
        /// read at login are kept for the life of the object.
        /// </summary>
        private bool bLoggedIn;

        /// <summary>
        /// Used as the key under which the authorization token is stored, and as the local part in
        /// the detailed-log event link.
        /// </summary>
        private string username = "";
        private string password = "";

        /// <summary>
        /// Null until Login runs; every method that uses it calls Login first when bLoggedIn is
        /// false.
        /// </summary>
        private CalendarService cs;

        private string m_deftimezone = null;
        private DateTime m_synctime;
        private bool m_setsynctime = false;

        /// <summary>
        /// Holds -1 when the calendar has no usable default popup reminder;
        /// ConvertGoogle2Common_worker copies it into timed events that use the calendar default.
        /// </summary>
        private int m_defReminderMinutes = -1;

        /// <summary>
        /// Only stores the values; no request is made until the first operation calls Login.
        /// </summary>
        public GoogleServer(string user, string pass)
        {
            username = user;
            password = pass;
        }

        /// <summary>
        /// Returns the event's own zone name when it is non-empty, otherwise the account default;
        /// for example null or "" gives DefTimeZone, while "Europe/Paris" comes back unchanged.
        /// Only the recurring timed branch of ConvertCommon2Google sets a TimeZone, so this is its
        /// only user.
        /// </summary>
        private string getGTimeZone(string cmnTZ)
        {
            if (cmnTZ == null || cmnTZ.Length <= 0)
                return DefTimeZone;
            return cmnTZ;
        }

        /// <summary>
        /// Runs the whole sign-in once per instance: browser-based authorization with the token
        /// cached in a FileDataStore folder, service creation, then two settings reads. Each
        /// settings read has its own catch, so a failure falls back to the fixed zone or -1 instead
        /// of aborting the login.
        /// </summary>
        private async Task Login()
        {
            if (bLoggedIn)
                return;

            // Authenticate
            UserCredential credential;
            // The Calendar scope grants read and write access; because the token store is keyed by
            // username, different user names get separate stored tokens. If this throws, bLoggedIn
            // stays false and the next operation retries the whole login.
            credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets
                {
                    ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                    ClientSecret = "YOUR_CLIENT_SECRET"
                },
                new[] { CalendarService.Scope.Calendar },
                username,
                CancellationToken.None,
                                new FileDataStore("Remind-Me\\GSync"));


            // Create Google Calendar API service.
            cs = new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = Properties.Settings.Default.CalendarApiUri,
                ApplicationName = string.Format("RalletorSoftware-{0}-v{1}", Constants.szGSyncAppName, Constants.VERSION),
            });

            // Get default time zone
            try
            {
                // Execute is the synchronous form of the request and throws on failure, which
                // lands in the catch below.
                Setting settingsTimezone = cs.Settings.Get("timezone").Execute();
                DefTimeZone = settingsTimezone.Value;

                // An empty setting is treated the same as a failed read.
                if (DefTimeZone == null || DefTimeZone.Length <= 0)
                    DefTimeZone = kszdeftimezone;
            }
            catch
            {
                DefTimeZone = kszdeftimezone;
            }

            // Get default reminder time
            try
            {
                // Reset first so that when no default reminder qualifies, the value stays -1.
                m_defReminderMinutes = -1;
                CalendarListEntry primaryCalendar = cs.CalendarList.Get("primary").Execute();
                // Takes the first popup reminder whose minutes lie in 0..40320 inclusive; email
                // reminders and out-of-range values are skipped. For example, defaults of email
                // 10, popup 30, popup 5 give 30. A null DefaultReminders makes the foreach throw a
                // NullReferenceException, which the catch turns into -1.
                foreach (var myreminder in primaryCalendar.DefaultReminders)
                {
                    if (myreminder.Method != "popup")
                        continue;
                    if (!myreminder.Minutes.HasValue)
                        continue;
                    if (myreminder.Minutes.Value < 0)
                        continue;
                    if (myreminder.Minutes.Value > 40320)
                        continue;
                    m_defReminderMinutes = myreminder.Minutes.Value;
                    break;
                }
            }
            catch
            {
                m_defReminderMinutes = -1;
            }

            // Reached only when authorization and service creation succeeded; the two settings
            // reads cannot stop it, since their failures are caught.
            bLoggedIn = true;
        }

        /// <summary>
        /// Converts one local event into one API event per call, using nExceptionHelper as a cursor
        /// shared with AddCommonEventToCalendar. On 0 it builds the one-time event or the recurring
        /// series; on n of 1 or more it builds a cancelled instance for Exceptions[n-1]. It then
        /// sets the cursor to the next exception or to -1 when done. With two exceptions the cursor
        /// runs 0, 1, 2, -1, giving the series, exception 0 and exception 1.
        /// </summary>
        private Event ConvertCommon2Google(CommonEvent cmnevent, ref int nExceptionHelper)
        {
            // Logged only on the first call, so a series with several exceptions is logged once.
            if (nExceptionHelper == 0)
                SyncWorker.OurLogger.LogCommonEvent(cmnevent, LogLevels.Detailed);

            Event gcalev = new Event();

            gcalev.Summary = cmnevent.Title;
            gcalev.Description = cmnevent.Content;
            gcalev.Start = new EventDateTime();
            gcalev.End = new EventDateTime();
            // Reminders is always created here, so every returned event carries a reminder setting
            // chosen at the end.
            gcalev.Reminders = new Event.RemindersData();

            if (cmnevent.Onetime)
            {
                // Add single non-recurring event
                if (cmnevent.Timed)
                {
                    // Unlike the recurring branch, no TimeZone is set on one-time timed events.
                    gcalev.Start.DateTime = cmnevent.Start;
                    gcalev.End.DateTime = cmnevent.End;
                }
                else
                {
                    // All-day events use zero-padded year-month-day text, so month 3 and day 7
                    // become "03" and "07"; the End date is taken from End as stored, with no day
                    // added.
                    gcalev.Start.Date = String.Format("{0}-{1:00}-{2:00}", cmnevent.Start.Year, cmnevent.Start.Month, cmnevent.Start.Day);
                    gcalev.End.Date = String.Format("{0}-{1:00}-{2:00}", cmnevent.End.Year, cmnevent.End.Month, cmnevent.End.Day);
                }

                // A one-time event ignores its exceptions, so the caller makes exactly one insert.
                nExceptionHelper = -1;
            }
            else if (nExceptionHelper == 0)
            {
                // Add recurring event
                List<string> ards = new List<string>();
                // The stored rule is sent verbatim as the only recurrence entry; the reverse
                // conversion reads it back from the entry containing "RRULE".
                ards.Add(cmnevent.RepeatRule);
                gcalev.Recurrence = ards;

                if (cmnevent.Timed)
                {
                    gcalev.Start.DateTime = cmnevent.Start;
                    gcalev.Start.TimeZone = getGTimeZone(cmnevent.StartTimeZone);
                    
                    gcalev.End.DateTime = cmnevent.End;
                    gcalev.End.TimeZone = getGTimeZone(cmnevent.EndTimeZone);
                }
                else
                {
                    gcalev.Start.Date = String.Format("{0}-{1:00}-{2:00}", cmnevent.Start.Year, cmnevent.Start.Month, cmnevent.Start.Day);
                    gcalev.End.Date = String.Format("{0}-{1:00}-{2:00}", cmnevent.End.Year, cmnevent.End.Month, cmnevent.End.Day);
                }

                // Decides whether the caller loops again to cancel exception instances.
                if (cmnevent.Exceptions.Count > 0)
                    nExceptionHelper = 1;
                else
                    nExceptionHelper = -1;
            }
            else
            {
                // The cursor is 1-based for exceptions, so cursor 1 addresses Exceptions[0].
                int exceptionindex = nExceptionHelper - 1;

                gcalev.OriginalStartTime = new EventDateTime();
                // OriginalStartTime identifies which instance of the series is meant: a Date
                // string for all-day exceptions, a DateTime otherwise.
                if (cmnevent.Exceptions[exceptionindex].Allday)
                {
                    gcalev.OriginalStartTime.Date = String.Format("{0}-{1:00}-{2:00}", cmnevent.Exceptions[exceptionindex].ExceptionStart.Year,
                                                                                                  cmnevent.Exceptions[exceptionindex].ExceptionStart.Month,
                                                                                                  cmnevent.Exceptions[exceptionindex].ExceptionStart.Day);
                }
                else
                {
                    gcalev.OriginalStartTime.DateTime = cmnevent.Exceptions[exceptionindex].ExceptionStart;
                }

                // GoogleID holds the series id written back by the insert earlier in the same
                // AddCommonEventToCalendar loop; this non-null RecurringEventId is how the caller
                // tells an exception from an insert.
                gcalev.RecurringEventId = cmnevent.GoogleID;
                // Cancelled status removes that single instance from the series when
                // AddRecurringException applies it.
                gcalev.Status = "cancelled";

                // With three exceptions, cursor 1 and 2 advance to 2 and 3, and cursor 3 ends at
                // -1 because 3 > 3 is false.
                if (cmnevent.Exceptions.Count > nExceptionHelper)
                    nExceptionHelper++;
                else
                    nExceptionHelper = -1;
            }

            // Add reminders
            if (cmnevent.Reminder >= 0)
            {
                // A non-negative Reminder becomes a single popup override with that many minutes
                // and switches the calendar default off, so 0 means a popup at the start time.
                EventReminder rd = new EventReminder();
                rd.Minutes = cmnevent.Reminder;
                rd.Method = "popup";
                gcalev.Reminders.UseDefault = false;
                List<EventReminder> ards = new List<EventReminder>();
                ards.Add(rd);
                gcalev.Reminders.Overrides = ards;
            }
            else if (cmnevent.Reminder == -2)
            {
                // Reminder -2 means no reminders at all for untimed events and the calendar
                // default for timed ones; the reverse conversion produces -2 for untimed events
                // that use the default.
                if (!cmnevent.Timed)
                    gcalev.Reminders.UseDefault = false;
                else
                    gcalev.Reminders.UseDefault = true;
                gcalev.Reminders.Overrides = null;
            }
            else
            {
                // Any other negative value, such as -1, sends the event with no reminders.
                gcalev.Reminders.UseDefault = false;
                gcalev.Reminders.Overrides = null;
            }

            return gcalev;
        }


        /// <summary>
        /// Null on either side never matches, even when both are null, so events without an id are
        /// never linked as parent and child.
        /// </summary>
        private static bool CompareGoogleIDs(string gid1, string gid2)
        {
            if (gid1 == null || gid2 == null)
                return false;
            if (gid1 == gid2)
                return true;
            return false;
        }

        /// <summary>
        /// Sends one local event as an insert plus any exception cancellations, looping until the
        /// converter's cursor reaches -1. The series must be inserted first because the later
        /// exception events take its new id from cevent.GoogleID. The caller's CommonEvent is
        /// changed: its GoogleID is overwritten with the new id.
        /// </summary>
        private void AddCommonEventToCalendar(CommonEvent cevent)
        {
            // Here we want to add as many exceptions and Onetimes as necessary,
            // only adding one repeating event
            int nExceptionHelper = 0;

            while(nExceptionHelper != -1)
            {
                Event gcalev = ConvertCommon2Google(cevent, ref nExceptionHelper);

                if (gcalev.RecurringEventId == null)
                {
                    // The insert always goes to the primary calendar, and the returned id replaces
                    // any earlier GoogleID, which UpdateEvents relies on after deleting the old
                    // copy.
                    Event createdEvent = cs.Events.Insert(gcalev, "primary").Execute();
                    cevent.GoogleID = createdEvent.Id;

                    // The server's Updated stamp moves the sync high-water mark forward.
                    UpdateSyncTime(createdEvent.Updated);
                }
                else
                {
                    AddRecurringException(gcalev);
                }
            }
        }

        /// <summary>
        /// Cancels one instance of a recurring series: lists the series' instances page by page,
        /// finds the one whose start date matches OriginalStartTime, sets it to cancelled and sends
        /// an update. Paging stops once a page shows an instance later than the target, on the
        /// premise that instances come in date order. When nothing matches, the problem is logged
        /// and shown to the user, and the add carries on without throwing.
        /// </summary>
        private void AddRecurringException(Event e)
        {
            // Reuse this within the function to keep number of requests low
            EventsResource.InstancesRequest er = cs.Events.Instances("primary", e.RecurringEventId);

            // The same request object is reused with a page token for later pages, keeping one
            // request per page.
            Events page = er.Execute();
            bool bFound = false;
            bool bBailOut = false;

            while (true)
            {
                // this all assumes the events are in time frame order
                for (int cnt = page.Items.Count, i = 0; i < cnt; i++)
                {
                    // All-day targets are matched by exact equality of the date strings.
                    if (e.OriginalStartTime.Date != null)
                    {
                        // all day event 
                        if (e.OriginalStartTime.Date == page.Items[i].Start.Date)
                        {
                            bFound = true;
                        }
                        else
                        {
                            // Both strings are parsed so their order can be compared; when the
                            // target day is earlier than this instance, bBailOut is set. The rest
                            // of the page is still scanned, but no further pages are fetched.
                            DateTime? ex_date = myDate2DateTime(page.Items[i].Start.Date);
                            DateTime? orig_date = myDate2DateTime(e.OriginalStartTime.Date);
                            if (ex_date.HasValue && orig_date.HasValue)
                            {
                                if(orig_date.Value.CompareTo(ex_date.Value) < 0)
                                    bBailOut = true;
                            }
                        }
                    }
                    else 
                    { 
                        // Timed targets match on the calendar date only, so an instance on the
                        // same day at a different hour counts as found.
                        if (e.OriginalStartTime.DateTime.HasValue && page.Items[i].Start.DateTime.HasValue)
                        {
                            // timed event
                            if (e.OriginalStartTime.DateTime.Value.Date.Equals(page.Items[i].Start.DateTime.Value.Date))
                                bFound = true;
                            else
                            {
                                // we are making the assumption that the event list is sorted
                                // in date order, and that it starts at the recurring event
                                // first start.  If so, we can bail out once we reach a date
                                // later than ours... AND avoid having to load any additional
                                // pages of results
                                if (e.OriginalStartTime.DateTime.Value.CompareTo(page.Items[i].Start.DateTime.Value) < 0)
                                    bBailOut = true;
                            }
                        }
                        else
                        {
                            // ApplicationException is not among the types AddEvents retries, so it
                            // ends the whole add.
                            throw new ApplicationException("Exception with no OriginalStartTime found");
                        }
                    }

                    // The first match is changed and sent back with Update, and the method returns
                    // at once, so reaching the code after the loop means no match was found.
                    if (bFound)
                    {
                        Event myEvent = page.Items[i];
                        myEvent.Status = "cancelled";
                        Event updatedEvent = cs.Events.Update(myEvent, "primary", myEvent.Id).Execute();
                        UpdateSyncTime(updatedEvent.Updated);
                        return;
                    }
                }

                // Stops on the last page or as soon as a page has shown an instance past the
                // target.
                if (page.NextPageToken == null || bBailOut)
                    break;
                // grab next page if not found
                er.PageToken = page.NextPageToken;
                page = er.Execute();
            }

            if (!bFound)
            {
                // If we've gotten this far without a search hit, throw a MB with error details and continue
                string szExceptionDate;
                // The message uses the Date string for all-day targets and the date part of
                // DateTime for timed ones.
                if (e.OriginalStartTime.Date != null)
                    szExceptionDate = e.OriginalStartTime.Date;
                else if (e.OriginalStartTime.DateTime.HasValue)
                    szExceptionDate = e.OriginalStartTime.DateTime.Value.Date.ToString();
                else
                    szExceptionDate = "unknown date";

                string szMessage = String.Format("Invalid exception in event \"{0}\" for date \"{1}\"", e.Summary, szExceptionDate);

                SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                // The message box blocks the sync until the user dismisses it, then the remaining
                // exceptions and events are processed.
                MessageBox.Show(szMessage, Constants.szGSyncAppName);
            }
        }

        /// <summary>
        /// Inserts each event with up to six attempts, then runs a duplicate check if any attempt
        /// had to be retried. After failures 1 to 5 it waits 30, 60, 90, 120 and 150 seconds; the
        /// sixth failure is rethrown, so one event can stall the run for 450 seconds. Progress
        /// moves over nJobPercent points as events succeed.
        /// </summary>
        public void AddEvents(List<CommonEvent> eventlist, int nJobPercent)
        {
            SyncWorker.Status = String.Format("Adding {0} Events to Google", eventlist.Count);

            // An empty list returns before logging in, and only sets the sync time to now when
            // nothing has set it yet.
            if (eventlist.Count == 0)
            {
                // We need to also have SOME way to update the sync time of the server... just a GetAllEvents?
                // Somehow I don't think that's smart.  More likely to use list of the Calendars, or settings
                if (!IsSyncTimeSet)
                    UpdateSyncTime(DateTime.Now);
                return;
            }

            if (!bLoggedIn)
                Login().Wait();

            // Track our position in the total job
            int nCurpercent = SyncWorker.PercentDone;
            // Counts successes only; progress is baseline plus successes over list size times
            // nJobPercent, so with baseline 20, 3 of 10 added and a share of 30 it shows 20 + 9 =
            // 29.
            int nEventCount = 0;

            List<CommonEvent> tryagain = new List<CommonEvent>();

            // Taken before any insert, so the duplicate check lists every event changed during
            // this run.
            DateTime OCErrorTime = DateTime.Now;

            // The batching seems to run into lots of problems for larger groups of events, so unless I find a way to make it more
            // reliable, we're going to insert individually
            foreach (CommonEvent e in eventlist)
            {
                for(int j = 0; j < 6; j++)
                {
                try
                {
                    // A failure partway through, after the series insert but during its
                    // exceptions, retries the whole event, including the series insert.
                    AddCommonEventToCalendar(e);
                    nEventCount++;
                    break;
                }
                catch (Google.GoogleApiException gae)
                {
                    if (j < 5)
                    {
                        // The wait grows by 30 seconds per attempt: attempt index 0 waits 30 s,
                        // index 4 waits 150 s.
                        int nWaitSeconds = (j + 1) * 30;
                        string szMessage = String.Format("Google API exception received when adding \"{0}\" to Google calendar.  Waiting {1} seconds to retry...\n\t{2}:{3}",
                                                                    e.Title,
                                                                    nWaitSeconds,
                                                                    Enum.GetName(typeof(HttpStatusCode), gae.HttpStatusCode),
                                                                    gae.Message);
                        SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);

                        // The event is added once per failed attempt, so an event retried twice
                        // appears twice in tryagain.
                        tryagain.Add(e);
                        Thread.Sleep(nWaitSeconds * 1000);
                    }
                    else
                    {
                            // Only the API-error path shows a message box before rethrowing; the
                            // cancellation path below rethrows silently.
                            string szMessage = String.Format("Unable to add event \"{0}\" to Google calendar", e.Title);
                        SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                        MessageBox.Show(szMessage, Constants.szGSyncAppName);
                        throw gae;
                    }
                }
                catch (OperationCanceledException oce)
                {
                    if (j < 5)
                    {
                        int nWaitSeconds = (j + 1) * 30;
                        string szMessage = String.Format("Operation cancelled exception received when adding \"{0}\" to Google calendar.  Waiting {1} seconds to retry...",
                                                                    e.Title,
                                                                    nWaitSeconds);
                        SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);

                        tryagain.Add(e);
                        Thread.Sleep(nWaitSeconds * 1000);
                    }
                    else
                    {
                        throw oce;
                    }
                }
                }// j for loop

                // This assumes the eventlist is 100% to be added.  In addition, its job percentage is
                // nJobPercent, so we'll adjust our percent done by however much we've done of this job
                SyncWorker.PercentDone = nCurpercent + (int)(((double)nEventCount / eventlist.Count) * nJobPercent);
                // nEventCount counts successes only, so this text can lag behind the loop position
                // when events failed and were rethrown.
                SyncWorker.Status = String.Format("Adding {0} Events to Google.  Currently at {1}.", eventlist.Count, nEventCount);
            }

            // The following handles duplicate events that arose from a combination of operation cancelled
            // exceptions.  It simply lists the modified events to which we've just added, and if there are any
            // not in the local date, but with the same title, deletes them.
            if (tryagain.Count > 0)
            {
                // Only runs when at least one attempt was retried, which is when the server may
                // hold a copy the local event no longer points to.
                string szMessage = String.Format("Checking for possible duplicates due to operation cancelled exceptions...");
                SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);

                // Get list of modified events
               List<CommonEvent> dblist = GetModDelEvents(OCErrorTime, 0, null, false);
                // The list comes from GetModDelEvents since OCErrorTime without deleted events or
                // a mapper and with no share of the progress; that call also updates status and
                // SyncTime.
                foreach(CommonEvent cev in dblist)
                {
                    bool bFound = false;

                    // First see if it's in the eventlist that we're adding
                    foreach (CommonEvent e in eventlist)
                    {
                        // An id match means the event is the copy whose id was written back into
                        // the local event, so it is kept.
                        if (e.GoogleID == cev.GoogleID)
                        {
                            bFound = true;
                            break;
                        }
                    }

                    // If not, see if it's in the try again list
                    if (!bFound)
                    {
                        // Any other changed event whose title matches a retried event is deleted,
                        // and that tryagain entry is removed, so each entry accounts for at most
                        // one server-side deletion.
                        for (int i = 0; i < tryagain.Count; i++)
                        {
                            // Perhaps not the 100% most reliable way to check the events are the same, but we can't compare GIDs yet, and I'm pretty confident we won't get similar titles
                            if (tryagain[i].Title == cev.Title)
                            {
                                szMessage = String.Format("\tFound/Deleting duplicate: {0}", cev.Title);
                                SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);

                                // If so, delete the modified serverside event and drop it from the try again list
                                cs.Events.Delete("primary", cev.GoogleID).Execute();
                                tryagain.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
            }

            // Sets the sync time to now only if no insert or listing in this run already set it.
            if (!IsSyncTimeSet)
                UpdateSyncTime(DateTime.Now);
        }

        /// <summary>
        /// Empties the primary calendar with one Clear request; a 403 switches to listing every
        /// event and deleting them one at a time, and any other API error is rethrown. If the
        /// fallback fails, the user chooses between carrying on and rethrowing.
        /// </summary>
        public void DeleteAllEvents()
        {
            SyncWorker.Status = "Clearing All Google Events";

            if (!bLoggedIn)
                Login().Wait();

            bool bRetryWithGetAll = false;

            try
            {
                cs.Calendars.Clear("primary").Execute();
            }
            catch(Google.GoogleApiException gae)
            {
                // Only Forbidden triggers the fallback; other status codes leave the calendar as
                // it is and propagate.
                if (gae.HttpStatusCode == HttpStatusCode.Forbidden)
                {
                    bRetryWithGetAll = true;
                    string szMessage = String.Format("Permission denied while trying to clear calendar, deleting all events individually...");
                    SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                }
                else
                    throw gae;
            }

            if (bRetryWithGetAll)
            {
                // This should only ever conceivably overflow if the application is used with multiple users
                try
                {
                    // GetAllEvents also advances SyncTime, with no share of the progress bar, and
                    // DeleteEvents applies its own six-attempt retry to each event.
                    List<CommonEvent> Google_List = GetAllEvents(0);
                    DeleteEvents(Google_List);

                    // Don't think we need to update GSynctime directly anymore, that should always be 
                    // accomplished through the Get calls
                }
                catch (Exception e2)
                {
                    SyncWorker.OurLogger.Log("Unable to clear all Google events", LogLevels.Standard);
                    DialogResult result = MessageBox.Show("Unable to clear all Google events.  Continue anyway?",
                                                            Constants.szGSyncAppName,
                                                            MessageBoxButtons.YesNo);
                    // Answering Yes swallows the error and returns normally with the calendar
                    // possibly not empty.
                    if (result == DialogResult.No)
                        throw e2;
                }
            }
        }

        /// <summary>
        /// Parses year-month-day text by splitting at the first two dashes, so "12-3-7" gives year
        /// 12, month 3, day 7 at midnight. Fewer than two dashes gives null; non-numeric parts make
        /// int.Parse throw, out-of-range values make the DateTime constructor throw, and null input
        /// throws.
        /// </summary>
        private DateTime? myDate2DateTime(string szdate)
        {
            int nFirstDash = szdate.IndexOf('-');
            if (nFirstDash == -1) return null;

            int nSecondDash = szdate.IndexOf('-', nFirstDash + 1);
            if (nSecondDash == -1) return null;

            int year = int.Parse(szdate.Substring(0, nFirstDash));
            int month = int.Parse(szdate.Substring(nFirstDash + 1, nSecondDash - (nFirstDash + 1)));
            int day = int.Parse(szdate.Substring(nSecondDash + 1));

            return new DateTime(year, month, day, 0, 0, 0);
        }

        /// <summary>
        /// Converts one API event into a CommonEvent: id and deletion flag always, then title,
        /// content, start and end, repeat rule and reminder for live events. Invalid or mixed start
        /// and end forms, and recurrence lists with several entries but no RRULE, throw
        /// ApplicationException, which ends the listing that called it.
        /// </summary>
        private CommonEvent ConvertGoogle2Common_worker(Event gevent)
        {
            if (gevent.RecurringEventId == null)
                SyncWorker.OurLogger.Log(String.Format("ConvertGoogle2Common_worker start (parent)"), LogLevels.Detailed);
            else
                SyncWorker.OurLogger.Log(String.Format("ConvertGoogle2Common_worker start (child)"), LogLevels.Detailed);

            CommonEvent cmnev = new CommonEvent();

            cmnev.GoogleID = gevent.Id;
            SyncWorker.OurLogger.Log(String.Format("ConvertGoogle2Common_worker after ID: {0}", cmnev.GoogleID), LogLevels.Detailed);
            // A cancelled event comes back with only GoogleID and Deleted set, since the API may
            // omit the other fields for cancelled items.
            if (gevent.Status == "cancelled")
            {
                cmnev.Deleted = true;
            }
            else
            {
                cmnev.Deleted = false;
            }

            if (cmnev.Deleted)
                return cmnev;

            cmnev.Title = gevent.Summary;
            SyncWorker.OurLogger.Log(String.Format("ConvertGoogle2Common_worker after Title: {0}", cmnev.Title), LogLevels.Detailed);

            // The link is built and logged only at Detailed level: event id, a space and the
            // user's local part plus "@m", encoded as Base64 of the UTF-8 bytes with padding
            // removed.
            if(SyncWorker.OurLogger.LogLevel >= LogLevels.Detailed)
            {
                // try to pull an acutal link
                // First create local portion of event URL as 'username@m'
                string sztest = username.Split('@')[0] + "@m";
                // Combine eventID and test to form event_id
                string szeidattempt = cmnev.GoogleID + " " + sztest;
                // google advises encoding this event_id as Base64 (eg XYZ@google.com value becomes WFl6QGdvb2dsZS5jb20=)
                string szbase64eid = Convert.ToBase64String(Encoding.UTF8.GetBytes(szeidattempt));
                // remove trailing equals signs
                szbase64eid = szbase64eid.Replace("=", "");
                // append google URL and eventID to obtain direct URL eg https://www.google.com/calendar/event?eid=WFl6QGdvb2dsZS5jb20
                string szeventlink = "https://www.google.com/calendar/event?eid=" + szbase64eid;

                SyncWorker.OurLogger.Log(String.Format("ConvertGoogle2Common_worker event link: {0}", szeventlink), LogLevels.Detailed);
            }

            cmnev.Content = gevent.Description;

            // Only parse on DateTime or date values, not both
            if (gevent.Start.DateTime.HasValue && gevent.End.DateTime.HasValue)
            {
                // Timed requires both Start and End to carry a DateTime; a Start DateTime with an
                // End Date falls through to the all-day test and then to the throw.
                cmnev.Timed = true;

                cmnev.Start = gevent.Start.DateTime.Value;
                cmnev.End = gevent.End.DateTime.Value;
            }
            else if (gevent.Start.Date != null && gevent.End.Date != null)
            {
                // Saving for potential single day, multi day events
                cmnev.Timed = false;

                SyncWorker.OurLogger.Log(String.Format("ConvertGoogle2Common_worker before dates: {0} - {1}", gevent.Start.Date, gevent.End.Date), LogLevels.Detailed);


                // All-day text is parsed with myDate2DateTime; a null result from missing dashes
                // throws with the event's title and text.
                DateTime? start = myDate2DateTime(gevent.Start.Date);
                DateTime? end = myDate2DateTime(gevent.End.Date);

                if (start.HasValue)
                    cmnev.Start = start.Value;
                else
                    throw new ApplicationException(String.Format("Google event with invalid start date: {0} : {1}", gevent.Summary, gevent.Start.Date));

                if (end.HasValue)
                    cmnev.End = end.Value;
                else
                    throw new ApplicationException(String.Format("Google event with invalid end date: {0} : {1}", gevent.Summary, gevent.End.Date));
            }
            else
            {
                throw new ApplicationException(String.Format("Google event with invalid date: {0}", gevent.Summary));
            }

            // Events without a recurrence list, including child instances, become one-time events.
            if (gevent.Recurrence == null)
            {
                cmnev.Onetime = true;
            }
            else
            {
                cmnev.Onetime = false;

                // Assume (for now at least) that we'll only ever have one valid recurrence rule per event
                // So find and parse the one RRULE that *should* be there any way
                if (gevent.Recurrence.Count == 1)
                {
                    // A single entry is kept even when it lacks "RRULE"; only a warning is logged.
                    cmnev.RepeatRule = gevent.Recurrence[0];
                    if (!cmnev.RepeatRule.Contains("RRULE"))
                    {
                        // Handle invalid repeat rules in some way
                        string szMessage = String.Format("WARNING: Google event \"{0}\" has an invalid recurrence rule: {1}", gevent.Summary, cmnev.RepeatRule);
                        SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                    }
                }
                else
                {
                    // With several entries, the first one containing "RRULE" becomes the rule and
                    // EXDATE or similar entries are dropped; if none contains it, the method
                    // throws and lists all entries.
                    bool bFound = false;
                    for (int i = 0; i < gevent.Recurrence.Count; i++)
                    {
                        if (gevent.Recurrence[i].Contains("RRULE"))
                        {
                            bFound = true;
                            cmnev.RepeatRule = gevent.Recurrence[i];
                            break;
                        }
                    }
                    if (!bFound)
                    {
                        // At this point we just want to list what kind of recurrence rules we have, so we can further diagnose the problem
                        // presumably this will be multiple EXRULE entries, with the odd exception of multiple EXDATES 
                        string szrecurrentrules = "";

                        for (int i = 0; i < gevent.Recurrence.Count; i++)
                        {
                            szrecurrentrules += string.Format("\nRule {0}: {1}", i, gevent.Recurrence[i]);
                        }

                        throw new ApplicationException(String.Format("Google event with multiple non-RRULE recurrence rules: {0}\n{1}", gevent.Summary, szrecurrentrules));
                    }
                }
            }


            // Reminders?
            if (gevent.Reminders != null)
            {
                // UseDefault gives timed events the account default read at login, which may be -1
                // for none, and untimed events -2. Otherwise the first popup override wins, with 5
                // minutes when its Minutes is null. With no popup override, Reminder keeps
                // whatever value a new CommonEvent starts with.
                if (gevent.Reminders.UseDefault.HasValue && gevent.Reminders.UseDefault.Value == true)
                {
                    if (cmnev.Timed)
                        cmnev.Reminder = m_defReminderMinutes;
                    else
                        cmnev.Reminder = -2;
                }
                else if (gevent.Reminders.Overrides != null)
                {
                    foreach (EventReminder rd in gevent.Reminders.Overrides)
                    {
                        if (rd.Method == "popup")
                        {
                            cmnev.Reminder = rd.Minutes.GetValueOrDefault(5);   // average default time
                            break;
                        }
                    }
                }
            }

            return cmnev;
        }

        /// <summary>
        /// Adds one API event to the running list and returns what was added or touched. A parent
        /// is converted and appended. A child yields a CmnEventException attached to the parent
        /// already in the list; if the parent is absent and parentless events are allowed, a parent
        /// is built from the child itself. A confirmed child is also appended as its own event. The
        /// return is null when a child has no parent, parentless events are not allowed and the
        /// child is not confirmed.
        /// </summary>
        private CommonEvent ConvertGoogle2Common(Event gevent, List<CommonEvent> events, bool bAllowParentlessEvents)
        {
            // This code assumes that the parent event will always come first
            // or, best case, at least in the same call as the listing of child exceptions

            // Add parent
            if (gevent.RecurringEventId == null)
            {
                CommonEvent temp = ConvertGoogle2Common_worker(gevent);
                SyncWorker.OurLogger.LogCommonEvent(temp, LogLevels.Detailed);
                events.Add(temp);
                return temp;
            }

            CommonEvent parent = null;
            // Built before the parent lookup; when there is no parent and none may be created, it
            // is discarded.
            CmnEventException except = new CmnEventException();

            // Process exception
            if (gevent.OriginalStartTime.DateTime.HasValue)
            {
                except.Allday = false;
                except.ExceptionStart = gevent.OriginalStartTime.DateTime.Value;
            }
            else if (gevent.OriginalStartTime.Date != null)
            {
                except.Allday = true;

                DateTime? New_dt = myDate2DateTime(gevent.OriginalStartTime.Date);

                if (New_dt.HasValue)
                    except.ExceptionStart = New_dt.Value;
                else
                    throw new ApplicationException(String.Format("Google child event with invalid original start date: {0} : {1}", gevent.Summary, gevent.OriginalStartTime.Date));
            }
            else
            {
                throw new ApplicationException(String.Format("Google child event with invalid date(s): {0}", gevent.Summary));
            }

            // locate parent
            foreach (CommonEvent cev in events)
            {
                // Linear search over everything added so far, so a parent later in the list still
                // matches when this pass runs after the parent pass.
                if (CompareGoogleIDs(cev.GoogleID, gevent.RecurringEventId))
                {
                    parent = cev;
                    break;
                }
            }

            if (parent == null)
            {
                if (bAllowParentlessEvents)
                {
                    // This makes the new exception in effect into its own event
                    parent = ConvertGoogle2Common_worker(gevent);
                    parent.OnlyException = true;
                    parent.GoogleID = gevent.RecurringEventId;
                    parent.Deleted = false;
                    parent.Exceptions.Add(except);
                    SyncWorker.OurLogger.LogCommonEvent(parent, LogLevels.Detailed);
                    events.Add(parent);
                }
            }
            else
            {
                parent.Exceptions.Add(except);
            }

            // Make the exception an event in itself so user can mod individual
            // entries if necessary
            if (gevent.Status == "confirmed")
            {
                // A confirmed child is a moved or edited instance, appended under its own instance
                // id so it can be handled separately; a cancelled child is only recorded as an
                // exception.
                CommonEvent temp = ConvertGoogle2Common_worker(gevent);
                SyncWorker.OurLogger.LogCommonEvent(temp, LogLevels.Detailed);
                events.Add(temp);
                return temp;
            }
            else
                return parent;
        }

        /// <summary>
        /// Lists every live event of the primary calendar in two passes. The first pass converts
        /// parents and notes whether any child exists; the second re-reads the pages and converts
        /// only children, so each child finds its parent in the list. Children whose series is not
        /// in the list lose their exception record, though a confirmed child still becomes its own
        /// event.
        /// </summary>
        public List<CommonEvent> GetAllEvents(int nJobPercent)
        {
            SyncWorker.Status = "Getting All Events from Google";

            if (!bLoggedIn)
                Login().Wait();

            List<CommonEvent> eventlist = new List<CommonEvent>();

            // Track our progress for update
            int nCurpercent = SyncWorker.PercentDone;
            int current = 0;
            int total = 0;

            bool bChildFound = false;
            bool bMultiPage = false;

            EventsResource.ListRequest er = cs.Events.List("primary");
            // Up to 2500 items per page; cancelled items are left out, and with SingleEvents false
            // a series arrives as one item with its recurrence plus separate items for changed
            // instances.
            er.MaxResults = 2500;
            er.ShowDeleted = false;
            er.SingleEvents = false;
            Events page = er.Execute();
            IList<Event> items = page.Items;

            // The list-level stamp is fed in first; the per-item stamps below can only raise it.
            if (page.Updated.HasValue)
            {
                UpdateSyncTime(page.Updated.Value);
                SyncWorker.OurLogger.Log(String.Format("GetAll Event List Updated at: {0}", page.Updated.Value.ToString()), LogLevels.Detailed);
            }
            else
            {
                SyncWorker.OurLogger.Log(String.Format("GetAll Event List no Update time reported"), LogLevels.Detailed);
            }

            while (true)
            {
                foreach (Event item in items)
                {
                    // Update sync time, we're counting on the last event we pull in having the latest actual update time
                    UpdateSyncTime(item.Updated);

                    if (item.RecurringEventId == null)
                    {
                        ConvertGoogle2Common(item, eventlist, false);
                    }
                    else
                    {
                        bChildFound = true;
                    }

                    // The denominator grows as pages arrive: with baseline 10, share 40 and a
                    // first page of 100 items, 50 items give 10 + 20 = 30, and the figure can drop
                    // when the next page enlarges the total.
                    current++;

                    // This assumes our call is 100% to be added.  In addition, its job percentage is
                    // nJobPercent, so we'll adjust our percent done by however much we've done of this job
                    // The total is fluid with the paging, so we'll just figure up our total as we go
                   SyncWorker.PercentDone = nCurpercent + (int)(((double)current / (total + items.Count)) * nJobPercent);
                }

                // Added only after the page is done, since the loop above already counted this
                // page's items in its denominator.
                total += items.Count;

                if (page.NextPageToken == null)
                    break;

                // Marks that the children pass must re-read from the first page; with a single
                // page the loop broke before clearing items, so that page is reused as it is.
                bMultiPage = true;
                er.PageToken = page.NextPageToken;
                items.Clear();
                page = er.Execute();
                items = page.Items;
            }

            if (bChildFound)
            {
                // Reset values in case the exceptions span more than one page (which seems pretty likely to me)
                if (bMultiPage)
                {
                    // Clearing the token restarts the listing from the first page.
                    er.PageToken = null;
                    items.Clear();
                    page = er.Execute();
                    items = page.Items;
                }

                while (true)
                {
                    // Sorting out the exceptions.  This assumes the exceptions are linked to the parent
                    // that it's now listed after
                    foreach (Event item in items)
                    {

                        if (item.RecurringEventId != null)
                        {
                            // Parentless children are not allowed here, so a child whose parent is
                            // missing adds nothing unless it is confirmed.
                            ConvertGoogle2Common(item, eventlist, false);
                        }
                    }

                    if (page.NextPageToken == null)
                        break;

                    er.PageToken = page.NextPageToken;
                    items.Clear();
                    page = er.Execute();
                    items = page.Items;
                }
            }

            // Assume sync time is updated as we're going through all events, don't think we need to explicitly update it here

            return eventlist;
        }

        /// <summary>
        /// Lists events changed since lastsynctime in the same parent-then-child passes as
        /// GetAllEvents, with cancelled items included on request and parentless children allowed.
        /// When a cancelled series is seen, the mapper's stored child ids are appended as deleted
        /// events. A 410 Gone while deleted items were requested is logged before being rethrown;
        /// every other request error propagates unlogged.
        /// </summary>
        internal List<CommonEvent> GetModDelEvents(DateTime lastsynctime, int nJobPercent, IDMapper mapper, bool bGetDeletedToo)
        {
            SyncWorker.Status = "Getting Changed Events from Google";

            SyncWorker.OurLogger.Log(String.Format("Requesting changes since: {0} (Local Time Zone)", lastsynctime), LogLevels.Detailed);

            if (!bLoggedIn)
                Login().Wait();

            List<CommonEvent> eventlist = new List<CommonEvent>();

            // Track our progress for update
            int nCurpercent = SyncWorker.PercentDone;
            int current = 0;
            int total = 0;

            bool bChildFound = false;
            bool bMultiPage = false;

            EventsResource.ListRequest er = cs.Events.List("primary");
            er.MaxResults = 2500;
            er.ShowDeleted = bGetDeletedToo;
            er.SingleEvents = false;
            // UpdatedMin is the lower bound on each event's last-modified time, so only items
            // changed since then are returned.
            er.UpdatedMin = lastsynctime;
            Events page = null;
            try
            {
                // Only the first page request is guarded; errors on later pages propagate
                // directly.
                page = er.Execute();
            }
            catch(Google.GoogleApiException gae)
            {
                if (gae.HttpStatusCode == HttpStatusCode.Gone && bGetDeletedToo)
                {
                    string szMessage = String.Format("Google API exception ({0}) received when requesting modified events since \"{1}\".  ({2})", 
                                                        HttpStatusCode.Gone, lastsynctime.ToString(), gae.Message);
                    SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                }
                throw gae;
            }
            // Before the per-item stamps, the requested start time is fed to UpdateSyncTime, so
            // SyncTime is set and never below lastsynctime.
            IList<Event> items = page.Items;

            // This timestamp is the time for the beginning of our search (which will be, or is behind, our last full sync), not the last event it'll pull in
            // Assuming it's safe to do this (lastsynctime) - because we're (or were) in the
            // Modonly/Delonly loop.  Otherwise, we'll set it to the page datetime, at least so our GCCYNC can use something sensible
            UpdateSyncTime(lastsynctime);

            // Don't think we need this, but hey
            if (page.Updated.HasValue)
            {
                UpdateSyncTime(page.Updated.Value);
                SyncWorker.OurLogger.Log(String.Format("ModDel Event List Updated at: {0}", page.Updated.Value.ToString()), LogLevels.Detailed);
            }
            else
            {
                // SyncTime is safe to read here because lastsynctime was fed to UpdateSyncTime
                // just above.
                SyncWorker.OurLogger.Log(String.Format("ModDel Event List no Update time reported, using last sync time: {0}", SyncTime.ToString()), LogLevels.Detailed);
            }

            while (true)
            {
                foreach (Event item in items)
                {
                    // Update sync time, we're counting on the last event we pull in having the latest actual update time
                    UpdateSyncTime(item.Updated);

                    if (item.RecurringEventId == null)
                    {
                        // Parentless children are allowed in this listing, since a change set
                        // often lacks the unchanged series.
                        CommonEvent temp = ConvertGoogle2Common(item, eventlist, true);

                        if (temp != null)
                        {
                            // A cancelled series makes the mapper's child ids for that series be
                            // added as deleted events, asked for by index 0, 1, 2 and onwards
                            // until the mapper returns null. With a null mapper nothing is added.
                            if (item.Status == "cancelled" && item.Recurrence != null)
                            {
                                // If a parent event is cancelled, all child exceptions are also cancelled
                                // but presumably they're sitting later than the parent chronologically
                                // Our local mapper *should* have the GID for the child, so query that and 
                                // insert a child event with all deleted values
                                int i = 0;
                                string szchild = null;
                                if(mapper != null)
                                    szchild = mapper.GetChildGoogleIDFromParentGoogleID(temp.GoogleID, i);

                                while (szchild != null)
                                {
                                    CommonEvent child = new CommonEvent();
                                    child.Deleted = true;
                                    child.GoogleID = szchild;
                                    eventlist.Add(child);

                                    SyncWorker.OurLogger.Log(String.Format("Recurring parent deleted, also deleting changed exception: {0}", szchild), LogLevels.Detailed);

                                    i++;
                                    szchild = mapper.GetChildGoogleIDFromParentGoogleID(temp.GoogleID, i);
                                }
                            }
                        }
                    }
                    else
                    {
                        bChildFound = true;
                    }

                    current++;

                    // This assumes our call is 100% to be added.  In addition, its job percentage is
                    // nJobPercent, so we'll adjust our percent done by however much we've done of this job
                    SyncWorker.PercentDone = nCurpercent + (int)(((double)current / (total + items.Count)) * nJobPercent);
                }

                total += items.Count;

                if (page.NextPageToken == null)
                    break;

                bMultiPage = true;
                er.PageToken = page.NextPageToken;
                items.Clear();
                page = er.Execute();
                items = page.Items;
            }

            if (bChildFound)
            {
                // Reset values in case the exceptions span more than one page (which seems pretty likely to me)
                if (bMultiPage)
                {
                    er.PageToken = null;
                    items.Clear();
                    page = er.Execute();
                    items = page.Items;
                }

                while (true)
                {
                    // Sorting out the exceptions.  This assumes the exceptions are linked to the parent
                    // that it's now listed after
                    foreach (Event item in items)
                    {

                        if (item.RecurringEventId != null)
                        {
                            // See if we already have encountered a change to the parent (likely if the child is a cancellation,
                            // as cancellation exceptions exist in both child and parent scope), and don't accidentally set the parent
                            // back to changed if it's not actually so

                            bool bFoundParent = false;
                            // A child is skipped when an entry with the child's own id is already
                            // in the list, so it is never converted twice.
                            foreach (CommonEvent cev in eventlist)
                            {
                                if (CompareGoogleIDs(cev.GoogleID, item.Id))
                                {
                                    bFoundParent = true;
                                    break;
                                }
                            }

                            if (!bFoundParent)
                            {
                                // This may attach the exception to a parent found in the list or
                                // create an exception-only parent carrying the series id.
                                ConvertGoogle2Common(item, eventlist, true);
                            }
                        }
                    }

                    if (page.NextPageToken == null)
                        break;

                    er.PageToken = page.NextPageToken;
                    items.Clear();
                    page = er.Execute();
                    items = page.Items;
                }
            }

            // Assume sync time is updated as we're going through all events, don't think we need to explicitly update it here
            return eventlist;
        }

        /// <summary>
        /// Deletes each event by its GoogleID with the same six attempts and 30 to 150 second waits
        /// as AddEvents; after the sixth failure of either kind the user is told and the exception
        /// is rethrown, leaving later events undeleted. An event the server answers as not found or
        /// gone is already deleted and is not retried. An empty list returns before logging in.
        /// </summary>
        internal void DeleteEvents(List<CommonEvent> eventlist)
        {
            SyncWorker.Status = String.Format("Deleting {0} Events from Google", eventlist.Count);

            if (eventlist.Count == 0)
                return;

            if (!bLoggedIn)
                Login().Wait();


            // Currently this code is very much on the assumption that it's in the wrong scope
            // that is, that we'll only have eventlist length of one.  The googleAPI can't handle
            // batches of dels or add/dels... is as smart as just processing individually

            foreach (CommonEvent e in eventlist)
            {
                for (int i = 0; i < 6; i++)
                {
                    try
                    {
                        // A successful delete breaks out of the retry loop; the deletion does not
                        // touch SyncTime.
                        cs.Events.Delete("primary", e.GoogleID).Execute();
                        break;
                    }
                    catch (Google.GoogleApiException gae)
                    {
                        if (gae.HttpStatusCode == HttpStatusCode.NotFound || gae.HttpStatusCode == HttpStatusCode.Gone)
                            break;
                        if (i < 5)
                        {
                            // Attempt index i waits (i + 1) * 30 seconds, so the fifth failure
                            // waits 150 seconds.
                            int nWaitSeconds = (i + 1) * 30;
                            string szMessage = String.Format("Google API exception received when deleting \"{0}\" from Google calendar.  Waiting {1} seconds to retry...\n\t{2}:{3}",
                                                                        e.Title,
                                                                        nWaitSeconds,
                                                                        Enum.GetName(typeof(HttpStatusCode), gae.HttpStatusCode),
                                                                        gae.Message);
                            SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                            Thread.Sleep(nWaitSeconds * 1000);
                        }
                        else
                        {
                            string szMessage = String.Format("Unable to delete event \"{0}\" from Google calendar.  GAPI: {1}", e.Title, gae.Message);
                            SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                            MessageBox.Show(szMessage, Constants.szGSyncAppName);
                            throw gae;
                        }
                    }
                    catch (OperationCanceledException oce)
                    {
                        if (i < 5)
                        {
                            int nWaitSeconds = (i + 1) * 30;
                            string szMessage = String.Format("Operation cancelled exception received when deleting \"{0}\" from Google calendar.  Waiting {1} seconds to retry...",
                                                                        e.Title,
                                                                        nWaitSeconds);
                            SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                            Thread.Sleep(nWaitSeconds * 1000);
                        }
                        else
                        {
                            string szMessage = String.Format("Unable to delete event \"{0}\" from Google calendar. OCE: {1}", e.Title, oce.Message);
                            SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                            MessageBox.Show(szMessage, Constants.szGSyncAppName);
                            throw oce;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates by deleting the server copy and inserting the event again, which gives it a new
        /// GoogleID written back into the local event. A failed delete is only logged, so the
        /// insert still runs. The insert has no retry: an API error is shown and rethrown, and any
        /// other exception propagates without a message.
        /// </summary>
        internal void UpdateEvents(List<CommonEvent> eventlist)
        {
            SyncWorker.Status = String.Format("Updating {0} Events on Google", eventlist.Count);

            if (eventlist.Count == 0)
                return;

            if (!bLoggedIn)
                Login().Wait();

            // Currently this code is very much on the assumption that it's in the wrong scope
            // that is, that we'll only have eventlist length of one.  The googleAPI can't handle
            // batches of dels or add/dels... is as smart as just processing individually

            foreach (CommonEvent e in eventlist)
            {
                // Try for a google id delete first
                try
                {
                    // Uses the GoogleID from before the update; AddCommonEventToCalendar replaces
                    // it afterwards.
                    cs.Events.Delete("primary", e.GoogleID).Execute();
                }
                catch
                {
                    // Temporary simplification, don't ever return from a mod with a failed delete
                    string szMessage = String.Format("While attempting to update event \"{0}\" on Google calendar, error deleting the original event", e.Title);
                    SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                }

                try
                {
                    // Inserts the series again and re-applies every exception, since the deleted
                    // copy took its cancelled instances with it.
                    AddCommonEventToCalendar(e);
                }
                catch (Google.GoogleApiException gae)
                {
                    // Don't think we have any choice but to give up at that point
                    string szMessage = String.Format("Unable to update event \"{0}\" on Google calendar", e.Title);
                    SyncWorker.OurLogger.Log(szMessage, LogLevels.Standard);
                    MessageBox.Show(szMessage, Constants.szGSyncAppName);
                    throw gae;
                }
            }
        }

        /// <summary>
        /// Returns a display name for an event: the summary, "&lt;No Title&gt;" when it is empty,
        /// or "&lt;event is null&gt;" for null input. The whole body sits in a try, so it always
        /// returns text instead of throwing.
        /// </summary>
        private string GEventDisplayString(Event gevent)
        {
            string temp;
            try
            {
                if (gevent != null)
                {
                    if (string.IsNullOrEmpty(gevent.Summary))
                        temp = "<No Title>";
                    else
                        temp = gevent.Summary;

                    if (string.IsNullOrEmpty(temp))
                        temp = "<No Title Error>";
                }
                else
                    temp = "<event is null>";
            }
            catch(Exception ex)
            {
                temp = String.Format("Unexpected exception caught in GEventDisplayString()\n\nError Details:{0}", ex);
            }
            return temp;
        }

        // For checking/updating current sync check DateTime
        private void UpdateSyncTime(DateTime updateDateTime)
        {
            // Keeps a high-water mark: the first value is taken as it is, later ones only when
            // they are later. For example, after 10:00 a value of 09:30 is ignored and 10:05
            // replaces it.
            bool bUpdated = false;
            if (IsSyncTimeSet)
            {
                if (SyncTime.CompareTo(updateDateTime) < 0)
                {
                    SyncTime = updateDateTime;
                    bUpdated = true;
                }
            }
            else
            {
                SyncTime = updateDateTime;
                bUpdated = true;
            }

            if(bUpdated)
                 SyncWorker.OurLogger.Log(String.Format("Google last sync time updated: {0}", SyncTime.ToString()), LogLevels.Detailed);
        }
        /// <summary>
        /// A null stamp is ignored, so items without an Updated value leave the mark unchanged.
        /// </summary>
        private void UpdateSyncTime(DateTime? updateDateTimeN)
        {
            if (updateDateTimeN.HasValue)
                UpdateSyncTime(updateDateTimeN.Value);
        }

        /// <summary>
        /// Static, so every instance shares it; it also becomes the zone of recurring timed events
        /// that carry no zone of their own, through DefTimeZone and getGTimeZone.
        /// </summary>
        private static string kszdeftimezone = "Etc/GMT";    // Supposed to be a fallback on server side if you just send a date in the api.
                                                             // Don't know how to do that.  If we can't get our default timzone, hardcode
                                                             // to GMT, which should ensure we at least get all the events near us
    }
}
