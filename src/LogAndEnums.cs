/*
 * Enumerations shared by the sync code. SyncTypes, LogLevels and RunTypes are cast from integers
 * in the command file, so their numeric values must not change.
 */
namespace RMGSync
{
    enum LogLevels { Standard = 0, Detailed = 1 };

    enum RemindMeCommands
    {
        GetAll = 0,
        DeleteAll,
        AddEvents,
        GetModDel,
        DeleteEvents,
        UpdateEvents
    }
    enum SyncTypes { GSYNC_2WAY = 0, GSYNC_R2G, GSYNC_G2R };
    enum RunTypes { RUNTYPE_MANUAL = 0, RUNTYPE_AUTO };
}
