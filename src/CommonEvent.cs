/*
 * Holds one calendar event in a form shared by both sides of a sync, and gives two ways to tell
 * whether events match. CommonEvent2CRC flattens an event's fields into a tagged string and hashes
 * it with Crc32 into a lowercase hex fingerprint. AreEqual compares two events field by field.
 * Both of them ignore CRLF-versus-LF differences in text and ignore a first INTERVAL=1 item in
 * repeat rules. Time zones, IDs and OnlyException play no part in either comparison.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RMGSync
{
    /// <summary>
    /// One exception date of a repeating event; both the CRC and AreEqual use only the date part of
    /// ExceptionStart.
    /// </summary>
    class CmnEventException
    {
        private bool m_Allday = false;
        public bool Allday
        {
            get { return m_Allday; }
            set { m_Allday = value; }
        }

        private DateTime m_ExceptionStart;
        public DateTime ExceptionStart
        {
            get { return m_ExceptionStart; }
            set { m_ExceptionStart = value; }
        }
    }

    class CommonEvent
    {
        private string m_googleID = null;
        public string GoogleID
        {
            get { return m_googleID; }
            // Once a non-null ID has been assigned, IsGoogleIDSet stays true even if null is
            // assigned later.
            set
            {
                m_googleID = value;
                if( m_googleID != null)
                {
                    m_setGoogleID = true;
                }
            }
        }

        private int m_remindmeID = -1;
        public int RemindmeID
        {
            get { return m_remindmeID; }
            // Any value of zero or more marks the ID as set, and the flag is never cleared; the
            // default of -1 counts as unset.
            set
            {
                m_remindmeID = value;
                if( m_remindmeID >= 0)
                {
                    m_setRemindmeID = true;
                }
            }
        }

        private bool m_setGoogleID = false;
        public bool IsGoogleIDSet
        {
            get { return m_setGoogleID; }
        }


        private bool m_setRemindmeID = false;
        public bool IsRemindmeIDSet
        {
            get { return m_setRemindmeID; }
        }


        private bool m_deleted = false;
        public bool Deleted
        {
            get { return m_deleted; }
            set { m_deleted = value; }
        }

        /// <summary>
        /// The title defaults to "notitle" rather than null, so an untitled event still feeds a
        /// non-empty title into the CRC.
        /// </summary>
        private string m_Title = "notitle";
        public string Title
        {
            get { return m_Title; }
            set { m_Title = value; }
        }

        private string m_Content = null;
        public string Content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        private bool m_Onetime = false;
        public bool Onetime
        {
            get { return m_Onetime; }
            set { m_Onetime = value; }
        }

        private bool m_Timed = false;
        public bool Timed
        {
            get { return m_Timed; }
            set { m_Timed = value; }
        }

        private DateTime m_Start;
        public DateTime Start
        {
            get { return m_Start; }
            set { m_Start = value; }
        }

        private string m_StartTimeZone = null;
        public string StartTimeZone
        {
            get { return m_StartTimeZone; }
            set { m_StartTimeZone = value; }
        }

        private DateTime m_End;
        public DateTime End
        {
            get { return m_End; }
            set { m_End = value; }
        }

        private string m_EndTimeZone = null;
        public string EndTimeZone
        {
            get { return m_EndTimeZone; }
            set { m_EndTimeZone = value; }
        }

        private string m_RepeatRule = null;
        public string RepeatRule
        {
            get { return m_RepeatRule; }
            set { m_RepeatRule = value; }
        }

        /// <summary>
        /// Order matters: the CRC appends the exceptions in list order, and AreEqual pairs them by
        /// index.
        /// </summary>
        private List<CmnEventException> m_Exceptions = new List<CmnEventException>();
        public List<CmnEventException> Exceptions
        {
            get { return m_Exceptions; }
            set { m_Exceptions = value; }
        }

        private bool m_OnlyException = false;
        public bool OnlyException
        {
            get { return m_OnlyException; }
            set { m_OnlyException = value; }
        }

        /// <summary>
        /// The default is -1; the CRC always includes it, but AreEqual compares it only on request.
        /// </summary>
        private int m_reminder = -1;
        public int Reminder
        {
            get { return m_reminder; }
            set { m_reminder = value; }
        }
        /// <summary>
        /// Returns the Crc32 hash of a field string as two lowercase hex digits per byte, so equal
        /// events give equal strings.
        /// </summary>
        public static string CommonEvent2CRC(CommonEvent ce)
        {
            String input = null;
            string sReturn = "";
            // For a deleted event the input is "deleted" plus the current UTC time to the second,
            // so calls made in different seconds return different hashes.
            if (ce.Deleted == true)
            {
                string strInit = "deleted";
                DateTime timestamp = DateTime.UtcNow;
                input = strInit + timestamp.ToString("M/d/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // Single-letter tags go in front of each field, so a value cannot merge with the
                // field next to it.
                input = "a" + ce.Title;
                string strContent = ce.Content;
                if (!String.IsNullOrEmpty(strContent))
                {
                    // Normalizing line breaks keeps the hash the same whether the content came
                    // with CRLF or LF.
                    strContent = strContent.Replace("\r\n", "\n");
                }
                input += "b" + strContent;
                input += "c" + ce.Onetime.ToString();
                input +=  "d" + ce.Timed.ToString() + "e" + ce.Start.ToString() + "f" + ce.End.ToString();
                // Repeat rules and exceptions count only for repeating events, which matches the
                // branch in AreEqual.
                if (ce.Onetime == false)
                {
                    strContent = GetRepeatRuleForCRC(ce.RepeatRule);
                    if (!String.IsNullOrEmpty(strContent))
                    {
                        strContent = strContent.Replace("\r\n", "\n");
                    }
                    input += "d" + strContent;
                    // Only the short date of each exception is hashed, so a change in time of day
                    // alone does not change the CRC.
                    foreach (CmnEventException except in ce.Exceptions)
                    {
                        input += "e" + except.ExceptionStart.ToShortDateString();
                    }
                }
                input += "f" + ce.Reminder.ToString();
            }
            Crc32 crc32 = new Crc32();
            sReturn = String.Empty;
            // The string is hashed as UTF-8 bytes.
            byte[] data = new System.Text.UTF8Encoding().GetBytes(input);
            foreach (byte b in crc32.ComputeHash(data))
            {
                sReturn += b.ToString("x2").ToLower();
            }

            /* and return the output */
            return sReturn;
        }

        /// <summary>
        /// 改行コードの違いを無視して、二つの文字列が等しいかどうか。
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static bool AreStringsEqual(string a, string b)
        {
            // Line breaks are normalized only when both strings are non-empty.
            if (!String.IsNullOrEmpty(a) && !String.IsNullOrEmpty(b))
            {
                return a.Replace("\r\n", "\n") == b.Replace("\r\n", "\n");
            }
            else
            {
                // When either side is null or empty, the two values are compared with no
                // normalization.
                return Convert.ToString(a) == Convert.ToString(b);
            }
        }

        /// <summary>
        /// CRC計算用にRepeatRuleを正規化する。INTERVAL=1を除き、項目を並べ替えて大文字にする。
        /// </summary>
        /// <param name="str"></param>
        private static string GetRepeatRuleForCRC(string str)
        {
            // Null, empty and non-RRULE strings come back unchanged.
            if (string.IsNullOrEmpty(str))
                return str;
            if (str.IndexOf("RRULE:") != 0)
                return str;
            List<string> items = new List<string>( str.Substring(6).Split(';'));

            // Only the first exact, case-sensitive "INTERVAL=1" is removed, since an interval of 1
            // is the same as leaving it out.
            for( int i = 0; i< items.Count; i++)
            {
                if (items[i] == "INTERVAL=1")
                {
                    items.RemoveAt(i);
                    break;
                }
            }
            // Sorting makes the result independent of item order. For example,
            // "RRULE:INTERVAL=1;freq=weekly;BYDAY=MO" becomes "RRULE:BYDAY=MO;FREQ=WEEKLY".
            items.Sort();

            String sReturn;
            sReturn = "RRULE:";
            for (int i = 0; i < items.Count; i++)
            {
                if( i > 0)
                {
                    sReturn += ";";
                }
                sReturn += items[i].ToUpper();
            }

            return sReturn;
        }

        /// <summary>
        /// RepeatRuleが等しいかどうか。大文字小文字とINTERVAL=1の有無は無視する。
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        private static bool AreRepeatRulesEqual(string a, string b)
        {
            // The quick path handles identical rules and the null and empty cases before any
            // parsing.
            if( AreStringsEqual(a, b))
            {
                return true;
            }
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            // The rules must both start with "RRULE:" to be parsed; otherwise the plain string
            // check above has already decided.
            if (a.IndexOf("RRULE:") != 0 || b.IndexOf("RRULE:") != 0)
                return false;

            string strA = a.Substring(6);
            string strB = b.Substring(6);

            List<string> itemsA = new List<string>(strA.Split(';'));
            List<string> itemsB = new List<string>(strB.Split(';'));

            // As in GetRepeatRuleForCRC, only the first exact "INTERVAL=1" on each side is
            // dropped.
            for (int i = 0; i < itemsA.Count; i++)
            {
                if (itemsA[i] == "INTERVAL=1")
                {
                    itemsA.RemoveAt(i);
                    break;
                }
            }
            for (int i = 0; i < itemsB.Count; i++)
            {
                if (itemsB[i] == "INTERVAL=1")
                {
                    itemsB.RemoveAt(i);
                    break;
                }
            }

            // The two loops check containment both ways, ignoring case, which makes this a set
            // comparison. For example, "RRULE:FREQ=DAILY;INTERVAL=1" and "RRULE:freq=daily" are
            // equal, and repeated items are not counted.
            foreach (string s in itemsA)
            {
                bool bFound = false;
                foreach (string s1 in itemsB)
                {
                    if (String.Equals(s, s1, StringComparison.OrdinalIgnoreCase))
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    return false;
                }
            }
            foreach (string s in itemsB)
            {
                bool bFound = false;
                foreach (string s1 in itemsA)
                {
                    if (String.Equals(s1, s, StringComparison.OrdinalIgnoreCase))
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 自分と同等かどうか。指定された予定と同等にするためにはどうしたらいいか、などはこの関数の管轄ではない。
        /// </summary>
        /// <param name="ce1"></param>
        /// <param name="ce2"></param>
        /// <param name="bCompareReminders"></param>
        /// <returns></returns>
        internal static bool AreEqual(CommonEvent ce1, CommonEvent ce2 , bool bCompareReminders)
        {
            // The checks run in order and return false at the first field that differs.
            if (!AreStringsEqual(ce1.Title, ce2.Title))
            {
                return false;
            }
            if (!AreStringsEqual(ce1.Content, ce2.Content))
            {
                return false;
            }
            if (ce1.Onetime != ce2.Onetime)
            {
                return false;
            }
            if (ce1.Timed != ce2.Timed)
            {
                return false;
            }
            // DateTime equality compares ticks only, so values of different Kind with the same
            // ticks count as equal.
            if (ce1.Start != ce2.Start)
            {
                return false;
            }
            if (ce1.End != ce2.End)
            {
                return false;
            }
            // Onetime is already known to be the same on both sides here, so this branch applies
            // to both events.
            if (ce1.Onetime == false)
            {
                if (!AreRepeatRulesEqual(ce1.RepeatRule, ce2.RepeatRule))
                {
                    return false;
                }
                if (ce1.Exceptions.Count != ce2.Exceptions.Count)
                {
                    return false;
                }
                // Exceptions are matched by position and date only, so the same dates in a
                // different order count as unequal.
                for (int i=0; i< ce1.Exceptions.Count; i++)
                {
                    if( ce1.Exceptions[i].ExceptionStart.Date != ce2.Exceptions[i].ExceptionStart.Date)
                    {
                        return false;
                    }
                }
            }
            // When bCompareReminders is false, a difference in the reminder alone does not make
            // the events unequal.
            if (bCompareReminders && ce1.Reminder != ce2.Reminder)
            {
                return false;
            }
            return true;
        }


    }
}
