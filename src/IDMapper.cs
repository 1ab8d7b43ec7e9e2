/*
 * Keeps the pairing between Remind-Me event IDs and Google event IDs, plus one CRC string per
 * pair, in four dictionaries. LoadMap, AddToMap and both Delete methods change all four together,
 * and UpdateMapCRC changes only the two CRC tables. LoadMap rebuilds the tables from the file at
 * Program.RMGSyncMap after checking its frame, version, calendar and user, and it also reads the
 * two last-sync times. The StoreMap overloads write that same file layout back, either from the
 * tables or from a list of events. Lookups return null for an ID that is not in the tables, so
 * before a successful LoadMap or AddToMap every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
namespace RMGSync
{
    /* Mapping table for Remind-Me, Google Event IDs.
     * Maintains a mapping for:
        Remind-Me ID -> Google ID
        Google ID -> Remind-Me ID
        Remind-Me ID -> CRC
        Google ID -> CRC
        =================
        Within a mapping line, fields are tab seperated.
     */

    class IDMapper
    {
        /// <summary>
        /// Maps Google ID to Remind-Me ID. StoreMap(DateTime, bool, DateTime) writes its entries by
        /// enumerating this table, and GetChildGoogleIDFromParentGoogleID counts children in this
        /// table's enumeration order.
        /// </summary>
        private Dictionary<string,string> m_Google2RemindmeIDs = new Dictionary<string,string>();
        /// <summary>
        /// Reverse of the table above. Every method here that adds or removes a pair updates both
        /// tables, so a lookup in either direction finds the same pair.
        /// </summary>
        private Dictionary<string,string> m_Remindme2GoogleIDs = new Dictionary<string,string>();
        /// <summary>
        /// Holds the CRC for each Remind-Me ID. StoreMap(DateTime, bool, DateTime) reads the CRC
        /// for each entry from here and throws if it is missing.
        /// </summary>
        private Dictionary<string,string> m_RemindmeID2CRC = new Dictionary<string,string>();
        /// <summary>
        /// Holds the same CRC keyed by Google ID. LoadMap, AddToMap and UpdateMapCRC write one
        /// value into both CRC tables.
        /// </summary>
        private Dictionary<string,string> m_GoogleID2CRC = new Dictionary<string,string>();
        //Methods

        public string GetGoogleIDFromRemindmeID(string remindmeid)
        {
            // Each of the four lookups returns null for an unknown ID instead of throwing; a null
            // argument still makes TryGetValue throw ArgumentNullException.
            string ret;
            if ( m_Remindme2GoogleIDs.TryGetValue(remindmeid, out ret) )
            { return ret; }
            else
            { return null; }
        }

        public string GetRemindmeIDFromGoogleID(string googleid)
        {
            string ret;
            if (m_Google2RemindmeIDs.TryGetValue(googleid, out ret))
            { return ret; }
            else
            { return null; }
        }

        public string GetCRCFromGoogleID(string googleid)
        {
            string ret;
            if( m_GoogleID2CRC.TryGetValue(googleid,out ret))
            { return ret; }
            else
            { return null; }
        }

        public string GetCRCFromRemindmeID(string remindmeid)
        {
            string ret;
            if (m_RemindmeID2CRC.TryGetValue(remindmeid, out ret))
            { return ret; }
            else
            { return null; }
        }

        /// <summary>
        /// Returns the nExceptionCount-th (zero-based) Google ID that starts with the parent ID and
        /// is longer than it, or null. For example, with the keys "abc", "abc_1" and "abc_2"
        /// enumerated in that order, a count of 0 gives "abc_1", 1 gives "abc_2" and 2 gives null.
        /// Each call scans the whole table.
        /// </summary>
        public string GetChildGoogleIDFromParentGoogleID(string parentgoogleid, int nExceptionCount)
        {
            int nLen = parentgoogleid.Length;
            int nCount = 0;
            foreach (var kvp in m_Google2RemindmeIDs)
            {
                // An IndexOf result of 0 means the key begins with the parent ID; a match later in
                // the key does not count.
                if (kvp.Key.IndexOf(parentgoogleid) == 0)
                {
                    // The parent's own entry has the same length and is skipped here, so it never
                    // uses up a count.
                    if (kvp.Key.Length > nLen)
                    {
                        if (nCount == nExceptionCount)
                        {
                            return kvp.Key;
                        }
                        nCount++;
                    }
                }
            }
            // Reached when fewer than nExceptionCount + 1 longer keys start with the parent ID.
            return null;
        } //GetChildGoogleIDFromParentGoogleID

        public DateTime GoogleLastSync
        {
            get
            {
                return m_googlelastsync;
            }
            set
            {
                m_googlelastsync = value;
            }
        }

        public DateTime RemindmeLastSync
        {
            get
            {
                return m_remindmelastsync;
            }
            set
            {
                m_remindmelastsync = value;
            }
        }

        private DateTime m_googlelastsync;
        private DateTime m_remindmelastsync;

        /// <summary>
        /// File layout: STARTMAP, version, calendar description, user name, Google sync time,
        /// Remind-Me sync time, one tab-separated "googleID, remindmeID, CRC" line per pair, the
        /// pair count, then ENDMAP. Returns false for a missing file, an unsupported version, or
        /// another calendar or user. Throws ApplicationException when the frame, count or entry
        /// lines are malformed.
        /// </summary>
        public bool LoadMap()
        {
            //clear the tables
            m_Google2RemindmeIDs.Clear();
            // Clearing first means that a false return leaves empty tables, and a throw leaves
            // only the entries read before the failing line.
            m_Remindme2GoogleIDs.Clear();
            m_RemindmeID2CRC.Clear();
            m_GoogleID2CRC.Clear();

            string[] lines;
            try
            {
                // Only FileNotFoundException becomes false. Other I/O errors, such as a missing
                // directory, propagate to the caller.
                lines = File.ReadAllLines(Program.RMGSyncMap);
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
            if (lines.Length < 3 || lines[0] != "STARTMAP" || lines[lines.Length - 1] != "ENDMAP" )
            {
                throw new ApplicationException
                    (String.Format("Invalid format of ID mapping file: {0}",Program.RMGSyncMap ));
            }
            /* unknown mapping file version, don't use */
            int Version = Int32.Parse(lines[1]);
            // Version 1 files are still accepted; their Google IDs are trimmed in the entry loop
            // below.
            if (Version != 1 && Version != 2)
            {
                return false;
            }

            /* mapping belongs to another calendar or user, don't use */
            if (lines[2] != SyncWorker.Synccalendardesc)
                return false;
            // Both checks compare exact strings, so any change to the calendar description or user
            // name makes an existing map unusable and the method returns false.
            if (lines[3] != SyncWorker.Username)
                return false;

            /* check for invariant format */
            string datestring = "M/d/yyyy h:mm:ss tt";
            // The times are tried three ways: the fixed format with the invariant culture (the way
            // StoreMap writes them), then the same format with the current culture, then free-form
            // parsing.
            bool succeeded = false;
            try
            {
                GoogleLastSync =
                    DateTime.ParseExact(lines[4], datestring, 
                    CultureInfo.InvariantCulture);
                RemindmeLastSync =
                    DateTime.ParseExact(lines[5],datestring,
                    CultureInfo.InvariantCulture);
                succeeded = true;
            }
            catch (FormatException)
            {
                succeeded = false;
            }
            if (!succeeded)
            {
                try
                {
                    // A null provider means the current culture, so AM/PM designators of that
                    // culture still parse with the fixed pattern.
                    GoogleLastSync =
                        DateTime.ParseExact(lines[4], datestring, null);
                    RemindmeLastSync =
                        DateTime.ParseExact(lines[5], datestring, null);
                    succeeded = true;
                }
                catch (FormatException)
                {
                    succeeded = false;
                }
            }
            if (!succeeded)
            {
                // This is the last attempt. If the text still does not parse, DateTime.Parse
                // throws FormatException out of LoadMap.
                GoogleLastSync = DateTime.Parse(lines[4]);
                RemindmeLastSync = DateTime.Parse(lines[5]);
            }

            // The count line must equal the number of entry lines. For example, with 2 pairs the
            // file has 6 header lines, 2 entries, the count and ENDMAP, which is 10 lines, and 2 +
            // 8 = 10.
            if (Int32.Parse(lines[lines.Length - 2]) + 8 != lines.Length)
            {
                throw new ApplicationException
                    (String.Format("Badly formatted ID mapping file: {0}",Program.RMGSyncMap ));
            }
            string[] line = null;
            for (int i = 6; i < lines.Length - 2; i++)
            {
                line = lines[i].Split('\t');
                // Each entry needs exactly three fields, so a tab inside an ID or CRC makes the
                // whole file rejected.
                if (line.Length != 3)
                {
                    throw new ApplicationException(
                        String.Format("Badly formatted ID mapping file: {0}\nBad line: {1}", 
                        Program.RMGSyncMap, lines[i]));
                }
                if ( Version == 1 )
                {
                    //For version 1, remove the GoogleURL header from the mapping
                    int lastslash = line[0].LastIndexOf("/");
                    if (lastslash >= 0)
                    {
                        string remainder = line[0].Substring(lastslash + 1);
                        line[0] = remainder;
                    }
                }

                // Dictionary.Add throws ArgumentException on a repeated Google or Remind-Me ID.
                // That abandons the load with the tables partly filled.
                m_Google2RemindmeIDs.Add(line[0], line[1]);
                m_Remindme2GoogleIDs.Add(line[1], line[0]);
                m_RemindmeID2CRC.Add(line[1], line[2]);
                m_GoogleID2CRC.Add(line[0], line[2]);
            }
            return true;
        }

        /// <summary>
        /// Rewrites the map file from the in-memory tables. The Google time falls back to local
        /// DateTime.Now when setgoogletime is false, and the Remind-Me time is always the value
        /// passed in.
        /// </summary>
        public void StoreMap(DateTime lastgoogle, bool setgoogletime, DateTime lastremindme)
        {
            string CRC;
            StreamWriter sw = null;

            SyncWorker.Status = "Storing Sync Data";

            DateTime synctimegoogle = DateTime.Now;
            if (setgoogletime)
            {
                synctimegoogle = lastgoogle;
            }
            else
            {
                SyncWorker.OurLogger.Log(String.Format("Google last sync time not set, defaulting to local computer time"),
                    LogLevels.Standard);
                
            }
            DateTime synctimeremindme = lastremindme;


            // The written format has no fractional seconds. For example, 10:00:00.700 plus 2
            // seconds is written as 10:00:02, so the stored time is never earlier than the true
            // one.
            synctimegoogle = synctimegoogle.AddSeconds(2.0);
            synctimeremindme = synctimeremindme.AddSeconds(1.0);


            try
            {
                int count = 0;
                //This isn't "create with aquire" as it could throw in that case
                sw = new StreamWriter(Program.RMGSyncMap, false);
                sw.WriteLine("STARTMAP");
                // Version 2 is always written, so the next LoadMap never applies the version 1
                // trimming to this file.
                sw.WriteLine("2");
                sw.WriteLine(SyncWorker.Synccalendardesc);
                sw.WriteLine(SyncWorker.Username);
                string datestring = "M/d/yyyy h:mm:ss tt";
                // The invariant culture here matches LoadMap's first parse attempt, so a file
                // written here parses on the first try.
                sw.WriteLine(synctimegoogle.ToString(datestring, CultureInfo.InvariantCulture));
                sw.WriteLine(synctimeremindme.ToString(datestring, CultureInfo.InvariantCulture));

                foreach (KeyValuePair<string, string> kvp in m_Google2RemindmeIDs)
                {
                    // The CRC is looked up by the Remind-Me ID. A pair whose Remind-Me ID has no
                    // CRC entry stops the write, after the lines already written.
                    if (!m_RemindmeID2CRC.TryGetValue(kvp.Value, out CRC))
                        throw new ApplicationException(
                            String.Format("Map table did not have a CRC value for Remind-Me ID: {0}", kvp.Value));
                    sw.WriteLine("{0}\t{1}\t{2}", kvp.Key, kvp.Value, CRC);
                    count++;
                }
                // LoadMap checks this count against the total line count.
                sw.WriteLine("{0}", count);
                sw.WriteLine("ENDMAP");
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncMap), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.RMGSyncMap), e);
            }
            finally
            {
                // Closing in finally also flushes whatever was written before an exception.
                if (sw != null)
                    sw.Close();
            }
        } //StoreMap

        /* Update mapping and store off all events in memory
         */
        public void StoreMap(List<CommonEvent> events, DateTime lastgoogle, bool setgoogletime, DateTime lastremindme)
        {
            // Unlike the overload above, entries come from the event list, not from the tables,
            // and the four dictionaries are left unchanged. The file and the tables therefore
            // agree only if the caller has kept them in step or reloads the map.
            string CRC;
            StreamWriter sw = null;

            SyncWorker.Status = "Storing Sync Data";


            DateTime synctimegoogle = DateTime.Now;
            if (setgoogletime)
            {
                synctimegoogle = lastgoogle;
            }
            else
            {
                SyncWorker.OurLogger.Log(String.Format("Google last sync time not set, defaulting to local computer time"),
                    LogLevels.Standard);
                
            }
            DateTime synctimeremindme = lastremindme;

            //Round up any fractions of seconds to avoid re-syncing things that didn't get synced.
            synctimegoogle = synctimegoogle.AddSeconds(2.0);
            synctimeremindme = synctimeremindme.AddSeconds(1.0);

            try
            {
                int count = 0;
                //This isn't "create with aquire" as it could throw in that case
                sw = new StreamWriter(Program.RMGSyncMap, false);
                sw.WriteLine("STARTMAP");
                sw.WriteLine("2");
                sw.WriteLine(SyncWorker.Synccalendardesc);
                sw.WriteLine(SyncWorker.Username);
                string datestring = "M/d/yyyy h:mm:ss tt";
                sw.WriteLine(synctimegoogle.ToString(datestring, CultureInfo.InvariantCulture));
                sw.WriteLine(synctimeremindme.ToString(datestring, CultureInfo.InvariantCulture));

                foreach (CommonEvent ce in events)
                {
                    // Events that lack either ID are skipped, and count includes only the lines
                    // actually written, so the count line still matches.
                    if (ce.IsGoogleIDSet && ce.IsRemindmeIDSet)
                    {
                        // The CRC is recomputed from the event's current content rather than taken
                        // from the CRC tables.
                        CRC = CommonEvent.CommonEvent2CRC(ce);
                        sw.WriteLine("{0}\t{1}\t{2}", ce.GoogleID, ce.RemindmeID, CRC);
                        count++;
                    }
                }
                sw.WriteLine("{0}", count);
                sw.WriteLine("ENDMAP");
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncMap), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.RMGSyncMap), e);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        } //StoreMap

        /// <summary>
        /// Removes the pair and both CRC entries for a Google ID, and throws ApplicationException
        /// if that ID is not mapped.
        /// </summary>
        internal void DeleteByGoogleID(string gid)
        {
            string rid;
            if ( m_Google2RemindmeIDs.TryGetValue(gid,out rid) )
            {
                m_Google2RemindmeIDs.Remove(gid);
                m_Remindme2GoogleIDs.Remove(rid);
                m_GoogleID2CRC.Remove(gid);
                m_RemindmeID2CRC.Remove(rid);
            }
            else
            {
                throw new ApplicationException(
                    String.Format("Attempted to delete google ID from mapping table that does not exist: {0}",gid));
            }
        }

        internal void DeleteByRemindmeID(Int32 rid)
        {
            string gid;
            // Remind-Me IDs are stored as the decimal text of the Int32, so 42 looks up the key
            // "42".
            string remindmemapid = rid.ToString();
            if (m_Remindme2GoogleIDs.TryGetValue(remindmemapid, out gid))
            {
                m_Remindme2GoogleIDs.Remove(remindmemapid);
                m_Google2RemindmeIDs.Remove(gid);
                m_GoogleID2CRC.Remove(gid);
                m_RemindmeID2CRC.Remove(remindmemapid);
            }
            else
            {
                throw new ApplicationException(
                    String.Format("Attempted to delete Remind-Me ID from mapping table that does not exist: {0}",
                    remindmemapid));
            }

        }

        /// <summary>
        /// Adds one pair and its CRC to all four tables. It throws before changing anything if
        /// either ID is already mapped or if the Google ID or CRC is empty, so a failed call leaves
        /// the tables as they were.
        /// </summary>
        internal void AddToMap(string gid, Int32 rid, string crc)
        {
            string docheck;
            string remindmemapid = rid.ToString();
            // If either ID is already present, the whole add is refused, even when only one side
            // matches, so no ID ever gets two partners.
            if ( m_Google2RemindmeIDs.TryGetValue(gid,out docheck) ||
                m_Remindme2GoogleIDs.TryGetValue(remindmemapid,out docheck))
            {
                throw new ApplicationException(
                    String.Format("Attempted to add ID to mapping table when it is already there: {0}-{1}", 
                    gid, remindmemapid) );
            }
            // The text of an Int32 is never empty, so in practice this check applies only to gid
            // and crc.
            if (String.IsNullOrEmpty(gid) || String.IsNullOrEmpty(remindmemapid) || String.IsNullOrEmpty(crc))
            {
                throw new ApplicationException(
                    String.Format("Attempted to add null value to mapping table: {0}-{1}-{2}", gid,
                    remindmemapid,crc));
            }
            m_Google2RemindmeIDs.Add(gid, remindmemapid);
            m_Remindme2GoogleIDs.Add(remindmemapid, gid);
            m_GoogleID2CRC.Add(gid, crc);
            m_RemindmeID2CRC.Add(remindmemapid, crc);
        }

        /// <summary>
        /// Replaces the CRC in both CRC tables and leaves the ID tables alone. If an ID had no CRC
        /// entry, Remove does nothing and Add creates a new one.
        /// </summary>
        internal void UpdateMapCRC(string googleid, Int32 rid, string newcrc)
        {
            string remindmemapid = rid.ToString();
            m_GoogleID2CRC.Remove(googleid);
            m_GoogleID2CRC.Add(googleid, newcrc);
            m_RemindmeID2CRC.Remove(remindmemapid);
            m_RemindmeID2CRC.Add(remindmemapid, newcrc);
        }

    }
}
