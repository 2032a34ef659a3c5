/*
 * Tests the CDR writer in the styles chosen by CDR_LOGGING_STYLE: a rolling file (1), a file per
 * call (2), a TCP server (3) and a TCP client (4). It also covers switching them at run time and
 * the background transcription of a recording. Each test starts a RunningReceiver with extra JSON
 * parameters built by CdrParameters, sends complete calls, and then polls files, sockets or the
 * database, because output is written asynchronously.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    public class CdrTests
    {
        /// <summary>
        /// Returns a JSON fragment that begins with a comma, for appending to the receiver's other
        /// parameters. The more argument is appended last, so it must also begin with a comma, as
        /// every caller's does.
        /// </summary>
        static string CdrParameters(string folder, string style, string more = "") =>
            $$""", "CDRENABLE": "1", "CDR_LOGGING_STYLE": "{{style}}", "CDR_LOGGING_PATH": "{{folder}}" {{more}}""";

        /// <summary>What the CDR writer sent: a TCP writer sends the line as the template makes it, with no terminator.</summary>
        static string Received(Socket socket)
        {
            var buffer = new byte[4096];
            // If nothing arrives, Receive throws after 15 s instead of hanging. Only one Receive
            // is made, so the line must arrive in a single read of at most 4096 bytes.
            socket.ReceiveTimeout = 15000;
            return Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer));
        }

        [Fact]
        public void RollingFileUsesTheDefaultTemplateAndIsRenamedPastItsSize()
        {
            var folder = Pbx.TempFolder();
            // An existing 1 MiB cdr.log with CDR_LOGGING_FILESIZE 1 is expected to be renamed
            // unchanged to a cdr-*.log file, while new lines go to a fresh cdr.log.
            File.WriteAllText(Path.Combine(folder, "cdr.log"), new string('x', 1024 * 1024));
            using var rx = new RunningReceiver(CdrParameters(folder, "1", """, "CDR_LOGGING_FILESIZE": "1" """));
            rx.Send(Wire.Frame(Wire.Call("40", "100", "101")));
            // An outside caller: the caller's frames carry no display name and no target.
            rx.Send(Wire.Frame(Wire.Call("49", "01632960123", "101", fromType: 1).Select(e => e.Contains(("ep.party.id", "A49"))
                ? e.Where(f => f.Item1 != "ep.dn.name" && f.Item1 != "target").ToArray() : e).ToArray()));
            // Waits for the second call's line, identified by ",49,".
            Db.WaitUntil(() => File.Exists(Path.Combine(folder, "cdr.log")) && File.ReadAllText(Path.Combine(folder, "cdr.log")).Contains(",49,"));

            Assert.Equal(1024 * 1024, new FileInfo(Assert.Single(Directory.GetFiles(folder, "cdr-*.log"))).Length);
            // With the default template, each record ends in \r\n followed by another \n.
            Assert.Equal("Call 1,40,00:01:00,2024/01/01 10:00:00,2024/01/01 10:00:05,2024/01/01 10:01:05,TerminatedByDst,100,101,100,101,101,,,,,,,Chain: 100;101;,\r\n\n"
                + "Call 2,49,00:01:00,2024/01/01 10:00:00,2024/01/01 10:00:05,2024/01/01 10:01:05,TerminatedByDst,01632960123,101,01632960123,101,,,,,,,,Chain: 01632960123;101;,\r\n\n",
                File.ReadAllText(Path.Combine(folder, "cdr.log")));
        }

        [Fact]
        public void FilePerCallWithFixedWidthsAndBillingRoundUp()
        {
            var folder = Pbx.TempFolder();
            // from-no_5 pads 100 to "100  ", and to-dn_3 cuts the line DN 10000 down to "100".
            using var rx = new RunningReceiver(CdrParameters(folder, "2",
                """, "CDR_STRING": "^from-no_5^|^to-dn_3^|^bill-rate^|^bill-cost^|^duration^", "BILLINGROUNDUP": "1" """));
            // 90 s at 0.06 a minute: 2 minutes rounded up, else 1.5.
            rx.Send(Wire.Frame(Wire.Call("41", "100", "10000", toType: 1, dialing: "00441632960001", end: 95)));
            Db.WaitUntil(() => Directory.GetFiles(folder).Length == 1);
            // Turns rounding off at run time, so the same 90 s at 0.06 a minute costs 0.09 instead
            // of 0.12.
            rx.Root.SetParameter("BILLINGROUNDUP", "0");
            rx.Send(Wire.Frame(Wire.Call("42", "100", "10000", toType: 1, dialing: "00441632960001", end: 95)));
            Db.WaitUntil(() => Directory.GetFiles(folder).Length == 2);

            // Per-call files are named after the call start, with suffixes .1 and .2 for the two
            // calls.
            Assert.Equal("100  |100|0.06|0.12|00:01:30\n", File.ReadAllText(Path.Combine(folder, "cdr-240101100000.1.log")));
            Assert.Equal("100  |100|0.06|0.09|00:01:30\n", File.ReadAllText(Path.Combine(folder, "cdr-240101100000.2.log")));

            // A width that is no number turns the output off.
            rx.Root.SetParameter("CDR_STRING", "^from-no_x^");
            rx.Send(Wire.Frame(Wire.Call("50", "100", "101")));
            // No file is expected this time, so the test waits for the third stored call and then
            // gives the writer 500 ms before checking that no file appeared.
            Db.WaitUntil(() => Db.Scalar<int>("select count(*) from cl_calls") == 3);
            Thread.Sleep(500);
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void TcpServerSendsToTheLatestClient()
        {
            // A free port is chosen for the CDR server, and WaitForListener blocks until the
            // receiver accepts connections on it.
            var port = RunningReceiver.FreePort();
            using var rx = new RunningReceiver(CdrParameters("", "3", $$""", "CDR_TCP_SOCKET": "127.0.0.1:{{port}}", "CDR_STRING": "^callid^ ^to-dn^" """));
            RunningReceiver.WaitForListener(port);
            using var first = new TcpClient("127.0.0.1", port);
            Thread.Sleep(300);
            // Only the latest connection receives the line. The first one sees an orderly close,
            // with Receive returning 0 within 5 s.
            using var latest = new TcpClient("127.0.0.1", port);
            Thread.Sleep(300);
            rx.Send(Wire.Frame(Wire.Call("43", "100", "101")));

            Assert.Equal("43 101", Received(latest.Client));
            first.Client.ReceiveTimeout = 5000;
            Assert.Equal(0, first.Client.Receive(new byte[16]));
        }

        [Fact]
        public void TcpClientReconnectsAndSends()
        {
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            using var rx = new RunningReceiver(CdrParameters("", "4", $$""", "CDR_TCP_SOCKET": "127.0.0.1:{{port}}", "CDR_STRING": "^callid^ ^to-dn^" """));
            // The first accepted connection is closed at once, so the writer has to reconnect. The
            // second accepted socket receives the line.
            server.AcceptSocket().Close();
            using var again = server.AcceptSocket();
            rx.Send(Wire.Frame(Wire.Call("44", "100", "101")));

            Assert.Equal("44 101", Received(again));
            server.Stop();
        }

        [Fact]
        public void CdrEnableAndStyleSwitchTheWriterAtRunTime()
        {
            var folder = Pbx.TempFolder();
            // Starts with CDRENABLE set to 0 by rewriting that entry in the parameter fragment.
            using var rx = new RunningReceiver(CdrParameters(folder, "1").Replace("\"CDRENABLE\": \"1\"", "\"CDRENABLE\": \"0\""));
            rx.Send(Wire.Frame(Wire.Call("45", "100", "101")));
            Db.WaitUntil(() => Db.Scalar<int>("select count(*) from cl_calls") == 1);
            // While output is off there is nothing to poll for, so a short sleep after the call is
            // stored comes before the empty-folder check.
            Thread.Sleep(500);
            Assert.Empty(Directory.GetFiles(folder));

            rx.Root.SetParameter("CDRENABLE", "1");
            rx.Send(Wire.Frame(Wire.Call("46", "100", "101")));
            Db.WaitUntil(() => File.Exists(Path.Combine(folder, "cdr.log")));

            // Style 2 switches to per-call files, and the existing cdr.log still holds the line
            // written for call 46.
            rx.Root.SetParameter("CDR_LOGGING_STYLE", "2");
            rx.Send(Wire.Frame(Wire.Call("47", "100", "101")));
            Db.WaitUntil(() => File.Exists(Path.Combine(folder, "cdr-240101100000.3.log")));
            Assert.StartsWith("Call 2,46,", File.ReadAllText(Path.Combine(folder, "cdr.log")));
        }

        [Fact]
        public void RecordingIsTranscribedInTheBackground()
        {
            using var rx = new RunningReceiver();
            // The fixture WAV is copied under CALLRECORDSROOT, so rec.filename can name it
            // relative to that folder.
            File.Copy(Db.RepoFile("tests/Backend.Tests/Fixtures/speech.wav"), Path.Combine(rx.Root.GetParameterValue("CALLRECORDSROOT"), "speech.wav"));
            var rec = Wire.Party("R48", 3, "101", 0, ("rec.filename", "speech.wav"));
            rx.Send(Wire.Frame(Wire.Call("48", "100", "101", extra: new[] {
                Wire.Event(59, 10, "48", rec.Append(("rec.ison.int", 1)).ToArray()),
                Wire.Event(59, 60, "48", rec.Append(("rec.ison.int", 0)).ToArray()) })));

            // Transcription runs in the background, so this wait passes 60 as its limit before the
            // text is checked.
            Db.WaitUntil(() => !string.IsNullOrWhiteSpace(Db.Scalar<string>("select transcription from recordings")), 60);
            Assert.Equal("yes", Db.Scalar<string>("select transcription from recordings"));
        }
    }
}
