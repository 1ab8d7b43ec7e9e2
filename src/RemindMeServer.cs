/*
 * Talks to the running Remind-Me program through files. A request body, if the command needs one,
 * is written to Program.RMGSyncFile2, a window message tells the Remind-Me window which command to
 * run, and the reply is read back from Program.RMGSyncFile. Replies are framed by STARTRESPONSE
 * and ENDRESPONSE lines, and events are framed by STARTEVENT and ENDEVENT with "KEY:value" lines
 * in between; File2CommonEvents turns these into CommonEvent objects and CommonEvent2File writes
 * them back out. Text fields pass through an escape scheme in both directions. SyncTime holds the
 * UTC start of the latest fetch, or of the first add if there was no fetch, and reading it before
 * it is set throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text;
namespace RMGSync
{
    internal class RemindMeServer
    {
        //Keep track of the sync time in the client
        private DateTime m_synctime;

        /// <summary>
        /// This flag tells "never set" apart from a genuine DateTime value, because the default
        /// DateTime is a valid time.
        /// </summary>
        private bool m_setsynctime = false;

        public DateTime SyncTime
        {
            get
            {
                if (!m_setsynctime)
                {
                    throw new ApplicationException(
                        "Attempted to get current Remind-Me sync time, without setting it.");
                }
                return m_synctime;
            }
            set
            {
                m_setsynctime = true;
                m_synctime = value;
            }
        }

        public bool IsSyncTimeSet
        {
            get
            {
                return m_setsynctime;
            }
        }

        /// <summary>
        /// Sends one command and returns every reply line, header and footer included, so callers
        /// parse from index 1 to Length - 1 and find status text at lines[1].
        /// </summary>
        private string[] SendRemindMeMessage(RemindMeCommands command, IntPtr argument)
        {

            // The Remind-Me main window must exist; if it does not, the method throws instead of
            // waiting for it.
            IntPtr RemindMeHandle = Win32APIs.FindWindow(Constants.szRemindMeAppName, null);
            if (RemindMeHandle == IntPtr.Zero)
            {
                throw new ApplicationException(String.Format("We could not find the main {0} window",
                    Constants.szRemindMeAppName));
            }

            // The command number goes in wParam. Win32 SendMessage does not return until the
            // target window has handled the message, so the reply file is read only after
            // Remind-Me has had its chance to write it.
            Win32APIs.SendMessage(RemindMeHandle, Constants.WM_REMINDMEGETDATA,
                (IntPtr)(int)command, argument);

            string[] lines;
            try
            {
                // Replies are read as code page 1252, the same encoding the request writers use
                // for text fields.
                lines = File.ReadAllLines(Program.RMGSyncFile, Encoding.GetEncoding(1252));
            }
            catch(FileNotFoundException e)
            {
                throw new ApplicationException("Missing " + Program.RMGSyncFile, e);
            }
            // The header must echo the command number and the argument. For example, GetAll with
            // IntPtr.Zero must start with "STARTRESPONSE:<GetAll value>,0", so a reply left over
            // from a different command is rejected.
            if ( lines.Length<2 ||
                lines[0] != String.Format("STARTRESPONSE:{0},{1}",(int)command,argument) ||
                lines[lines.Length-1] != "ENDRESPONSE")
            {
                throw new ApplicationException(String.Format("Received invalid response to {0} ({1}-{2}) query",
                    Constants.szRemindMeAppName, (int)command, argument));
            }
            return lines;
        }

        /// <summary>
        /// Parses lines from nStartLine up to, but not including, nEndLine. A STARTEVENT opens a
        /// new event and drops any unfinished one, an ENDEVENT with no open event is ignored, and
        /// an event still open at the end is discarded.
        /// </summary>
        private List<CommonEvent> File2CommonEvents(string[] lines, int nStartLine, int nEndLine)
        {
            List<CommonEvent> templist = new List<CommonEvent>();
            CommonEvent ce = null;
            string[] parts = null;
            char[] delimeters = {':'};
            for (int i = nStartLine; i < nEndLine; i++)
            {
                if (lines[i] == "STARTEVENT")
                {
                    ce = new CommonEvent();
                    ce.OnlyException = false;
                }
                else if (lines[i] == "ENDEVENT")
                {
                    if (ce != null)
                    {
                        templist.Add(ce);
                        SyncWorker.OurLogger.LogCommonEvent(ce, LogLevels.Detailed);
                    }
                    ce = null;
                    continue;
                }
                else
                {
                    // A field line outside any STARTEVENT/ENDEVENT pair aborts the whole parse.
                    if (ce == null)
                    {
                        throw new ApplicationException(String.Format("Badly formatted response (a) to query:\n{0}",
                            lines[i]));
                    }
                    // Splitting at the first colon only lets values such as titles or time zone
                    // names contain colons of their own.
                    parts = lines[i].Split(delimeters, 2);
                    if (parts.Length != 2)
                    {
                        throw new ApplicationException(String.Format("Badly formatted response to query:\n{0}",
                            lines[i]));
                    }
                    if (parts[0] == "ID")
                    {
                        ce.RemindmeID = Int32.Parse(parts[1]);
                    }
                    else if (parts[0] == "DELETED")
                    {
                        // Only the value 1 sets the deleted flag; any other number leaves the
                        // event's default.
                        if (Int32.Parse(parts[1]) == 1)
                            ce.Deleted = true;
                    }
                    else if (parts[0] == "TITLE")
                    {
                        ce.Title = decode_remindmefield(parts[1]);
                    }
                    else if (parts[0] == "CONTENT")
                    {
                        ce.Content = decode_remindmefield(parts[1]);
                    }
                    else if (parts[0] == "ONETIME")
                    {
                        ce.Onetime = Int32.Parse(parts[1]) == 1;
                    }
                    else if (parts[0] == "TIMED")
                    {
                        ce.Timed = Int32.Parse(parts[1]) == 1;
                    }
                    else if (parts[0] == "DTSTART" && parts[1].Length == 13)
                    {
                        ce.Start = new DateTime(
                            Int32.Parse(parts[1].Substring(0, 4)),
                            Int32.Parse(parts[1].Substring(4, 2)),
                            Int32.Parse(parts[1].Substring(6, 2)),
                            Int32.Parse(parts[1].Substring(9, 2)),
                            Int32.Parse(parts[1].Substring(11, 2)),
                            0);
                    }
                    else if (parts[0] == "DTEND" && parts[1].Length == 13)
                    {
                        ce.End = new DateTime(
                            Int32.Parse(parts[1].Substring(0, 4)),
                            Int32.Parse(parts[1].Substring(4, 2)),
                            Int32.Parse(parts[1].Substring(6, 2)),
                            Int32.Parse(parts[1].Substring(9, 2)),
                            Int32.Parse(parts[1].Substring(11, 2)),
                            0);
                    }
                    else if (parts[0] == "STARTTIMEZONE")
                    {
                        ce.StartTimeZone = decode_remindmefield(parts[1]); 
                    }
                    else if (parts[0] == "ENDTIMEZONE")
                    {
                        ce.EndTimeZone = decode_remindmefield(parts[1]);
                    }                    
                    else if (parts[0] == "REPEATRULE")
                    {
                        ce.RepeatRule = decode_remindmefield(parts[1]);
                    }
                    else if (parts[0] == "EXCEPTION")
                    {
                        CmnEventException cmnex = new CmnEventException();
                        // The exception value is read by position: month at 0-1, day at 3-4, year
                        // at 6-9, hour at 11-12, minute at 14-15, and the all-day flag at 23. The
                        // value must therefore be at least 24 characters long.
                        cmnex.Allday = Int32.Parse(parts[1].Substring(23,1)) == 1;
                        Int32 Month = Int32.Parse(parts[1].Substring(0, 2));
                        Int32 Day = Int32.Parse(parts[1].Substring(3, 2));
                        Int32 Year = Int32.Parse(parts[1].Substring(6, 4));
                        cmnex.ExceptionStart = new DateTime(
                            Year,Month,Day,
                            Int32.Parse(parts[1].Substring(11, 2)),
                            Int32.Parse(parts[1].Substring(14, 2)),
                            0);
                        ce.Exceptions.Add(cmnex);
                    }
                    else if (parts[0] == "REMINDER")
                    {
                        ce.Reminder = Int32.Parse(parts[1]);
                    }
                    else
                    {
                        // Any key not handled above stops the parse, so a new field in Remind-Me's
                        // output needs a branch here.
                        throw new ApplicationException(String.Format("Unknown field in {0} event description:\n{1}",
                            Constants.szRemindMeAppName,lines[i]));
                    }

                 }
            }
        return templist;
        }

        
        public List<CommonEvent> GetAllEvents()
        {
            SyncWorker.Status = "Getting All Events from Remind-Me";
            //Set this to the start of the sync time, so we can count changes made
            //while sync is running.
            SyncTime = DateTime.UtcNow;
            string[] lines = SendRemindMeMessage(RemindMeCommands.GetAll, IntPtr.Zero);
            // Skipping the first and last lines drops the STARTRESPONSE and ENDRESPONSE frame.
            return File2CommonEvents(lines, 1, lines.Length - 1);
        }

        /* Encode / decode routines for fields in the data file. Only backslash and newline
         * are escaped */

        private string decode_remindmefield(string input)
        {
            // Reads "\\" as one backslash and "\n" as CRLF, and throws on any other escape. A
            // single backslash at the very end is kept, because the loop needs a following
            // character. For example, the characters a \ \ b \ n c become "a\b", CRLF, "c".
            int nNextBackslash = 0;

            while (nNextBackslash < input.Length &&
                (nNextBackslash = input.IndexOf('\\', nNextBackslash)) != -1 
                && (nNextBackslash + 1) < input.Length)
            {
                if (input[nNextBackslash + 1] == '\\')
                {
                    input = input.Remove(nNextBackslash, 1);
                    // After the doubled backslash is collapsed, the index steps past the remaining
                    // backslash so that it is not read as the start of another escape.
                    nNextBackslash = nNextBackslash + 1;
                }
                else if (input[nNextBackslash + 1] == 'n')
                {
                    input = input.Remove(nNextBackslash, 2);
                    input = input.Insert(nNextBackslash, "\r\n");
                    // The index steps past the inserted CR and LF, so the next search starts after
                    // them.
                    nNextBackslash = nNextBackslash + 2;
                }
                else
                {
                    throw new ApplicationException(
                        String.Format("Unexpected escape sequence in Remind-Me data: {0}", input));
                }
            } // while

            // Remove any control characters not allowed in XML
            char[] illegal = { (char)0x1, (char)0x1, (char)0x2, (char)0x3, (char)0x4, (char)0x5, (char)0x6, (char)0x7, (char)0x8, (char)0xB, (char)0xC, (char)0xE, (char)0xF,
                (char)0x10, (char)0x11, (char)0x12, (char)0x13, (char)0x14, (char)0x15, (char)0x16, (char)0x17, (char)0x18, (char)0x19, (char)0x1A, (char)0x1B, (char)0x1C, (char)0x1D, (char)0x1E, (char)0x1F};

            // Each listed control character becomes '?'. Tab, LF and CR are not in the list, so
            // the CRLF produced above survives.
            while ((nNextBackslash = input.IndexOfAny(illegal)) != -1)
            {
                input = input.Remove(nNextBackslash,1);
                input = input.Insert(nNextBackslash, "?");
            }
            return input;
        }

        /// <summary>
        /// Inverse of decode_remindmefield. Backslashes are doubled first, so the backslashes added
        /// for newlines are not doubled again. CRLF is replaced before lone CR or LF, so one line
        /// break becomes one "\n" rather than two. Null or empty input is returned unchanged.
        /// </summary>
        private string encode_remindmefield(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                input = input.Replace("\\", "\\\\");
                input = input.Replace("\r\n", "\\n");
                input = input.Replace("\r", "\\n");
                input = input.Replace("\n", "\\n");
            }
            return input;
        }

        public void DeleteAllEvents()
        {
            string[] lines;

            SyncWorker.Status = "Clearing All Remind-Me Events";

            lines = SendRemindMeMessage(RemindMeCommands.DeleteAll, IntPtr.Zero);
            // This command needs no request body; the reply must carry SUCCESS on its first
            // content line.
            if (lines.Length < 2 || lines[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error deleting all contacts in {0}",
                    Constants.szRemindMeAppName));
            }
        }

        public void AddEvents(List<CommonEvent> googleevents)
        {
            SyncWorker.Status = String.Format("Adding {0} Events to Remind-Me", googleevents.Count);

            // A start time already set by an earlier fetch is kept, so adds made during the same
            // sync do not move it forward.
            if (!IsSyncTimeSet)
            {
                SyncTime = DateTime.UtcNow;
            }
            //Short circuit
            if (googleevents.Count == 0)
            {
                // An empty list returns without contacting Remind-Me, although SyncTime has
                // already been set.
                return;
            }
            string[] lines;
            StreamWriter sw = null;
            try
            {
                // Text fields are written in code page 1252; Encoding.GetEncoding's default
                // replacement fallback turns characters outside it into '?'.
                Encoding cp1252 = Encoding.GetEncoding(1252);
                sw = new StreamWriter(Program.RMGSyncFile2, false, cp1252);
                sw.WriteLine("STARTDATA:{0},0", (int)RemindMeCommands.AddEvents);
                sw.WriteLine("1");
                sw.WriteLine("{0}", googleevents.Count);
                foreach (var ev in googleevents)
                {
                    CommonEvent2File(ev,sw);
                }
                sw.WriteLine("ENDDATA");
            }
            catch(UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncFile2 ), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}",Program.RMGSyncFile2 ), e);
            }
            finally
            {
                // The writer is closed before the message is sent, so Remind-Me reads a complete,
                // flushed request file.
                if (sw != null)
                    sw.Close();
            }
            lines = SendRemindMeMessage(RemindMeCommands.AddEvents, IntPtr.Zero);
            // The reply must be the header, SUCCESS, one new ID per event in list order, then the
            // footer. For example, 2 events give 5 lines, and lines[2] and lines[3] hold the two
            // new IDs.
            if (lines.Length != 3 + googleevents.Count || lines[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error adding events in {0}",
                    Constants.szRemindMeAppName));
            }
            for (int i = 0; i < googleevents.Count; i++)
            {
                googleevents[i].RemindmeID = Int32.Parse(lines[i + 2]);
            }
        } //AddEvents

        /// <summary>
        /// Writes one event in the STARTEVENT/ENDEVENT field format and logs it at Detailed level.
        /// Start and end keep only the minute, so any seconds are dropped.
        /// </summary>
        private void CommonEvent2File(CommonEvent ce, StreamWriter sw)
        {
            SyncWorker.OurLogger.LogCommonEvent(ce, LogLevels.Detailed);
            sw.WriteLine("STARTEVENT");
            sw.WriteLine("ID:{0}", ce.RemindmeID);
            sw.WriteLine("DELETED:{0}", ce.Deleted ? "1" : "0");
            sw.WriteLine("TITLE:{0}", encode_remindmefield(ce.Title));
            sw.WriteLine("CONTENT:{0}", encode_remindmefield(ce.Content));
            sw.WriteLine("ONETIME:{0}", ce.Onetime ? "1" : "0");
            sw.WriteLine("ONLYDELEXCEPT:{0}", ce.OnlyException ? "1" : "0");
            sw.WriteLine("TIMED:{0}", ce.Timed ? "1" : "0");
            sw.WriteLine("DTSTART:{0:0000}{1:00}{2:00}T{3:00}{4:00}",
                ce.Start.Year, ce.Start.Month, ce.Start.Day, ce.Start.Hour, ce.Start.Minute);
            sw.WriteLine("DTEND:{0:0000}{1:00}{2:00}T{3:00}{4:00}",
                ce.End.Year, ce.End.Month, ce.End.Day, ce.End.Hour, ce.End.Minute);
            // REPEATRULE is written only for repeating events. Exception dates are written for
            // repeating events and for one-time events marked OnlyException.
            if (!ce.Onetime || ce.OnlyException)
            {
                if (!ce.Onetime)
                    sw.WriteLine("REPEATRULE:{0}", encode_remindmefield(ce.RepeatRule));
                foreach(var ex in ce.Exceptions)
                {                    
                    // Only the date is written, as MMddyyyy; for example month 3 and day 7 give
                    // "0307" followed by the four-digit year.
                    sw.WriteLine("EXCEPTION:{0:00}{1:00}{2:0000}", ex.ExceptionStart.Month,
                        ex.ExceptionStart.Day, ex.ExceptionStart.Year);
                }
            }
            // Time zone lines are left out when the value is null, so an empty string still writes
            // an empty field.
            if (ce.StartTimeZone != null)
            {
                sw.WriteLine("STARTTIMEZONE:{0}", encode_remindmefield(ce.StartTimeZone));
            }
            if (ce.EndTimeZone != null)
            {
                sw.WriteLine("ENDTIMEZONE:{0}", encode_remindmefield(ce.EndTimeZone));
            }
            sw.WriteLine("REMINDER:{0}", ce.Reminder);
            sw.WriteLine("ENDEVENT");
        }

        internal List<CommonEvent> GetModDelEvents(DateTime lastsynctime)
        {
            SyncWorker.Status = "Getting Changed Events from Remind-Me";
            SyncWorker.OurLogger.Log(
                String.Format("Requesting changes since: {0} (UTC Time Zone)", lastsynctime),
                LogLevels.Detailed);
            //Set this to the start of the sync time, so we can count changes made
            //while sync is running.
            SyncTime = DateTime.UtcNow;

            StreamWriter sw =null;
            string[] lines;
            try
            {
                // ASCII is enough here because the body holds only digits and dashes.
                sw = new StreamWriter(Program.RMGSyncFile2, false, Encoding.ASCII);
                sw.WriteLine("STARTDATA:{0},0",(int)RemindMeCommands.GetModDel);
                sw.WriteLine("1");
                // The components are written unpadded as month-day-year-hour-minute-second,
                // exactly as the DateTime holds them, with no time zone conversion here.
                sw.WriteLine("{0}-{1}-{2}-{3}-{4}-{5}", lastsynctime.Month,
                    lastsynctime.Day, lastsynctime.Year, lastsynctime.Hour,
                    lastsynctime.Minute, lastsynctime.Second);
                sw.WriteLine("ENDDATA");
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.RMGSyncFile2), e);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }           
            lines = SendRemindMeMessage(RemindMeCommands.GetModDel, IntPtr.Zero);
            return File2CommonEvents(lines, 1, lines.Length - 1);
        } //GetModDelEvents

        internal void DeleteEvents(List<CommonEvent> googleevents)
        {

            SyncWorker.Status = String.Format("Deleting {0} Events from Remind-Me", googleevents.Count);

            // This method never sets SyncTime.
            if (googleevents.Count == 0) return;

            StreamWriter sw = null;
            string[] lines;
            try
            {
                sw = new StreamWriter(Program.RMGSyncFile2, false, Encoding.ASCII);
                sw.WriteLine("STARTDATA:{0},0", (int)RemindMeCommands.DeleteEvents);
                sw.WriteLine("1");
                sw.WriteLine("{0}", googleevents.Count);
                foreach (var ev in googleevents)
                {
                    // Only the Remind-Me IDs are sent, so the events must already carry them.
                    sw.WriteLine("{0}", ev.RemindmeID);
                }
                sw.WriteLine("ENDDATA");
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.RMGSyncFile2), e);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
            lines = SendRemindMeMessage(RemindMeCommands.DeleteEvents, IntPtr.Zero);
            // The reply must be exactly the header, SUCCESS and the footer.
            if (lines.Length != 3 ||  lines[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error deletings events in {0}",
                    Constants.szRemindMeAppName));
            }
        } //DeleteEvents

        internal void UpdateEvents(List<CommonEvent> googleevents)
        {

            SyncWorker.Status = String.Format("Updating {0} Events in Remind-Me", googleevents.Count);

            if (googleevents.Count == 0) return;

            StreamWriter sw = null;
            string[] lines;
            try
            {
                // Code page 1252 is used because full events with text fields are written, unlike
                // the ID-only body in DeleteEvents.
                Encoding cp1252 = Encoding.GetEncoding(1252);
                sw = new StreamWriter(Program.RMGSyncFile2, false, cp1252);
                sw.WriteLine("STARTDATA:{0},0", (int)RemindMeCommands.UpdateEvents);
                sw.WriteLine("1");
                sw.WriteLine("{0}", googleevents.Count);
                foreach (var ev in googleevents)
                {
                    CommonEvent2File(ev, sw);
                }
                sw.WriteLine("ENDDATA");
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.RMGSyncFile2), e);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
            lines = SendRemindMeMessage(RemindMeCommands.UpdateEvents, IntPtr.Zero);
            // Unlike AddEvents, no IDs come back, so the reply must be exactly three lines.
            if (lines.Length != 3  ||  lines[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error updating events in {0}",
                    Constants.szRemindMeAppName));
            }
        } //UpdateEvents


    }
}
