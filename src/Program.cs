/*
 * Entry point that opens the sync window only when the program is launched with exactly one
 * argument, 973 or 974. Any other launch shows a notice and exits with 0. The value 974 marks the
 * run as automated and is passed to Form1. The static path properties start as null and are filled
 * in by SyncWorker.StartSync. RetVal starts at -1 and becomes the process exit code once Form1's
 * message loop ends, so the launcher receives whatever value the sync stored there.
 */
using System;
using System.Windows.Forms;

namespace RMGSync
{
    static class Program
    {
        private static string m_RMGSyncFile = null;
        private static string m_RMGSyncFile2 = null;
        private static string m_RMGSyncMap = null;
        private static string m_RMGSyncLog = null;
        private static string m_RMGSyncAppendLog = null;
        /// <summary>
        /// Exit code returned by Main; it stays -1 unless something assigns RetVal before the form
        /// closes.
        /// </summary>
        private static int m_retval = -1;

        public static int RetVal
        {
            get
            {
                return m_retval;
            }

            set
            {
                m_retval = value;
            }
        }

        public static string RMGSyncFile
        {
            get
            {
                return m_RMGSyncFile;
            }

            set
            {
                m_RMGSyncFile = value;
            }
        }

        public static string RMGSyncFile2
        {
            get
            {
                return m_RMGSyncFile2;
            }

            set
            {
                m_RMGSyncFile2 = value;
            }
        }

        public static string RMGSyncMap
        {
            get
            {
                return m_RMGSyncMap;
            }

            set
            {
                m_RMGSyncMap = value;
            }
        }

        public static string RMGSyncLog
        {
            get
            {
                return m_RMGSyncLog;
            }

            set
            {
                m_RMGSyncLog = value;
            }
        }

        public static string RMGSyncAppendLog
        {
            get
            {
                return m_RMGSyncAppendLog;
            }

            set
            {
                m_RMGSyncAppendLog = value;
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool startedByRmg = false;
            // Only 974 sets this flag; 973 leaves the run marked as manual.
            bool automated = false;
            //Lets see if we were started by Remind-Me
            if ((args.Length == 1) && (Int32.TryParse(args[0], out int val) && (val == Constants.REQD_PGM_ARGUMENT || val == Constants.REQD_PGM_ARGUMENT_HIDDEN)))
            {
                startedByRmg = true;
                if (val == Constants.REQD_PGM_ARGUMENT_HIDDEN)
                {
                    automated = true;
                }
            }

            // Any other argument count or value, such as no arguments or "975", ends here, before
            // any window or sync starts.
            if (!startedByRmg)
            {
                MessageBox.Show("Google Sync application should only be started by the Remind-Me program", Constants.szRemindMeAppName);
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form1 form1 = new Form1(automated);
            Application.Run(form1);

            // Application.Run blocks until form1 closes, so RetVal is read only after all sync
            // work and UI have finished.
            return RetVal;
        }
    }
}
