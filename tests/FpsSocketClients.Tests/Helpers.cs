/*
 * StubServer starts the node stub with its port, access token and sale data passed through
 * environment variables. It reads back the port actually bound from the first stdout line, and
 * kills the process on Dispose. ListSink collects Serilog events under a lock and wakes waiters
 * with Monitor.PulseAll, so WaitFor can block until a matching entry arrives or 10 seconds pass.
 */
using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace FpsSocketClients.Tests
{
    /// <summary>Runs stubs/fps-server with node on the given port (0: a free one).</summary>
    public sealed class StubServer : IDisposable
    {
        public const string AccessToken = "test-access-token";
        /// <summary>
        /// Sale data keyed by sale token. The tests read "eqv" back as Acquiring.
        /// </summary>
        public const string Sales = "{\"sale-1\": {\"start_cost\": 1234.56, \"cost\": 1100.5, \"tips\": 134.06, " +
            "\"cashback_spend\": 0.01, \"cashback_client\": 12.34, \"eqv\": 27.77, \"total_cost\": 1234.55}}";

        private readonly Process process;
        public int Port { get; }
        public string Url => $"http://127.0.0.1:{Port}";

        public StubServer(int port = 0)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "FpsSocketClients.slnx")))
                root = Path.GetDirectoryName(root)!;
            var start = new ProcessStartInfo("node", Path.Combine(root, "stubs", "fps-server", "server.js"))
            {
                RedirectStandardOutput = true
            };
            // Port 0 lets the server choose a free port. A restarted server passes the old port so
            // that clients find it again.
            start.Environment["PORT"] = port.ToString();
            start.Environment["ACCESS_TOKEN"] = AccessToken;
            start.Environment["SALES"] = Sales;
            process = Process.Start(start)!;
            var firstLine = process.StandardOutput.ReadLine();
            Assert.StartsWith("listening on port ", firstLine);
            // The port is taken from the last word of the line: "listening on port 41235" gives
            // 41235.
            Port = int.Parse(firstLine!.Split(' ').Last());
            // Reads the rest of stdout in the background so the child process does not block on a
            // full pipe.
            _ = process.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            // A test can dispose a server explicitly and again through using, so a process that
            // has already exited is left alone.
            if (process.HasExited)
                return;
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>Keeps every log entry and lets a test wait for one.</summary>
    public sealed class ListSink : ILogEventSink
    {
        private readonly List<LogEvent> events = new();

        public void Emit(LogEvent logEvent)
        {
            lock (events)
            {
                events.Add(logEvent);
                // Wakes every WaitFor caller so that each one rescans the list.
                Monitor.PulseAll(events);
            }
        }

        public LogEvent WaitFor(LogEventLevel level, string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            lock (events)
            {
                while (true)
                {
                    // The scan covers every entry, including those logged before WaitFor was
                    // called.
                    var found = events.FirstOrDefault(e => e.Level == level && e.RenderMessage().Contains(text));
                    if (found != null)
                        return found;
                    var left = deadline - DateTime.UtcNow;
                    // Monitor.Wait releases the lock while waiting and returns false on timeout.
                    // The assertion fails once the deadline has passed; otherwise the loop
                    // rescans.
                    Assert.True(left > TimeSpan.Zero && Monitor.Wait(events, left), $"no {level} entry with {text}");
                }
            }
        }
    }
}
