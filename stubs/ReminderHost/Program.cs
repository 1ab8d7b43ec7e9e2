/*
 * Stand-in for the reminder host program that starts RMGSync. It keeps its reminders in a JSON file
 * of its own, lets a person add, change, delete and list them, and with `sync` writes the
 * seven-line command file, launches RMGSync under Mono and answers its messages the way
 * RemindMeServer expects: a request in RMGsync2.txt, the answer in RMGsync.txt (code page 1252).
 * The messages arrive from stubs/user32 (libuser32.so) over 127.0.0.1, at the port this program
 * puts into RMG_HOST_PORT. Each change is stamped with its UTC time, and a deleted reminder stays as
 * a tombstone, so "changed or deleted since T" can be answered.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

class Reminder
{
    public int Id { get; set; }
    public bool Deleted { get; set; }
    public DateTime Changed { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public bool Timed { get; set; } = true;
    public string Start { get; set; }
    public string End { get; set; }
    public string StartTimeZone { get; set; }
    public string EndTimeZone { get; set; }
    public string RepeatRule { get; set; }
    public List<string> Exceptions { get; set; } = new List<string>();
    public int Minutes { get; set; } = -1;
}

static class Host
{
    const int WM_REMINDMEGETDATA = 1034;
    static readonly Encoding Cp1252;
    static readonly string HostDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Remind-Me");
    static readonly string DataDir = Path.Combine(HostDir, "GSync");
    static string StorePath = Path.Combine(HostDir, "Reminders.json");
    static List<Reminder> Reminders;

    static Host()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp1252 = Encoding.GetEncoding(1252);
    }

    static int Main(string[] args)
    {
        var opts = new Dictionary<string, List<string>>();
        var words = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) { words.Add(args[i]); continue; }
            bool flag = args[i] == "--allday" || args[i] == "--timed" || args[i] == "--auto";
            if (!opts.ContainsKey(args[i])) opts[args[i]] = new List<string>();
            opts[args[i]].Add(flag ? "1" : args[++i]);
        }
        string Opt(string name, string def) => opts.TryGetValue(name, out var v) ? v[^1] : def;
        if (opts.ContainsKey("--store")) StorePath = Opt("--store", null);
        Reminders = File.Exists(StorePath) ? JsonSerializer.Deserialize<List<Reminder>>(File.ReadAllText(StorePath)) : new List<Reminder>();

        switch (words.Count > 0 ? words[0] : "")
        {
            case "add":
            case "change":
                var r = words[0] == "add" ? new Reminder { Id = NextId() }
                                          : Reminders.Single(x => x.Id == int.Parse(words[1]) && !x.Deleted);
                if (opts.ContainsKey("--title")) r.Title = Opt("--title", "");
                if (opts.ContainsKey("--content")) r.Content = Opt("--content", "");
                if (opts.ContainsKey("--allday")) r.Timed = false;
                if (opts.ContainsKey("--timed")) r.Timed = true;
                r.Start = Stamp(Opt("--start", r.Start ?? DateTime.Now.ToString("yyyyMMddTHHmm")));
                r.End = Stamp(Opt("--end", r.End ?? r.Start));
                if (opts.ContainsKey("--rrule")) r.RepeatRule = Opt("--rrule", "") == "" ? null : Opt("--rrule", "");
                if (opts.ContainsKey("--exdate")) r.Exceptions = opts["--exdate"];
                r.Minutes = int.Parse(Opt("--reminder", r.Minutes.ToString()));
                Touch(r);
                Save();
                Console.WriteLine(r.Id);
                return 0;
            case "delete":
                Touch(Reminders.Single(x => x.Id == int.Parse(words[1]) && !x.Deleted)).Deleted = true;
                Save();
                return 0;
            case "list":
                foreach (var line in Blocks(Reminders.Where(x => !x.Deleted))) Console.WriteLine(line);
                return 0;
            case "sync":
                return Sync(Opt("--exe", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/RMGSync.exe"))),
                    Opt("--type", "0"), Opt("--log", "0"), Opt("--user", "user@example.com"), Opt("--password", ""),
                    Opt("--calendar", "Remind-Me"), opts.ContainsKey("--auto"));
        }
        Console.Error.WriteLine("usage: ReminderHost [--store FILE] add|change ID|delete ID|list|sync [options] (see README.md)");
        return 2;
    }

    static int NextId() => Reminders.Count == 0 ? 1 : Reminders.Max(x => x.Id) + 1;
    static string Stamp(string s) => s.Length == 8 ? s + "T0000" : s;
    static Reminder Touch(Reminder r) { r.Changed = DateTime.UtcNow; if (!Reminders.Contains(r)) Reminders.Add(r); return r; }
    static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StorePath)));
        File.WriteAllText(StorePath, JsonSerializer.Serialize(Reminders, new JsonSerializerOptions { WriteIndented = true }));
    }

    static int Sync(string exe, string type, string log, string user, string password, string calendar, bool auto)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllLines(Path.Combine(DataDir, "RMGsync.txt"), new[] { "3", calendar, type, log, user, password, auto ? "1" : "0" });
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var psi = new ProcessStartInfo("mono", new[] { exe, auto ? "974" : "973" });
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["RMG_HOST_PORT"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        psi.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory + ":" + Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
        var program = Process.Start(psi);
        var exited = program.WaitForExitAsync();
        while (!exited.IsCompleted)
        {
            var accept = listener.AcceptTcpClientAsync();
            if (Task.WaitAny(accept, exited) == 0)
                using (var client = accept.Result)
                    Answer(client.GetStream());
        }
        listener.Stop();
        int code = program.ExitCode > 127 ? program.ExitCode - 256 : program.ExitCode;
        Console.WriteLine("RMGSync exit code: {0}", code);
        return code;
    }

    // One request line from libuser32.so, answered with one number.
    static void Answer(NetworkStream stream)
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        string[] request = (reader.ReadLine() ?? "").Split(' ');
        long result = 0;
        if (request[0] == "FIND" && request.Length > 1 && request[1] == "Remind-Me")
            result = 1;
        else if (request[0] == "SEND" && request.Length == 5 && int.Parse(request[2]) == WM_REMINDMEGETDATA)
        {
            int command = int.Parse(request[3]);
            var response = new List<string> { string.Format("STARTRESPONSE:{0},{1}", command, request[4]) };
            response.AddRange(Command(command));
            response.Add("ENDRESPONSE");
            File.WriteAllLines(Path.Combine(DataDir, "RMGsync.txt"), response, Cp1252);
            Save();
        }
        byte[] answer = Encoding.ASCII.GetBytes(result + "\n");
        stream.Write(answer, 0, answer.Length);
    }

    static IEnumerable<string> Command(int command)
    {
        string[] data = command == 0 || command == 1 ? new string[0] : File.ReadAllLines(Path.Combine(DataDir, "RMGsync2.txt"), Cp1252);
        switch (command)
        {
            case 0: // GetAll
                return Blocks(Reminders.Where(x => !x.Deleted));
            case 1: // DeleteAll
                foreach (var r in Reminders.Where(x => !x.Deleted)) Touch(r).Deleted = true;
                return new[] { "SUCCESS" };
            case 2: // AddEvents
                return new[] { "SUCCESS" }.Concat(Store(data, true).Select(r => r.Id.ToString())).ToList();
            case 3: // GetModDel
                var since = DateTime.ParseExact(data[2], "M-d-yyyy-H-m-s", CultureInfo.InvariantCulture);
                return Blocks(Reminders.Where(x => x.Changed >= since));
            case 4: // DeleteEvents
                foreach (var id in data.Skip(3).Take(int.Parse(data[2])))
                    Touch(Reminders.Single(x => x.Id == int.Parse(id))).Deleted = true;
                return new[] { "SUCCESS" };
            case 5: // UpdateEvents
                Store(data, false);
                return new[] { "SUCCESS" };
        }
        throw new InvalidOperationException("unknown command " + command);
    }

    // The event blocks of File2CommonEvents: text escaped as encode_remindmefield does.
    static IEnumerable<string> Blocks(IEnumerable<Reminder> reminders)
    {
        foreach (var r in reminders)
        {
            yield return "STARTEVENT";
            yield return "ID:" + r.Id;
            if (r.Deleted)
            {
                yield return "DELETED:1";
                yield return "ENDEVENT";
                continue;
            }
            yield return "DELETED:0";
            yield return "TITLE:" + Escape(r.Title);
            yield return "CONTENT:" + Escape(r.Content);
            yield return "ONETIME:" + (r.RepeatRule == null ? 1 : 0);
            yield return "TIMED:" + (r.Timed ? 1 : 0);
            yield return "DTSTART:" + r.Start;
            yield return "DTEND:" + r.End;
            if (r.StartTimeZone != null) yield return "STARTTIMEZONE:" + Escape(r.StartTimeZone);
            if (r.EndTimeZone != null) yield return "ENDTIMEZONE:" + Escape(r.EndTimeZone);
            if (r.RepeatRule != null)
            {
                yield return "REPEATRULE:" + Escape(r.RepeatRule);
                // Month at 0, day at 3, year at 6, hour at 11, minute at 14, all-day flag at 23.
                foreach (var ex in r.Exceptions)
                    yield return string.Format("EXCEPTION:{0}/{1}/{2} {3}:{4}:00 AD:{5}", ex.Substring(4, 2), ex.Substring(6, 2),
                        ex.Substring(0, 4), r.Start.Substring(9, 2), r.Start.Substring(11, 2), r.Timed ? 0 : 1);
            }
            yield return "REMINDER:" + r.Minutes;
            yield return "ENDEVENT";
        }
    }

    static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");
    static string Unescape(string s) => s.Replace("\\\\", "\u0001").Replace("\\n", "\n").Replace("\u0001", "\\");

    // Reads the blocks that CommonEvent2File writes. Added ones get new IDs; updated ones replace the
    // reminder with their ID. A block with ONLYDELEXCEPT:1 for a live reminder only adds its
    // exception dates to that reminder.
    static List<Reminder> Store(string[] data, bool add)
    {
        var stored = new List<Reminder>();
        Reminder r = null;
        bool onlyExceptions = false;
        foreach (var line in data.Skip(3))
        {
            if (line == "STARTEVENT") { r = new Reminder(); onlyExceptions = false; continue; }
            if (line == "ENDEVENT")
            {
                var old = Reminders.FirstOrDefault(x => x.Id == r.Id && !x.Deleted);
                if (onlyExceptions && old != null)
                {
                    old.Exceptions = old.Exceptions.Union(r.Exceptions).ToList();
                    r = old;
                }
                else if (add || old == null)
                {
                    r.Id = NextId();
                }
                else
                {
                    Reminders[Reminders.IndexOf(old)] = r;
                }
                stored.Add(Touch(r));
                continue;
            }
            string[] parts = line.Split(':', 2);
            if (parts.Length != 2) continue;
            string v = parts[1];
            switch (parts[0])
            {
                case "ID": r.Id = int.Parse(v); break;
                case "TITLE": r.Title = Unescape(v); break;
                case "CONTENT": r.Content = Unescape(v); break;
                case "ONLYDELEXCEPT": onlyExceptions = v == "1"; break;
                case "TIMED": r.Timed = v == "1"; break;
                case "DTSTART": r.Start = v; break;
                case "DTEND": r.End = v; break;
                case "REPEATRULE": r.RepeatRule = Unescape(v); break;
                case "EXCEPTION": r.Exceptions.Add(v.Substring(4, 4) + v.Substring(0, 4)); break;
                case "STARTTIMEZONE": r.StartTimeZone = Unescape(v); break;
                case "ENDTIMEZONE": r.EndTimeZone = Unescape(v); break;
                case "REMINDER": r.Minutes = int.Parse(v); break;
            }
        }
        return stored;
    }
}
