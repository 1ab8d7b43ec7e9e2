/*
 * Sets up an isolated environment for end-to-end runs of RMGSync. Each instance creates a
 * temporary home folder and starts the local calendar service from stubs/CalendarApi on a free
 * loopback port. Helpers then run the host command line, the sync script or the program under
 * mono, with HOME and CALENDAR_API_PORT pointing at that environment. While a run lasts, Watch
 * polls xdotool for visible windows, presses Return on any beyond the expected count, and records
 * the peak count in Shown. Tests must dispose each instance so the service is killed and the
 * folder deleted. Parallel tests are disabled, which keeps key presses sent to the shared display
 * from reaching another test's windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RMGSync.Tests
{
    /// <summary>
    /// Runs RMGSync as a user does: in a home folder of its own, with the calendar stand-in on a
    /// port of its own, through the host stand-in and the one start command. Message boxes are
    /// answered with Return, as a user would.
    /// </summary>
    sealed class Stand : IDisposable
    {
        /// <summary>
        /// Five levels up from the test binaries' folder (bin/Debug/framework, project, tests)
        /// reaches the folder holding src, stubs and tests.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/RMGSync.exe");
        /// <summary>
        /// A new GUID per instance gives each test an empty home; the "N" format leaves out
        /// hyphens.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "rmgsync-" + Guid.NewGuid().ToString("N"));
        public int Port { get; private set; }
        /// <summary>The most windows of the program seen on screen at once during the last run.</summary>
        public int Shown;
        /// <summary>
        /// Replaced on every StartCalendar, so only the latest service process is tracked and
        /// stopped.
        /// </summary>
        private Process calendar;

        public Stand()
        {
            // CreateDirectory also creates Home and every folder between it and DataDir, which
            // Dispose later removes as a whole.
            Directory.CreateDirectory(DataDir);
            StartCalendar();
        }

        public string DataDir => Path.Combine(Home, ".config/Remind-Me/GSync");
        /// <summary>
        /// Reads the whole file on each access and throws if no run has written it yet.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(DataDir, "GSyncLog.txt"));
        /// <summary>
        /// Counts only lines containing a tab, so lines without one, such as a bare "0", are not
        /// counted as pairs.
        /// </summary>
        public int MapPairs() => File.ReadAllLines(Path.Combine(DataDir, "IDMap.txt")).Count(l => l.Contains("\t"));

        /// <summary>Starts the calendar stand-in anew, with an empty calendar, on a free port.</summary>
        public void StartCalendar()
        {
            // Binding port 0 and then releasing it lets another process take the port before the
            // service binds it. If the service exits or never answers within about ten seconds, a
            // new port is tried, up to three times.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                StopCalendar();
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // Port is set before Info runs, because Info copies it into CALENDAR_API_PORT as
                // well as passing it as an argument.
                calendar = Process.Start(Info("dotnet", Path.Combine(Root, "stubs/CalendarApi/bin/Debug/net10.0/CalendarApi.dll"), Port.ToString()));
                for (int i = 0; i < 100 && !calendar.HasExited; i++)
                {
                    // The timezone request serves only as a readiness probe. A refused connection
                    // or an error status raises WebException, so the loop waits 100 ms and asks
                    // again.
                    try { Api("GET", "users/me/settings/timezone"); return; }
                    catch (WebException) { Thread.Sleep(100); }
                }
            }
            throw new InvalidOperationException("The calendar stand-in did not start");
        }

        public void StopCalendar()
        {
            // Kill only applies to a live process; WaitForExit still runs for one that exited on
            // its own, and both are skipped before the first start.
            if (calendar != null && !calendar.HasExited) calendar.Kill();
            calendar?.WaitForExit();
        }

        public void Dispose()
        {
            StopCalendar();
            Directory.Delete(Home, true);
        }

        private ProcessStartInfo Info(string file, params string[] args)
        {
            // Each argument is wrapped in quotes and has inner quotes escaped, so a and x"y become
            // "a" "x\"y".
            var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Redirecting HOME makes the program, the host and the script read and write under
            // this instance's .config folder.
            psi.EnvironmentVariables["HOME"] = Home;
            // Lets Mono resolve paths written with Windows-style case and separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["CALENDAR_API_PORT"] = Port.ToString();
            return psi;
        }

        /// <summary>Runs the host stand-in's command line and gives its output.</summary>
        public string Host(params string[] args)
        {
            var p = Process.Start(Info(Path.Combine(Root, "stubs/ReminderHost/bin/Debug/net10.0/ReminderHost"), args));
            // Reading all output before waiting keeps the child from blocking on a full pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>Gives the host reminders R1 to Rcount, written straight into its store.</summary>
        public void ManyReminders(int count)
        {
            // All reminders share one time range; the file is overwritten, so any reminders added
            // earlier are replaced.
            var reminders = Enumerable.Range(1, count).Select(i => new { Id = i, Title = "R" + i, Start = "20261220T0930", End = "20261220T1030", Timed = true, Minutes = -1 });
            File.WriteAllText(Path.Combine(Home, ".config/Remind-Me/Reminders.json"), Newtonsoft.Json.JsonConvert.SerializeObject(reminders));
        }

        /// <summary>
        /// Keeps only "TITLE:" lines, strips that six-character prefix, and sorts, so the result
        /// compares directly with a sorted expected array.
        /// </summary>
        public string[] HostTitles() => Host("list").Split('\n').Where(l => l.StartsWith("TITLE:")).Select(l => l.Substring(6)).OrderBy(t => t).ToArray();

        /// <summary>Starts a sync with the one start command; onWindow runs once the window is up.</summary>
        public int Sync(Action onWindow, params string[] args) =>
            Watch(Info("bash", new[] { Path.Combine(Root, "stubs/sync.sh") }.Concat(args).ToArray()), !args.Contains("--auto"), onWindow);

        /// <summary>Starts the program directly, as the host would, with the command file as it is.</summary>
        public int Start(bool withWindow, params string[] args) => Watch(Info("mono", new[] { Exe }.Concat(args).ToArray()), withWindow, null);

        /// <summary>
        /// Overwrites the whole command file each time.
        /// </summary>
        public void CommandFile(params string[] lines) => File.WriteAllLines(Path.Combine(DataDir, "RMGsync.txt"), lines);

        private int Watch(ProcessStartInfo psi, bool withWindow, Action onWindow)
        {
            // Shown is reset so it reflects only this run.
            Shown = 0;
            var p = Process.Start(psi);
            // Output is drained asynchronously with no handler, so lines are discarded but the
            // child never stalls on a full pipe.
            p.BeginOutputReadLine();
            while (!p.WaitForExit(200))
            {
                // Counts visible windows whose title begins with Remind-Me.
                int shown = Xdotool("search --onlyvisible --name ^Remind-Me").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                // Runs at most once per run, because Shown becomes nonzero on the next line.
                if (shown > 0 && Shown == 0 && onWindow != null) onWindow();
                Shown = Math.Max(Shown, shown);
                // One window is allowed when a main window is expected, otherwise none. With a
                // main window and one message box, for example, two windows exceed one, so Return
                // is sent and the loop pauses for the box to close.
                if (shown > (withWindow ? 1 : 0))
                {
                    Xdotool("key Return");
                    Thread.Sleep(500);
                }
            }
            // Maps the 0 to 255 exit status to a signed value, so 255 becomes -1 and 128 becomes
            // -128.
            return p.ExitCode > 127 ? p.ExitCode - 256 : p.ExitCode;
        }

        public static string Xdotool(string args)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>One call to the calendar stand-in, as a person makes it with curl.</summary>
        public JObject Api(string method, string path, object body = null)
        {
            var request = WebRequest.Create(string.Format("http://127.0.0.1:{0}/calendar/v3/{1}", Port, path));
            request.Method = method;
            if (body != null)
            {
                request.ContentType = "application/json";
                byte[] data = Encoding.UTF8.GetBytes(JObject.FromObject(body).ToString());
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                // An empty body, as after a DELETE, gives null. DateParseHandling.None keeps
                // dateTime and updated as the exact strings sent, so an event fetched and PUT back
                // keeps them unchanged.
                return text.Length == 0 ? null : JObject.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(text)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
            }
        }

        public JObject AddEvent(object body) => Api("POST", "calendars/primary/events", body);

        /// <summary>
        /// Throws if the response has no items array.
        /// </summary>
        public JObject[] Events() => Api("GET", "calendars/primary/events")["items"].Cast<JObject>().ToArray();

        /// <summary>
        /// Instances of recurring series carry recurringEventId and are left out, so each series
        /// counts once.
        /// </summary>
        public string[] EventTitles() => Events().Where(e => e["recurringEventId"] == null).Select(e => (string)e["summary"]).OrderBy(t => t).ToArray();

        /// <summary>
        /// Without explicit reminders the event is sent with useDefault false.
        /// </summary>
        public static object Timed(string title, string start, string end, object reminders = null) =>
            new { summary = title, start = new { dateTime = start }, end = new { dateTime = end }, reminders = reminders ?? new { useDefault = false } };
    }
}
