using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RMGSync.Tests
{
    /// <summary>
    /// Runs the program's classes in the test process, with the log, map and command files in a
    /// folder of the test's own and a detailed log open, as StartSync leaves them.
    /// </summary>
    public abstract class InProcess : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "rmgsync-" + Guid.NewGuid().ToString("N"));

        protected InProcess()
        {
            Directory.CreateDirectory(Dir);
            Program.RMGSyncLog = Path.Combine(Dir, "GSyncLog.txt");
            Program.RMGSyncMap = Path.Combine(Dir, "IDMap.txt");
            Program.RMGSyncFile = Path.Combine(Dir, "RMGsync.txt");
            Program.RMGSyncFile2 = Path.Combine(Dir, "RMGsync2.txt");
            SyncWorker.OurLogger = new Logger { LogLevel = LogLevels.Detailed };
            SyncWorker.Synccalendardesc = "cal";
            SyncWorker.Username = "user@example.com";
        }

        protected string Log => File.ReadAllText(Program.RMGSyncLog);

        public void Dispose()
        {
            SyncWorker.OurLogger.Dispose();
            SyncWorker.OurLogger = null;
            Directory.Delete(Dir, true);
        }

        /// <summary>Calls a private member as its callers in the program do.</summary>
        protected static object Call(object target, string name, params object[] args)
        {
            try
            {
                return target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name &&
                    m.GetParameters().Length == args.Length && m.GetParameters().All(p => args[p.Position] == null ?
                        Nullable.GetUnderlyingType(p.ParameterType) != null || !p.ParameterType.IsValueType :
                        (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType) == args[p.Position].GetType())).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
