/*
 * Appends text lines and event dumps to the log file at Program.RMGSyncLog in code page 1252. The
 * file is opened on the first write that passes the level filter. A message is dropped when its
 * level is greater than LogLevel, and once Dispose has run, any further write that passes the
 * filter throws.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RMGSync
{
  class Logger : IDisposable
  {
    /// <summary>
    /// Once this is set, checkInitialized throws, so the writer is never reopened after Dispose.
    /// </summary>
    private bool disposed = false;
    private StreamWriter sw = null;

    private LogLevels m_loglevel;
    public LogLevels LogLevel
    {
        get
        {
            return m_loglevel;
        }
        set
        {
            m_loglevel = value;
        }
    }

    //Implementation of IDisposable
    public
    virtual void Dispose()
    {
        // Setting disposed in finally means a Flush or Close that throws is still treated as
        // disposed, and a second Dispose does nothing.
        if (disposed == false)
        {
            try
            {
                if (sw != null)
                {
                    //flush and close
                    sw.Flush(); sw.Close();
                }
                sw = null;
            }
            finally
            {
                disposed = true;
            }
        }// if(disposed == false)
    }

    /* Make sure the log file is open at this point */
    private bool checkInitialized()
    {
      if (disposed == true)
      {
        throw new ApplicationException("Attempted to write to closed log file");
      }
      if (sw == null)
      {
        try
        {
          // The file is opened in append mode, so log text from earlier runs is kept.
          Encoding cp1252 = Encoding.GetEncoding(1252);
          sw = new StreamWriter(Program.RMGSyncLog, true, cp1252);
          // With AutoFlush set, each WriteLine is flushed, so the early return in LogCommonEvent
          // still leaves its lines in the file.
          sw.AutoFlush = true;
        }
        catch (System.UnauthorizedAccessException e)
        {
          throw new ApplicationException(String.Format("Access denied when writing {0}", Program.RMGSyncLog), e);
        }
        catch (System.Security.SecurityException e)
        {
          throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.RMGSyncLog), e);
        }
      }
      if (sw == null)
      {
        return false;
      }
      return true;
    }

    internal void Log(string p, LogLevels level)
    {
      // Levels are compared by enum value, so a message is written only when its level is no
      // greater than the configured LogLevel.
      if (level > LogLevel)
      {
        return;
      }
      if (!checkInitialized())
      {
        return;
      }
      // Detailed lines get a "===" prefix on the same line, which sets them apart from Standard
      // lines in the file.
      if (level == LogLevels.Detailed)
        sw.Write("===");
      sw.WriteLine(p);
      sw.Flush();
    }

    internal void LogCommonEvent(CommonEvent ce, LogLevels level)
    {
      if (level > LogLevel)
      {
        return;
      }
      if (!checkInitialized())
      {
        return;
      }
      sw.WriteLine("Google ID: {0}", ce.GoogleID);
      sw.WriteLine("Remind-Me ID: {0}", ce.RemindmeID);
      sw.WriteLine("Deleted: {0}", ce.Deleted);
      // For a deleted event only the two IDs and the deleted flag are logged.
      if (ce.Deleted)
        return;
      sw.WriteLine("Title: {0}", ce.Title);
      sw.WriteLine("Content: {0}", ce.Content);
      sw.WriteLine("Timed: {0}", ce.Timed);
      sw.WriteLine("Start: {0}", ce.Start.ToString());
      sw.WriteLine("End: {0}", ce.End.ToString());
      if (ce.Onetime)
      {
        sw.WriteLine("Frequency: One Time");
      }
      else
      {
        sw.WriteLine("RepeatRule: {0}", ce.RepeatRule);
        foreach (var ex in ce.Exceptions)
        {
          sw.WriteLine("Exception: All-Day:{0} Start:{1}", ex.Allday, ex.ExceptionStart.ToString());
        }
      }
      sw.WriteLine("OnlyException: {0}", ce.OnlyException);
      sw.WriteLine("Reminder: {0}", ce.Reminder);
      // The CRC is recomputed with the same CommonEvent2CRC call that StoreMap uses for the map
      // file.
      sw.WriteLine("CRC: {0}", CommonEvent.CommonEvent2CRC(ce) );
      sw.Flush();
    }

  }
}
