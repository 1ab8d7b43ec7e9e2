/*
 * Shared constants: the Remind-Me window name that FindWindow looks up, the message number
 * SendMessage sends, and other fixed values.
 */
namespace RMGSync
{
    class Constants
    {
        //Constant 
        public const string szRemindMeAppName = "Remind-Me";
        public const string szGSyncAppName = "Remind-Me Sync to Google";

        public const int WM_REMINDMEGETDATA = 1034;
        public const int REQD_PGM_ARGUMENT = 973;
        public const int REQD_PGM_ARGUMENT_HIDDEN = 974;

        public const int VERSION = 2;
    }

}
