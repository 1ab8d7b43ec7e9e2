/*
 * Stand-in for the Google Calendar v3 server: a small HTTP server on 127.0.0.1 holding one primary
 * calendar in memory while it runs, answering the calls GoogleServer.cs makes through the client
 * library, in the JSON that library sends and reads. A person gives Google-side input with curl
 * through the same calls. Recurring series are expanded into instances by Ical.Net.
 *   CalendarApi PORT [TIMEZONE] [DEFAULT_POPUP_MINUTES]
 * The client's BaseUri is then http://127.0.0.1:PORT/calendar/v3/.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;

static class CalendarApi
{
    static readonly DateTime StartedUtc = DateTime.UtcNow;
    static DateTime ModifiedUtc = StartedUtc;
    static readonly List<JsonObject> Events = new List<JsonObject>();
    static string TimeZone = "Etc/GMT";
    static int DefaultMinutes = 10;

    static void Main(string[] args)
    {
        if (args.Length > 1) TimeZone = args[1];
        if (args.Length > 2) DefaultMinutes = int.Parse(args[2]);
        var listener = new HttpListener();
        listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
        listener.Start();
        Console.WriteLine("Calendar stand-in at http://127.0.0.1:{0}/calendar/v3/", args[0]);
        while (true)
        {
            var context = listener.GetContext();
            int status = 200;
            JsonNode answer;
            lock (Events)
            {
                try { answer = Handle(context.Request, ref status); }
                catch (Exception e) { status = 400; answer = Error(400, e.Message); }
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=UTF-8";
            byte[] body = Encoding.UTF8.GetBytes(answer == null ? "" : answer.ToJsonString());
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static JsonObject Error(int code, string message, string reason = "error") =>
        new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message,
            ["errors"] = new JsonArray(new JsonObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message }) } };

    static string Rfc3339(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    static bool Live(JsonObject e) => (string)e["status"] != "cancelled";
    static JsonObject Find(string id) => Events.FirstOrDefault(e => (string)e["id"] == id);

    static JsonObject Write(JsonObject e, string id)
    {
        ModifiedUtc = DateTime.UtcNow;
        e["id"] = id;
        e["kind"] = "calendar#event";
        e["status"] ??= "confirmed";
        e["updated"] = Rfc3339(ModifiedUtc);
        e["created"] ??= e["updated"].DeepClone();
        int at = Events.FindIndex(x => (string)x["id"] == id);
        if (at >= 0) Events[at] = e; else Events.Add(e);
        return e;
    }

    /// <summary>
    /// Any Authorization header is ignored and every request is served. The Calendar API, by
    /// contrast, answers 401 when valid credentials are missing.
    /// </summary>
    static JsonNode Handle(HttpListenerRequest request, ref int status)
    {
        string[] path = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(2).ToArray();
        string route = request.HttpMethod + " " + string.Join("/", path.Select((p, i) => i == 3 && path[2] == "events" ? "{id}" : p));
        var query = request.QueryString;
        JsonObject body = null;
        if (request.HasEntityBody)
            using (var reader = new StreamReader(request.Headers["Content-Encoding"] == "gzip"
                ? new System.IO.Compression.GZipStream(request.InputStream, System.IO.Compression.CompressionMode.Decompress) : request.InputStream, Encoding.UTF8))
                body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        switch (route)
        {
            case "GET users/me/settings/timezone":
                return new JsonObject { ["kind"] = "calendar#setting", ["id"] = "timezone", ["value"] = TimeZone };
            case "GET users/me/calendarList/primary":
                return new JsonObject { ["kind"] = "calendar#calendarListEntry", ["id"] = "primary", ["timeZone"] = TimeZone,
                    ["defaultReminders"] = new JsonArray(new JsonObject { ["method"] = "popup", ["minutes"] = DefaultMinutes }) };
            case "POST calendars/primary/clear":
                foreach (var e in Events.Where(Live).ToList()) Write(e, (string)e["id"])["status"] = "cancelled";
                status = 204;
                return null;
            case "POST calendars/primary/events":
                return Write(body, Guid.NewGuid().ToString("N"));
            case "GET calendars/primary/events":
                DateTime? updatedMin = query["updatedMin"] == null ? null : Utc(query["updatedMin"]);
                if (updatedMin < StartedUtc)
                {
                    status = 410;
                    return Error(410, "The requested minimum modification time lies too far in the past.", "updatedMinTooLongAgo");
                }
                bool showDeleted = query["showDeleted"] == "true";
                // Cancelled instances of a live series are listed all the same, as Google does.
                var listed = Events.Where(e => (showDeleted || Live(e) || (e["recurringEventId"] != null && Live(Find((string)e["recurringEventId"]) ?? e)))
                                               && (updatedMin == null || Utc((string)e["updated"]) >= updatedMin));
                return Page(listed.ToList(), query);
        }
        string id = path.Length > 3 ? path[3] : null;
        JsonObject stored = id == null ? null : Find(id);
        string seriesId = id != null && id.Contains('_') ? id.Substring(0, id.IndexOf('_')) : null;
        switch (route)
        {
            case "GET calendars/primary/events/{id}" when stored != null:
                return stored;
            case "PUT calendars/primary/events/{id}" when stored != null || (seriesId != null && Find(seriesId) != null):
                // An instance that is written becomes an exception of its series, cancelled or changed.
                if (stored == null) body["recurringEventId"] = seriesId;
                else if (stored["created"] != null) body["created"] = stored["created"].DeepClone();
                return Write(body, id);
            case "DELETE calendars/primary/events/{id}" when stored != null && Live(stored):
                foreach (var e in Events.Where(e => (string)e["id"] == id || (string)e["recurringEventId"] == id).ToList())
                    Write(e, (string)e["id"])["status"] = "cancelled";
                status = 204;
                return null;
            case "DELETE calendars/primary/events/{id}" when stored != null:
                status = 410;
                return Error(410, "Resource has been deleted", "deleted");
            case "GET calendars/primary/events/{id}/instances" when stored != null && stored["recurrence"] != null:
                return Page(Instances(stored).Where(Live).ToList(), query);
        }
        status = stored == null && id != null ? 404 : 400;
        return Error(status, status == 404 ? "Not Found" : "Bad Request");
    }

    static JsonObject Page(List<JsonObject> items, System.Collections.Specialized.NameValueCollection query)
    {
        // The page token here is a plain decimal offset into the listed items. For example,
        // maxResults 2 over 5 items gives tokens "2" and then "4". The Calendar API's page tokens
        // are opaque strings instead.
        int from = int.Parse(query["pageToken"] ?? "0");
        int size = int.Parse(query["maxResults"] ?? "250");
        var page = new JsonObject { ["kind"] = "calendar#events", ["summary"] = "primary", ["timeZone"] = TimeZone,
            ["updated"] = Rfc3339(ModifiedUtc), ["items"] = new JsonArray(items.Skip(from).Take(size).Select(e => e.DeepClone()).ToArray()) };
        if (from + size < items.Count) page["nextPageToken"] = (from + size).ToString();
        return page;
    }

    // The occurrences of a series, expanded from its RRULE, with any stored exception in place of
    // the plain instance.
    static IEnumerable<JsonObject> Instances(JsonObject series)
    {
        bool allDay = series["start"]["date"] != null;
        DateTime start = allDay ? DateTime.Parse((string)series["start"]["date"], CultureInfo.InvariantCulture) : Utc((string)series["start"]["dateTime"]);
        DateTime end = allDay ? DateTime.Parse((string)series["end"]["date"], CultureInfo.InvariantCulture) : Utc((string)series["end"]["dateTime"]);
        var ev = new CalendarEvent { DtStart = allDay ? new CalDateTime(start.Year, start.Month, start.Day) : new CalDateTime(start, "UTC") };
        ev.RecurrenceRule = new RecurrencePattern(series["recurrence"].AsArray().Select(r => (string)r).First(r => r.StartsWith("RRULE:")).Substring(6));
        foreach (var occurrence in ev.GetOccurrences().Take(730))
        {
            DateTime at = occurrence.Period.StartTime.Value;
            string id = (string)series["id"] + "_" + (allDay ? at.ToString("yyyyMMdd") : at.ToString("yyyyMMdd'T'HHmmss'Z'"));
            JsonObject instance = Find(id);
            if (instance == null)
            {
                instance = (JsonObject)series.DeepClone();
                instance.Remove("recurrence");
                instance["id"] = id;
                instance["recurringEventId"] = series["id"].DeepClone();
                string key = allDay ? "date" : "dateTime";
                Func<DateTime, string> text = t => allDay ? t.ToString("yyyy-MM-dd") : Rfc3339(t);
                instance["originalStartTime"] = new JsonObject { [key] = text(at) };
                instance["start"] = new JsonObject { [key] = text(at) };
                instance["end"] = new JsonObject { [key] = text(at + (end - start)) };
            }
            yield return instance;
        }
    }
}
