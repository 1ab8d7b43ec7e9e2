/*
 * Tests RemindMeServer in two ways. Its private File2CommonEvents parser is fed host file lines
 * through Call. Its public calls talk over TCP to a listener that plays the host and writes the
 * response file the call then reads from Program.RMGSyncFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace RMGSync.Tests
{
    public class RemindMeServerTests : InProcess
    {
        private readonly RemindMeServer server = new RemindMeServer();

        /// <summary>
        /// Parses the whole array, starting at index 0 and taking all of its lines.
        /// </summary>
        private List<CommonEvent> Read(params string[] lines) => (List<CommonEvent>)Call(server, "File2CommonEvents", lines, 0, lines.Length);

        [Fact]
        public void HostFieldsAreDecoded()
        {
            // Field decoding: the file text a\\b\nc gives a backslash and a CRLF, the control
            // character U+0003 becomes ?, and AD:1 on an exception marks it all-day. A deleted
            // event is still returned, with Deleted set.
            CommonEvent ce = Read("STARTEVENT", "ID:7", "DELETED:0", "TITLE:a\\\\b\\nc", "CONTENT:x\u0003y", "ONETIME:0", "TIMED:1",
                "DTSTART:20261221T1600", "DTEND:20261221T1730", "STARTTIMEZONE:Europe/Paris", "REPEATRULE:RRULE:FREQ=WEEKLY",
                "EXCEPTION:12/28/2026 16:00:00 AD:1", "REMINDER:15", "ENDEVENT", "STARTEVENT", "ID:8", "DELETED:1", "ENDEVENT")[0];
            Assert.Equal(7, ce.RemindmeID);
            Assert.Equal("a\\b\r\nc", ce.Title);
            Assert.Equal("x?y", ce.Content);
            Assert.False(ce.Onetime);
            Assert.True(ce.Timed);
            Assert.Equal(new DateTime(2026, 12, 21, 17, 30, 0), ce.End);
            Assert.Equal("Europe/Paris", ce.StartTimeZone);
            Assert.Equal("RRULE:FREQ=WEEKLY", ce.RepeatRule);
            Assert.True(ce.Exceptions[0].Allday);
            Assert.Equal(new DateTime(2026, 12, 28, 16, 0, 0), ce.Exceptions[0].ExceptionStart);
            Assert.Equal(15, ce.Reminder);
            Assert.True(Read("STARTEVENT", "ID:8", "DELETED:1", "ENDEVENT")[0].Deleted);
        }

        [Fact]
        public void BadHostFieldsAreRefused()
        {
            // An escape other than a backslash or n, an unknown field, a line before STARTEVENT
            // and a field line without a colon each throw ApplicationException.
            Assert.Contains("Unexpected escape sequence", Assert.Throws<ApplicationException>(() => Read("STARTEVENT", "TITLE:a\\tb", "ENDEVENT")).Message);
            Assert.Contains("Unknown field", Assert.Throws<ApplicationException>(() => Read("STARTEVENT", "COLOUR:red", "ENDEVENT")).Message);
            Assert.Contains("Badly formatted response (a)", Assert.Throws<ApplicationException>(() => Read("ID:1", "STARTEVENT", "ENDEVENT")).Message);
            Assert.Contains("Badly formatted response to query", Assert.Throws<ApplicationException>(() => Read("STARTEVENT", "TITLE", "ENDEVENT")).Message);
        }

        /// <summary>Plays the host on the user32 stand-in's port, answering each message with the given file.</summary>
        private void Answer(params string[] response)
        {
            // Port 0 lets the system pick a free port, which is published in RMG_HOST_PORT.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("RMG_HOST_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            new Thread(() =>
            {
                // Each Answer serves exactly two connections and then stops listening. The thread
                // runs in the background, so a call that never connects does not keep the process
                // alive.
                for (int i = 0; i < 2; i++)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        string request = new StreamReader(stream).ReadLine();
                        // The response file is written before the reply and in code page 1252, and
                        // only when the request starts with SEND. A null response leaves the file
                        // as it is.
                        if (request.StartsWith("SEND") && response != null)
                            File.WriteAllLines(Program.RMGSyncFile, response, Encoding.GetEncoding(1252));
                        // A request starting with FIND is answered with 1, and every other request
                        // with 0.
                        byte[] answer = Encoding.ASCII.GetBytes(request.StartsWith("FIND") ? "1\n" : "0\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                listener.Stop();
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void HostAnswersAreChecked()
        {
            var events = new List<CommonEvent> { new CommonEvent { Title = "a", Onetime = true }, new CommonEvent { Title = "b", Onetime = true } };
            Answer("STARTRESPONSE:2,0", "SUCCESS", "41", "42", "ENDRESPONSE");
            server.AddEvents(events);
            // The IDs in the response go to the events in order, and the request file RMGSyncFile2
            // carries the events that were sent.
            Assert.Equal(new[] { 41, 42 }, new[] { events[0].RemindmeID, events[1].RemindmeID });
            Assert.Contains("TITLE:b", File.ReadAllText(Program.RMGSyncFile2));
            Answer("STARTRESPONSE:2,0", "SUCCESS", "43", "ENDRESPONSE");
            // Getting only one ID back for two events is an error.
            Assert.Contains("Error adding events", Assert.Throws<ApplicationException>(() => server.AddEvents(events)).Message);
            Answer("STARTRESPONSE:1,0", "FAILED", "ENDRESPONSE");
            Assert.Contains("Error deleting all", Assert.Throws<ApplicationException>(() => server.DeleteAllEvents()).Message);
            Answer("STARTRESPONSE:3,0", "ENDRESPONSE");
            // A response with neither a status nor events is rejected.
            Assert.Contains("Received invalid response to Remind-Me (0-0) query", Assert.Throws<ApplicationException>(() => server.GetAllEvents()).Message);
            Answer("STARTRESPONSE:5,0", "SUCCESS", "ENDRESPONSE");
            server.UpdateEvents(events);
            Answer("STARTRESPONSE:4,0", "SUCCESS");
            // A response that lacks ENDRESPONSE is rejected.
            Assert.Contains("Received invalid response", Assert.Throws<ApplicationException>(() => server.DeleteEvents(events)).Message);
            File.Delete(Program.RMGSyncFile);
            Answer(null);
            // With the file deleted and nothing written in its place, GetAllEvents reports the
            // file as missing, giving its path.
            Assert.Contains("Missing " + Program.RMGSyncFile, Assert.Throws<ApplicationException>(() => server.GetAllEvents()).Message);
        }
    }
}
