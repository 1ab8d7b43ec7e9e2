/*
 * Exception that SyncWorker's progress setters throw to unwind a sync after a stop request.
 */
using System;

namespace RMGSync
{
    public class UserCancelledException : System.ApplicationException
    {
        public UserCancelledException(string msg) : base(msg)
        {

        }
    }
}
