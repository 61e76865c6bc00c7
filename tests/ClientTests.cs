/*
 * Tests for client parts that reach outside the process: ConsoleCapture turning written text into
 * log events, RegistryReader reading a policy JSON file, ProcessControl running a backend script
 * and stopping it, and WizardOperations checking credentials against a local HTTP server. The
 * ProcessControl test writes its own script to ProcessControl.BackendPath and relies on Unix file
 * modes and /proc, so it needs a Unix-like system.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belmetra.Client;
using Belmetra.Client.Log;
using Belmetra.Client.Policies;
using Xunit;

namespace Belmetra.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConsoleCaptureWritesThroughAndLogsOneEventPerLine()
        {
            var stream = new MemoryStream();
            var model = new LogModel();
            var capture = new ConsoleCapture(stream, LogLevel.Error);
            capture.LogEventHandler += model.LogEvent;

            // Only the text up to "\r\n" forms a complete line, so there is one event so far.
            // "second " waits until WriteLine finishes it.
            capture.Write("first line\r\nsecond ");
            Assert.Single(model.Events());
            capture.WriteLine("line");

            Assert.Equal(new[] { "first line", "second line" }, model.Events().ConvertAll(e => e.Message));
            Assert.All(model.Events(), e => Assert.Equal(LogLevel.Error, e.Level));
            // The stream receives the text unchanged in UTF-8, and WriteLine adds
            // Environment.NewLine.
            Assert.Equal("first line\r\nsecond line" + Environment.NewLine, Encoding.UTF8.GetString(stream.ToArray()));
        }

        [Fact]
        public void PolicyIsReadFromJsonFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"DisableOpenOutlook\": true}");
            Assert.True(new RegistryReader().Read(path).DisableOpenOutlook);
            File.WriteAllText(path, "{}");
            Assert.False(new RegistryReader().Read(path).DisableOpenOutlook);
            File.Delete(path);
        }
    }

    public class IndexServiceTests
    {
        [Fact]
        public void BackendOutputArrivesAsLogEventsAndStopEndsIt()
        {
            // The script prints its arguments, then its pid, then execs sleep. The sleeping
            // process keeps that pid, so the test can watch it end.
            File.WriteAllText(ProcessControl.BackendPath, "#!/bin/sh\necho \"$@\"\necho $$\nexec sleep 60\n");
            File.SetUnixFileMode(ProcessControl.BackendPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var events = new BlockingCollection<LogEvent>();
            // Ports 0, 7001 and 7002 come out after the command as --port, --preview-port and
            // --process-port. Every output line becomes a Preview event at Info level.
            var control = new ProcessControl("start-preview", null, 0, 7001, 7002, false, false, LogEventType.Preview);
            control.LogEventHandler += (s, e) => events.Add(e);

            control.Start();
            Assert.True(events.TryTake(out LogEvent arguments, 10000));
            Assert.Equal("start-preview --port=0 --preview-port=7001 --process-port=7002", arguments.Message);
            Assert.Equal((LogEventType.Preview, LogLevel.Info), (arguments.Type, arguments.Level));
            Assert.True(events.TryTake(out LogEvent pid, 10000));

            control.Stop();
            // Waits up to 50 × 100 ms for /proc/<pid> to vanish, since the process may end after
            // Stop returns.
            for (int i = 0; i < 50 && Directory.Exists("/proc/" + pid.Message); i++)
                Thread.Sleep(100);
            Assert.False(Directory.Exists("/proc/" + pid.Message));
        }
    }

    public class WizardTests
    {
        [Fact]
        public async Task AuthenticateServerGivesTheStatusOfTheServer()
        {
            var listener = LoopbackServer.Start(context =>
            {
                // The header is compared with Basic credentials encoded as UTF-8, so the é in the
                // password must arrive intact.
                bool known = context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:sécret"));
                context.Response.StatusCode = known ? 200 : 401;
            }, out string url);
            var wizard = new WizardOperations();

            var ok = await wizard.AuthenticateServer(null, new LoginClientRequest { server = url, username = "anna", password = "sécret" });
            var denied = await wizard.AuthenticateServer(null, new LoginClientRequest { server = url, username = "anna", password = "wrong" });
            listener.Stop();
            // A port that was just found free has no listener, so the connection is refused. The
            // result is TechnicalError, and it still carries the url.
            string refusedUrl = $"http://127.0.0.1:{LoopbackServer.FreePort()}/";
            var refused = await wizard.AuthenticateServer(null, new LoginClientRequest { server = refusedUrl, username = "anna", password = "secret" });

            Assert.Equal((AuthStatus.Success, url), (ok.status, ok.url));
            Assert.Equal((AuthStatus.AuthenticationError, url), (denied.status, denied.url));
            Assert.Equal((AuthStatus.TechnicalError, refusedUrl), (refused.status, refused.url));

            // An attempt that throws still answers the page; the answer is logged as it is posted.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Console is swapped for a synchronized writer because the logging may run on another
            // thread after an await. The finally block restores the old writer.
            Console.SetOut(TextWriter.Synchronized(log));
            try { await wizard.AuthenticateServer(null, new LoginClientRequest { server = null }); }
            finally { Console.SetOut(console); }
            Assert.Contains("{\"status\":\"TechnicalError\",\"url\":null", log.ToString());
        }

        [Fact]
        public void NodesSortByNameWithTopNodesLast()
        {
            // Nodes with top set sort after the others, and each group sorts by name: c, d, then
            // a, b.
            var nodes = new List<Node> { new Node { name = "b", top = true }, new Node { name = "c" }, new Node { name = "a", top = true }, new Node { name = "d" } };
            nodes.Sort();
            Assert.Equal(new[] { "c", "d", "a", "b" }, nodes.ConvertAll(n => n.name));
        }
    }
}
