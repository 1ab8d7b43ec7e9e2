/*
 * Runs one synchronization pass between the reminder database and the online calendar. StartSync
 * builds file paths under the roaming AppData folder, reads the seven-line command file, runs
 * Sync2Way, SyncG2R or SyncR2G, and turns the outcome into a RetValue code, showing a message box
 * on errors. Every assignment to Status or PercentDone is also a cancellation checkpoint: after
 * AbortSync sets ShouldStop, the next assignment throws UserCancelledException, which StartSync
 * catches. The sync methods share an IDMapper that stores ID pairs, content CRCs and per-side sync
 * times, so later two-way runs can work from changes only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using Microsoft.Win32;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Auth.OAuth2.Flows;

namespace RMGSync
{
    class SyncWorker
    {
        #region Variables

        /// <summary>
        /// Cancellation flag read by the Status and PercentDone setters. Because it is static, one
        /// AbortSync call affects every SyncWorker in the process.
        /// </summary>
        private static volatile bool m_bShouldStop = false;
        private static readonly object stopLock = new object();

        private static volatile string m_strStatus = "Initializing...";
        private static volatile int m_nPercentDone = 0;
        /// <summary>
        /// Per-instance, unlike most of the state here. It is set only at the very end of
        /// StartSync's finally block, after the logger has been disposed.
        /// </summary>
        private volatile bool m_SyncFinished = false;
        /// <summary>
        /// Version read from the first command-file line; StartSync accepts only 3. Because it is
        /// static, it keeps its last value when the file is empty.
        /// </summary>
        private static int m_talkversion = 0;
        private static RunTypes m_runtype = RunTypes.RUNTYPE_MANUAL;
        private static string m_synccalendardesc = null;
        private static string m_username = null;
        private static string m_password = null;
        private static SyncTypes m_synctype;
        /// <summary>
        /// Stays -1 until StartSync finishes. Then 1 means success, -1 cancelled, -2
        /// ApplicationException, -3 Google API error, -4 OperationCanceledException and -5 anything
        /// else.
        /// </summary>
        private volatile int m_nRetValue = -1;
        private static Logger m_ourlogger = null;

        #endregion Variables

        #region Sync Methods

        /// <summary>
        /// Takes the incremental path when a stored map loads, and the full first-time pairing when
        /// it doesn't. In both full cases the map is rebuilt from the returned event list together
        /// with both sides' current sync times.
        /// </summary>
        public void Sync2Way()
        {
            RemindMeServer remindMeServer = new RemindMeServer();
            GoogleServer googleServer = new GoogleServer(Username, Password);
            IDMapper mapper = new IDMapper();
            List<CommonEvent> allEvents;

            if (mapper.LoadMap())
            {
                try
                {
                    SyncEventsFast(remindMeServer, googleServer, mapper);
                }
                catch (Google.GoogleApiException ex)
                {
                    // Only a Gone status from Google falls back to a full sync. Any other Google
                    // error propagates to StartSync, which reports it with code -3.
                    if (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                    {
                        OurLogger.Log("Reverting to an initial full 2 way sync", LogLevels.Standard);
                    }
                    else
                    {
                        throw ex;
                    }
                    allEvents = SyncEventsFirstTime(remindMeServer, googleServer);
                    // Replaces the loaded map with the pairs produced by the full sync.
                    mapper.StoreMap(allEvents, googleServer.SyncTime, googleServer.IsSyncTimeSet, remindMeServer.SyncTime);
                }
            }
            else
            {
                allEvents = SyncEventsFirstTime(remindMeServer, googleServer);
                mapper.StoreMap(allEvents, googleServer.SyncTime, googleServer.IsSyncTimeSet, remindMeServer.SyncTime);
            }
        }

        /// <summary>
        /// Incremental two-way pass. It fetches each side's changes since its stored sync time,
        /// removes duplicates and unchanged entries, sorts the rest into six lists by comparing
        /// against the map, applies them to both sides, and then saves the map with the new sync
        /// times.
        /// </summary>
        private void SyncEventsFast(RemindMeServer remindme, GoogleServer gserver, IDMapper mapper)
        {
            // Changes since the last stored sync time. Later steps treat unmapped, non-deleted
            // entries as additions.
            List<CommonEvent> remindmeEvents = remindme.GetModDelEvents(mapper.RemindmeLastSync);
            List<CommonEvent> googleEvents = gserver.GetModDelEvents(mapper.GoogleLastSync, 20, mapper, true);

            // Each PercentDone assignment is also a point where a pending cancellation throws.
            PercentDone = 30;

            #region higher level parsing of changes

            Status = "Organizing Changes";

            //Google actually spews out an old deleted event AND a new modified event
            //when actually we only need the new modified event
            for (int i = 0; i < googleEvents.Count; i++)
            {
                for (int j = i + 1; j < googleEvents.Count; j++)
                {
                    // Keeps one entry per Google ID and prefers a non-deleted one. Example: [A
                    // deleted, A v1, A v2] first drops the deleted entry and re-checks index 0,
                    // then keeps A v1 and drops A v2, leaving [A v1]. When the earlier entry is
                    // not deleted, every later duplicate is dropped.
                    if (googleEvents[i].GoogleID == googleEvents[j].GoogleID)
                    {
                        if (googleEvents[i].Deleted && !googleEvents[j].Deleted)
                        {
                            //favor the non delete
                            googleEvents.RemoveAt(i);
                            // Together with the break, the outer loop's increment brings i back to
                            // the same index, so the entry that shifted into it is compared again.
                            i--;
                            break;
                        }
                        else
                        {
                            googleEvents.RemoveAt(j);
                            // Staying on the same j keeps the entry that shifted down into it from
                            // being skipped.
                            j--;
                        }
                    }
                }
            }

            for (int i = 0; i < remindmeEvents.Count; i++)
            {
                for (int j = i + 1; j < remindmeEvents.Count; j++)
                {
                    // Same duplicate rule as above, keyed by the reminder ID.
                    if (remindmeEvents[i].RemindmeID == remindmeEvents[j].RemindmeID)
                    {
                        if (remindmeEvents[i].Deleted && !remindmeEvents[j].Deleted)
                        {
                            //favor the non delete
                            remindmeEvents.RemoveAt(i);
                            i--;
                            break;
                        }
                        else
                        {
                            remindmeEvents.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }

            //OK.  We actually get all updated records from Google.  Some of these are ACTUALLY newly added
            //googleEvents is the master data here

            for (int i = 0; i < googleEvents.Count; i++)
            {
                // Mapped Google events get their reminder ID. Unmapped ones keep IsRemindmeIDSet
                // false, which later marks them as new.
                string strRemindmeID = mapper.GetRemindmeIDFromGoogleID(googleEvents[i].GoogleID);
                if (strRemindmeID != null)
                {
                    // Map values are parsed as integers. A non-numeric entry throws
                    // FormatException, which ends the sync with code -5.
                    int nRemindmeID = int.Parse(strRemindmeID);
                    googleEvents[i].RemindmeID = nRemindmeID;
                }
            }

            for (int i = 0; i < remindmeEvents.Count; i++)
            {
                // Reverse lookup. Reminder events without a map entry stay without a Google ID and
                // are treated as new.
                string strGoogleID = mapper.GetGoogleIDFromRemindmeID(remindmeEvents[i].RemindmeID.ToString());
                if (strGoogleID != null)
                {
                    remindmeEvents[i].GoogleID = strGoogleID;
                }
            }

            #endregion

            //Next just eliminate all updated events that haven't really changed
            for (int i = 0; i < googleEvents.Count; i++)
            {
                // Only mapped, non-deleted events have a stored CRC to compare against; deletions
                // and new events always pass through.
                if (!googleEvents[i].Deleted && googleEvents[i].IsRemindmeIDSet)
                {
                    //Sigh.  Here we test a config fix.  Any modded google entries where the crc hasn't changed, can be ignored.
                    if (mapper.GetCRCFromGoogleID(googleEvents[i].GoogleID) == CommonEvent.CommonEvent2CRC(googleEvents[i]))
                    {
                        //Drat.  It's a hit.  The google mod timestamp changed, but the remindme data didn't.  Google must have been adjusted
                        //only the sync timestamp.  Remove
                        OurLogger.Log(String.Format("Removing Google modified event (ID: {0}) from syncing, as it hasn't changed.  CRC: {1}", googleEvents[i].GoogleID, CommonEvent.CommonEvent2CRC(googleEvents[i])), LogLevels.Detailed);
                        // A matching CRC means the content is the same as at the last sync, so the
                        // entry only had its modification time changed and needs no work.
                        googleEvents.RemoveAt(i);
                        i--;
                    }
                }
            }
            for (int i = 0; i < remindmeEvents.Count; i++)
            {
                if (!remindmeEvents[i].Deleted && remindmeEvents[i].IsGoogleIDSet)
                {
                    // Same test for reminder changes: an unchanged CRC means the edit left the
                    // synced content as it was.
                    if (mapper.GetCRCFromRemindmeID(remindmeEvents[i].RemindmeID.ToString()) == CommonEvent.CommonEvent2CRC(remindmeEvents[i]))
                    {
                        OurLogger.Log(String.Format("Removing Remind-Me modified event (ID: {0}) from syncing, as it hasn't changed.  CRC: {1}", remindmeEvents[i].RemindmeID.ToString(), CommonEvent.CommonEvent2CRC(remindmeEvents[i])), LogLevels.Detailed);
                        remindmeEvents.RemoveAt(i);
                        i--;
                    }
                }
            }


            //Now we separate all our events into 6 lists
            List<CommonEvent> googleDelete = new List<CommonEvent>();
            // The lists are named after the side the change came from, not the side it is applied
            // to. For example, googleDelete holds Google deletions applied to the reminder
            // database, and remindmeAdd holds events to be added to Google.
            List<CommonEvent> googleUpdate = new List<CommonEvent>();
            List<CommonEvent> googleAdd = new List<CommonEvent>();
            List<CommonEvent> remindmeDelete = new List<CommonEvent>();
            List<CommonEvent> remindmeUpdate = new List<CommonEvent>();
            List<CommonEvent> remindmeAdd = new List<CommonEvent>();

            //Divvy up the google stuff
            for (int i = 0; i < googleEvents.Count; i++)
            {
                //locate event with this id in remindme events
                int remindmeEventNum = -1;
                // Only a mapped Google event can have a counterpart among the reminder changes. A
                // result of -1 means the other side has no change for it.
                if (googleEvents[i].IsRemindmeIDSet)
                {
                    for (int j = 0; j < remindmeEvents.Count; j++)
                    {
                        if (googleEvents[i].RemindmeID == remindmeEvents[j].RemindmeID)
                        {
                            remindmeEventNum = j;
                            break;
                        }
                    }
                }

                // The four branches that test remindmeEventNum == -1 cover every combination of
                // Deleted and IsRemindmeIDSet, and an unmapped event always leaves the index at
                // -1, so the later branches only run with a valid index. This branch handles a
                // mapped Google deletion with no reminder change: the reminder event is deleted
                // and the mapping dropped right away.
                if (googleEvents[i].Deleted && (remindmeEventNum == -1) && googleEvents[i].IsRemindmeIDSet)
                {
                    googleDelete.Add(googleEvents[i]);
                    mapper.DeleteByGoogleID(googleEvents[i].GoogleID);
                }
                else if ((!googleEvents[i].Deleted) && (remindmeEventNum == -1) && googleEvents[i].IsRemindmeIDSet)
                {
                    // A Google-only edit to a mapped event; the reminder copy is overwritten and
                    // its CRC refreshed afterwards.
                    googleUpdate.Add(googleEvents[i]);
                }
                else if ((googleEvents[i].Deleted) && (remindmeEventNum == -1) && (!googleEvents[i].IsRemindmeIDSet))
                {
                }
                else if ((!googleEvents[i].Deleted) && (remindmeEventNum == -1) && (!googleEvents[i].IsRemindmeIDSet))
                {
                    // Unmapped and not deleted: a new Google event to add to the reminder
                    // database. The unmapped deletion just above needs no action, because that
                    // event never reached the reminder side.
                    googleAdd.Add(googleEvents[i]);
                }
                else if ((googleEvents[i].Deleted) && (remindmeEvents[remindmeEventNum].Deleted))
                {
                    // Deleted on both sides: only the mapping goes. Removing the reminder entry
                    // keeps the second pass from queuing a Google delete.
                    mapper.DeleteByGoogleID(googleEvents[i].GoogleID);
                    remindmeEvents.RemoveAt(remindmeEventNum);
                }
                else if ((googleEvents[i].Deleted) && (!remindmeEvents[remindmeEventNum].Deleted))
                {
                    // Google deleted an event that was edited locally. The local edit wins: it is
                    // re-added to Google as a new event and its old mapping is dropped.
                    remindmeAdd.Add(remindmeEvents[remindmeEventNum]);
                    mapper.DeleteByRemindmeID(remindmeEvents[remindmeEventNum].RemindmeID);
                    remindmeEvents.RemoveAt(remindmeEventNum);
                }
                else if ((!googleEvents[i].Deleted) && (remindmeEvents[remindmeEventNum].Deleted))
                {
                    // Deleted locally but edited in Google: the Google version is re-added to the
                    // reminder database as a new event.
                    googleAdd.Add(googleEvents[i]);
                    mapper.DeleteByGoogleID(googleEvents[i].GoogleID);
                    remindmeEvents.RemoveAt(remindmeEventNum);
                }
                else if ((!googleEvents[i].Deleted) && (!remindmeEvents[remindmeEventNum].Deleted))
                {
                    //If the two aren't the same, we need to check by event - which one is newer
                    if (!CommonEvent.AreEqual(googleEvents[i], remindmeEvents[remindmeEventNum], true))
                    {
                        // Differing edits on both sides: each version is added as a new event to
                        // the other side, so both copies survive, and the old pairing is removed.
                        remindmeAdd.Add(remindmeEvents[remindmeEventNum]);
                        googleAdd.Add(googleEvents[i]);
                        mapper.DeleteByGoogleID(googleEvents[i].GoogleID);
                    }

                    // Removed in both outcomes, so the second pass does not handle this reminder
                    // event again. When the two versions are equal, nothing is sent.
                    remindmeEvents.RemoveAt(remindmeEventNum);
                }
            }

            //Divvy up the remindme stuff
            for (int i = 0; i < remindmeEvents.Count; i++)
            {
                // The remaining reminder changes have no matching Google change. A mapped deletion
                // becomes a Google delete and drops the mapping; a mapped edit becomes a Google
                // update; an unmapped deletion needs nothing; an unmapped event is added to
                // Google.
                if (remindmeEvents[i].Deleted && remindmeEvents[i].IsGoogleIDSet)
                {
                    remindmeDelete.Add(remindmeEvents[i]);
                    mapper.DeleteByRemindmeID(remindmeEvents[i].RemindmeID);
                }
                else if ((!remindmeEvents[i].Deleted) && remindmeEvents[i].IsGoogleIDSet)
                {
                    remindmeUpdate.Add(remindmeEvents[i]);
                }
                else if ((remindmeEvents[i].Deleted) && (!remindmeEvents[i].IsGoogleIDSet))
                {
                }
                else if ((!remindmeEvents[i].Deleted) && (!remindmeEvents[i].IsGoogleIDSet))
                {
                    remindmeAdd.Add(remindmeEvents[i]);
                }
            }

            //Delete from remindme
            //Mod remindme
            //Add to remindme

            //Delete from google
            //Mod to google
            //Add to google
            //Storemap

            PercentDone = 35;

            //A gotcha case appears here for exception only google events
            //(and script code events).  The shadow container event for these
            //can be AWOL.  Users may have deleted it, it may just not have
            //been synced back yet because two or three syncs ago the user
            //modified/created a legit exception to the shadow event, or the
            //user may wish to post ALL legit google events, and leave out
            //exception and script code events.  The real problem with these 
            //cases is that the remindmeid points to a non-existant shadow
            //event.   We need to percolate through google additions and
            //remove any exception only google events without a shadow
            //container.

            //2009-08-29 new logic - anything with a remindmeid, means that
            //we have a shadow calendar date.  If its not here, we delete the
            //"ad" (to map as well).  Such things happen when a user moves off
            //Google to just OE.  They pull the shadow container dates, so we
            //need to get rid of it.

            for (int i = 0; i < googleAdd.Count; i++)
            {
                // Google additions flagged OnlyException need a reminder parent. Without a
                // reminder ID, or with -1, each of their exceptions is logged and the whole event
                // is skipped instead of added.
                if (googleAdd[i].OnlyException)
                {
                    if ((!googleAdd[i].IsRemindmeIDSet) || (googleAdd[i].RemindmeID == -1))
                    {
                        //Damn.  Throw it away
                        foreach (CmnEventException cex in googleAdd[i].Exceptions)
                        {
                            OurLogger.Log(String.Format("Skipping adding an exception because the parent doesn't exist.  Parent's Google ID: {0}.  Exception: All-Day:{1} Start:{2}", googleAdd[i].GoogleID, cex.Allday, cex.ExceptionStart.ToString()), LogLevels.Standard);
                        }
                        googleAdd.RemoveAt(i);
                        // Staying on the same i keeps the next addition, shifted into this index,
                        // from being skipped.
                        i--;
                    }
                }
            }

            //Now we have the six lists.

            //Google deletes.  No need to UpdateMap - all handled above
            remindme.DeleteEvents(googleDelete);

            //Google mods
            remindme.UpdateEvents(googleUpdate);
            // Refreshing the stored CRC lets the next run's CRC check recognize these events as
            // unchanged.
            foreach (CommonEvent ce in googleUpdate)
            {
                mapper.UpdateMapCRC(ce.GoogleID, ce.RemindmeID, CommonEvent.CommonEvent2CRC(ce));
            }

            //Google adds
            remindme.AddEvents(googleAdd);
            foreach (CommonEvent ce in googleAdd)
            {
                // Map entries are built from the IDs each event holds once AddEvents has returned.
                mapper.AddToMap(ce.GoogleID, ce.RemindmeID, CommonEvent.CommonEvent2CRC(ce));
            }
            // All reminder-side changes are applied before any Google call below.
            PercentDone = 45;

            //Remindme deletes
            gserver.DeleteEvents(remindmeDelete);

            //Remindme mods
            gserver.UpdateEvents(remindmeUpdate);

            foreach (CommonEvent ce in remindmeUpdate)
            {
                // Deleting and then adding replaces the pair's entry and stores the new CRC.
                mapper.DeleteByRemindmeID(ce.RemindmeID);
                mapper.AddToMap(ce.GoogleID, ce.RemindmeID, CommonEvent.CommonEvent2CRC(ce));
            }
            PercentDone = 70;

            //Remindme adds
            gserver.AddEvents(remindmeAdd, 25);

            foreach (CommonEvent ce in remindmeAdd)
            {
                // Google additions are mapped the same way, from the IDs present after
                // gserver.AddEvents.
                mapper.AddToMap(ce.GoogleID, ce.RemindmeID, CommonEvent.CommonEvent2CRC(ce));
            }
            PercentDone = 95;

            // Saves the map together with both sides' new sync times, which become the starting
            // points for the next incremental run.
            mapper.StoreMap(gserver.SyncTime, gserver.IsSyncTimeSet, remindme.SyncTime);
        }

        /// <summary>
        /// Full pairing, used when no usable map exists. Events equal on both sides are linked by
        /// exchanging IDs. Every unmatched reminder event is added to Google, every unmatched
        /// Google event is added to the reminder database, and the combined list is returned for
        /// the new map. Example: reminder {a, b} and Google {a', c}, with a equal to a', pair [a];
        /// Google gets b, the reminder side gets c, and [a, b, c] is returned.
        /// </summary>
        private List<CommonEvent> SyncEventsFirstTime(RemindMeServer remindme, GoogleServer gserver)
        {
            List<CommonEvent> allRemindmeEvents = remindme.GetAllEvents();
            PercentDone = 15;
            List<CommonEvent> allGoogleEvents = gserver.GetAllEvents(25);
            PercentDone = 40;

            //First equal all events in the lists.  This allows us to
            //map map equal items from each list, and then remove
            //from the individual lists.  This is to support upgrading
            //to give better control to the user
            List<CommonEvent> allEqualEvents = new List<CommonEvent>();
            for (int i = 0; i < allRemindmeEvents.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < allGoogleEvents.Count; j++)
                {
                    // Each reminder event pairs with the first equal Google event. Both are
                    // removed, so neither can match again.
                    if (CommonEvent.AreEqual(allRemindmeEvents[i], allGoogleEvents[j], false))
                    {
                        allRemindmeEvents[i].GoogleID = allGoogleEvents[j].GoogleID;
                        allGoogleEvents[j].RemindmeID = allRemindmeEvents[i].RemindmeID;
                        allEqualEvents.Add(allRemindmeEvents[i]);
                        found = true;
                        allRemindmeEvents.RemoveAt(i);
                        // i-- re-checks the reminder index that now holds the next event; j-- has
                        // no effect because the break follows.
                        i--;
                        allGoogleEvents.RemoveAt(j);
                        j--;
                    }
                    if (found)
                    {
                        break;
                    }
                }
            }
            PercentDone = 45;

            //now synchronize anything remaining in a remindme list to the
            //google list and vice versa
            List<CommonEvent> addedGoogle;
            List<CommonEvent> addedRemindme;

            // These are the same list objects, not copies: what remains after pairing is exactly
            // what each side lacks.
            addedGoogle = allRemindmeEvents;
            addedRemindme = allGoogleEvents;

            gserver.AddEvents(addedGoogle, 50);
            PercentDone = 95;
            remindme.AddEvents(addedRemindme);
            PercentDone = 99;

            allEqualEvents.AddRange(addedGoogle);
            // The returned list holds the reminder-side objects for the pairs plus the objects
            // just sent to each side.
            allEqualEvents.AddRange(addedRemindme);

            return allEqualEvents;
        }

        /// <summary>
        /// Makes the reminder database a copy of Google. It fetches all Google events, drops
        /// duplicates and deletions, deletes every reminder event, adds the Google events, and
        /// rebuilds the map from them.
        /// </summary>
        public void SyncG2R()
        {
            GoogleServer gserver = new GoogleServer(Username, Password);
            List<CommonEvent> googleEvents = gserver.GetAllEvents(55);
            // This cancellation checkpoint comes before anything on the reminder side is deleted.
            PercentDone = 55;

            //Google actually spews out an old deleted event AND a new modified event
            //when actually we only need the new modified event
            for (int i = 0; i < googleEvents.Count; i++)
            {
                for (int j = i + 1; j < googleEvents.Count; j++)
                {
                    // Same duplicate rule as in SyncEventsFast, keeping one non-deleted entry per
                    // Google ID where one exists.
                    if (googleEvents[i].GoogleID == googleEvents[j].GoogleID)
                    {
                        if (googleEvents[i].Deleted && !googleEvents[j].Deleted)
                        {
                            //favor the non delete
                            googleEvents.RemoveAt(i);
                            i--;
                            break;
                        }
                        else
                        {
                            googleEvents.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }

            //Deleted events are removed from the list manually
            for (int i = 0; i < googleEvents.Count; i++)
            {
                if (googleEvents[i].Deleted)
                {
                    // Deleted entries are dropped rather than sent, since the reminder side is
                    // cleared anyway.
                    googleEvents.RemoveAt(i);
                    i--;
                }
            }

            RemindMeServer remindme = new RemindMeServer();
            // Everything on the reminder side is removed before the additions, so events that
            // exist only locally are gone afterwards.
            remindme.DeleteAllEvents();
            PercentDone = 80;
            remindme.AddEvents(googleEvents);
            PercentDone = 95;

            IDMapper mapper = new IDMapper();
            // The map is built from the Google list, using the IDs each event holds after
            // AddEvents.
            mapper.StoreMap(googleEvents, gserver.SyncTime, gserver.IsSyncTimeSet, remindme.SyncTime);
            PercentDone = 100;
        }

        /// <summary>
        /// Makes Google a copy of the reminder database. It reads every reminder event, deletes
        /// every Google event, adds the reminder events and rebuilds the map; Google events with no
        /// reminder counterpart do not survive.
        /// </summary>
        public void SyncR2G()
        {
            RemindMeServer remindme = new RemindMeServer();
            List<CommonEvent> remindmeEvents = remindme.GetAllEvents();
            PercentDone = 5;
            // The Google connection is created only after the reminder events have been read.
            GoogleServer gserver = new GoogleServer(Username, Password);
            gserver.DeleteAllEvents();
            PercentDone = 20;
            gserver.AddEvents(remindmeEvents, 55);
            PercentDone = 95;
            IDMapper mapper = new IDMapper();
            mapper.StoreMap(remindmeEvents, gserver.SyncTime, gserver.IsSyncTimeSet, remindme.SyncTime);
            PercentDone = 100;
        }
        #endregion Sync Methods

        #region Properties

        /// <summary>
        /// Access is locked and the field is volatile, because AbortSync writes it from another
        /// thread while the progress setters read it on the sync thread.
        /// </summary>
        public static bool ShouldStop
        {
            get { lock (stopLock) { return m_bShouldStop; } }
            set { lock (stopLock) { m_bShouldStop = value; } }
        }


        public static string Status
        {
            get
            {
                return m_strStatus;
            }

            set
            {
                // The text is stored and logged at Detailed level before the cancellation check,
                // so the log shows the step that was about to run when the stop request took
                // effect.
                m_strStatus = value;
                // The logger is null before StartSync creates it and after StartSync's finally
                // block ends.
                if (OurLogger != null)
                {
                    OurLogger.Log(m_strStatus, LogLevels.Detailed);
                }

                if (ShouldStop)
                {
                    throw new UserCancelledException("");
                }
            }
        }

        public static int PercentDone
        {
            get
            {
                return m_nPercentDone;
            }

            set
            {
                // Clamped to 0..100: 120 becomes 100 and -5 becomes 0.
                m_nPercentDone = Math.Max(Math.Min(100, value), 0);

                // Throws even when the value is unchanged, so any assignment is a checkpoint.
                if (ShouldStop)
                {
                    throw new UserCancelledException("");
                }
            }
        }

        public static int TalkVersion
        {
            get
            {
                return m_talkversion;
            }

            set
            {
                m_talkversion = value;
            }
        }

        public static RunTypes RunType
        {
            get
            {
                return m_runtype;
            }

            set
            {
                m_runtype = value;
            }
        }

        public static string Synccalendardesc
        {
            get
            {
                return m_synccalendardesc;
            }

            set
            {
                m_synccalendardesc = value;
            }
        }

        public static string Username
        {
            get
            {
                return m_username;
            }

            set
            {
                m_username = value;
            }
        }

        public static string Password
        {
            get
            {
                return m_password;
            }

            set
            {
                m_password = value;
            }
        }

        /// <summary>
        /// Private; StartSync's switch reads the backing field directly.
        /// </summary>
        static SyncTypes SyncType
        {
            get
            {
                return m_synctype;
            }

            set
            {
                m_synctype = value;
            }
        }

        public static Logger OurLogger
        {
            get
            {
                return m_ourlogger;
            }

            set
            {
                m_ourlogger = value;
            }
        }

        public int RetValue
        {
            get
            {
                return m_nRetValue;
            }

            set
            {
                m_nRetValue = value;
            }
        }

        public static string Version
        {
            get
            {
                System.Diagnostics.FileVersionInfo fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return string.Format("{0}.{1}", fv.ProductMajorPart, fv.ProductMinorPart);
            }
        }
        #endregion Properties

        public SyncWorker()
        {
            // Starts at -1, so a run that returns early without reaching any handler, such as a
            // stop before the sync starts, reports the cancellation code.
            RetValue = -1;
        }
        /// <summary>
        /// Main method that synchronizes GData calendars with remind-me database
        /// </summary>
        public void StartSync()
        {
            try
            {
                // Every path lives under the current user's roaming AppData folder.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                Program.RMGSyncFile = appData;
                Program.RMGSyncFile2 = appData;
                Program.RMGSyncMap = appData;
                Program.RMGSyncLog = appData;
                Program.RMGSyncAppendLog = appData;

                // Command file written by the launching program; RMGsync2.txt is built here as
                // well.
                Program.RMGSyncFile = Path.Combine(Program.RMGSyncFile, "Remind-Me\\GSync\\RMGsync.txt");
                Program.RMGSyncFile2 = Path.Combine(Program.RMGSyncFile2, "Remind-Me\\GSync\\RMGsync2.txt");
                Program.RMGSyncMap = Path.Combine(Program.RMGSyncMap, "Remind-Me\\GSync\\IDMap.txt");
                Program.RMGSyncLog = Path.Combine(Program.RMGSyncLog, "Remind-Me\\GSync\\GSyncLog.txt");
                Program.RMGSyncAppendLog = Path.Combine(Program.RMGSyncAppendLog, "Remind-Me\\GSync\\LogAppend.txt");

                // Created before the command file is read, so every error handler below can log.
                OurLogger = new Logger();
                OurLogger.Log(String.Format("Started sync: {0}", DateTime.Now.ToString()), LogLevels.Standard);
                string[] AllLines;
                try
                {
                    // A missing file becomes an ApplicationException, which gives code -2 and a
                    // message box.
                    AllLines = File.ReadAllLines(Program.RMGSyncFile);
                }
                catch (FileNotFoundException ex)
                {
                    //Remind-Me didn't create the file - Ouch
                    throw new ApplicationException("Missing " + Program.RMGSyncFile, ex);
                }


                // An empty file leaves TalkVersion at its previous value, 0 on first use, which
                // then fails the version check.
                if (AllLines.Length >= 1)
                {
                    TalkVersion = int.Parse(AllLines[0]);
                }

                // The version is checked before the line count, so an old-format file gets the
                // version message rather than the format message.
                if (TalkVersion != 3)
                {
                    throw new ApplicationException(String.Format("Un-supported Google sync communication version.  Make sure you have the latest version of {0} installed.", Constants.szGSyncAppName));
                }
                if (AllLines.Length != 7)
                {
                    throw new ApplicationException(String.Format("Badly formatted command file {0}", AllLines.Length));
                }

                // Line layout: version, calendar description, sync type, log level, username,
                // password, run type. The three numeric fields go through int.Parse, which throws
                // FormatException on text and ends the run with code -5.
                Synccalendardesc = AllLines[1];
                SyncType = (SyncTypes)int.Parse(AllLines[2]);
                OurLogger.LogLevel = (LogLevels)int.Parse(AllLines[3]);
                Username = AllLines[4];
                Password = AllLines[5];
                RunType = (RunTypes)int.Parse(AllLines[6]);
                // Used only in the log line below.
                string strAuth = "OAuth2";

                // Returning from inside try still runs finally, so the log is closed and the
                // finished flag set; RetValue keeps its initial -1.
                if (ShouldStop)
                {
                    return;
                }

                // Only the username's length is checked here; the password is not checked.
                if (Username.Length <= 0)
                {
                    throw new ApplicationException("Empty username not allowed");
                }

                OurLogger.Log(String.Format("Syncing calendar: {0}\nGoogle Account: {1}\nAuthentication: {2}\nSync Type: {3}\nVersion: {4}",
                    Synccalendardesc, Username, strAuth, Enum.GetName(typeof(SyncTypes), SyncType), SyncWorker.Version)
                    , LogLevels.Detailed);

                // Sync type 0 is two-way, 1 reminder-to-Google and 2 Google-to-reminder, matching
                // SyncTypes.
                switch (m_synctype)
                {
                    case SyncTypes.GSYNC_2WAY:
                        Sync2Way();
                        break;
                    case SyncTypes.GSYNC_G2R:
                        SyncG2R();
                        break;
                    case SyncTypes.GSYNC_R2G:
                        SyncR2G();
                        break;
                }

                //On Success - clear the fail count in the registry
                RetValue = 1;
                // Reset only after a sync completes without an exception, so the counter counts
                // consecutive automatic failures.
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Ralletor Software\\Remind-Me\\CurrentVersion\\google", "autofailcount", 0);
                OurLogger.Log(String.Format("Finished sync: {0}", DateTime.Now.ToString()), LogLevels.Standard);
            }
            catch (UserCancelledException)
            {
                //Do nothing.  Let the thread die.
                OurLogger.Log("User cancelled sync", LogLevels.Standard);
                // UserCancelledException derives from ApplicationException, so this handler must
                // stay ahead of the ApplicationException one; otherwise a cancel would show an
                // error box.
                RetValue = -1;
            }
            catch (ApplicationException ex)
            {
                string strMessage = String.Format("Application Error Message: {0}\n\nError Details:{1}", ex.Message, ex.ToString());
                OurLogger.Log(strMessage, LogLevels.Standard);
                MessageBox.Show(strMessage, Constants.szGSyncAppName);
                RetValue = -2;
            }
            catch (Google.GoogleApiException ex)
            {
                string strMessage = String.Format("Google API Error ({0}-{1}): {2}", ex.HttpStatusCode, Enum.GetName(typeof(System.Net.HttpStatusCode), ex.HttpStatusCode), ex.Message);
                OurLogger.Log(strMessage, LogLevels.Standard);
                OurLogger.Log(String.Format("Error Details:{0}", ex.ToString()), LogLevels.Standard);
                MessageBox.Show(strMessage, Constants.szGSyncAppName);
                RetValue = -3;
            }
            catch (OperationCanceledException ex)
            {
                //Google gives us these, without any sort of communication.  Chances are it's a OperationCanceledException
                string strMessage = String.Format("Operation Cancelled Error ({0}): {1}\n\nServer may be too busy, try operation again later.", ex.TargetSite.ToString(), ex.Message);
                OurLogger.Log(strMessage, LogLevels.Standard);
                OurLogger.Log(String.Format("Error Details:{0}", ex.ToString()), LogLevels.Standard);
                // Registry.GetValue returns the supplied default of 0 when the value is absent
                // under an existing key, and null when the key itself is missing.
                int autofailcount = (int)(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Ralletor Software\\Remind-Me\\CurrentVersion\\google", "autofailcount", 0) ?? 0);
                // Manual runs always show the error. Automatic runs stay silent and increment the
                // counter until it reaches 3: counts 0, 1 and 2 quietly become 1, 2 and 3, and the
                // next automatic failure, seeing 3, shows the box without incrementing.
                if ((RunType == RunTypes.RUNTYPE_MANUAL) || (autofailcount >= 3))
                {
                    MessageBox.Show(strMessage, Constants.szGSyncAppName);
                }
                else
                {
                    //Auto run, just tell registry, and next program run we output the error
                    autofailcount++;
                    Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Ralletor Software\\Remind-Me\\CurrentVersion\\google", "autofailcount", autofailcount);
                }
                RetValue = -4;
            }
            catch (Exception ex)
            {
                string strMessage;
                // Matched against the text of ex.ToString(), which includes inner exceptions, so a
                // refused consent gets a plain message instead of the full exception text.
                if (ex.ToString().Contains("TokenResponseException: Error:\"access_denied\""))
                {
                    strMessage = String.Format("Authentication denied for {0}\n\nTo use Remind-Me you must click \"Accept\" when prompted", Username);
                }
                else
                {
                    strMessage = String.Format("Unexpected exception caught\n\nError Details:{0}", ex.ToString());
                }
                OurLogger.Log(strMessage, LogLevels.Standard);
                MessageBox.Show(strMessage, Constants.szGSyncAppName);
                RetValue = -5;
            }
            finally
            {
                //Simple method to allow for remind-me services to append something to the log file before
                //RMGSync closes.
                if (OurLogger != null)
                {
                    string[] AllLines;
                    try
                    {
                        // Lines found in the append file are copied into the log between markers.
                        // A missing or unreadable file is ignored by the empty catch.
                        AllLines = File.ReadAllLines(Program.RMGSyncAppendLog);
                        if (AllLines.Length >= 1)
                        {
                            OurLogger.Log("=== Supplemental Log Start ===", LogLevels.Standard);
                            foreach (string strLine in AllLines)
                            {
                                OurLogger.Log(strLine, LogLevels.Standard);
                            }
                            OurLogger.Log("=== Supplemental Log End ===", LogLevels.Standard);
                        }
                    }
                    catch
                    {

                    }
                    // Disposing and then clearing the logger makes later Status assignments skip
                    // logging.
                    OurLogger.Dispose();
                }
                OurLogger = null;
                // Set last, so IsSyncDone becomes true only after logging and disposal are
                // complete.
                m_SyncFinished = true;
            }
        }

        /// <summary>
        /// Only requests a stop. The sync thread notices it at its next Status or PercentDone
        /// assignment, so a server call already in progress is not interrupted.
        /// </summary>
        public void AbortSync()
        {
            ShouldStop = true;
        }

        /// <summary>
        /// True once StartSync's finally block has run, whatever the outcome.
        /// </summary>
        public bool IsSyncDone()
        {
            return m_SyncFinished;
        }
    }
}
