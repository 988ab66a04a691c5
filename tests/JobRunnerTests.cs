/*
 * These tests start a local Shop on a free loopback port for each test and run JobRunner on one
 * shared Dispatcher thread. They collect its job lines and status texts in blocking collections.
 * Each wait ends after 15 seconds, so a stuck loop fails a test instead of hanging it. The cases
 * cover licence refusals, repeat jobs answered from done.json, pairing errors, a quick restart,
 * menu deduplication and an unreachable shop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Xunit;

namespace BelreVan.Tests
{
    // The job loop as the program joins it: JobRunner on a Dispatcher thread, against the stand-in shop.
    public class JobRunnerTests : IDisposable
    {
        private readonly int _port;
        private readonly BelreVan.Shop.Shop _shop;
        /// <summary>
        /// This is static, so every test uses one background dispatcher thread, which does not keep
        /// the test process alive.
        /// </summary>
        private static readonly Dispatcher Ui = StartDispatcher();
        private readonly BlockingCollection<JobLine> _lines = new BlockingCollection<JobLine>();
        private readonly BlockingCollection<string> _status = new BlockingCollection<string>();
        private JobRunner _runner;

        public JobRunnerTests()
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so the
            // Shop's HttpListener can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); _port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // The menu holds "Drinks" and " drinks " for the deduplication test. HoldMs of 300
            // keeps each held /next short.
            _shop = new BelreVan.Shop.Shop(_port, "KEY", new List<string> { "Drinks", " drinks ", "Pizza" }) { HoldMs = 300 };
            _shop.Start();
        }

        // The UI thread the program gives JobRunner, shared by these tests.
        private static Dispatcher StartDispatcher()
        {
            var ready = new ManualResetEventSlim();
            Dispatcher ui = null;
            new Thread(() => { ui = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true }.Start();
            // This waits until the thread has stored its Dispatcher, so Ui is never returned as
            // null.
            ready.Wait();
            return ui;
        }

        public void Dispose()
        {
            if (_runner != null) _runner.Stop();
            _shop.Stop();
        }

        private AppSettings Settings(string key)
        {
            // The trailing slash is dropped by BridgeClient, which gives the base address
            // …/bridge.
            return new AppSettings { ShopUrl = "http://127.0.0.1:" + _port + "/", Key = key };
        }

        private void Run(AppSettings settings)
        {
            _runner = new JobRunner(Ui, settings);
            _runner.StatusChanged += (ok, text) => _status.Add(text);
            _runner.JobDone += line => _lines.Add(line);
            _runner.Start();
        }

        private static Dictionary<string, object> Job(string id, string kind)
        {
            // The test expects order_id 42 to show as "#42". It expects kind "print" to show as
            // "New order".
            return new Dictionary<string, object>
            {
                ["id"] = id, ["kind"] = kind, ["purpose"] = "auto",
                ["payload"] = new Dictionary<string, object> { ["order_id"] = 42 },
            };
        }

        private string[][] ResultsFor(string id)
        {
            // This takes the same lock the Shop takes when it records a result.
            lock (_shop.Results) return _shop.Results.Where(r => r[0] == id).ToArray();
        }

        private JobLine NextLine()
        {
            JobLine line;
            Assert.True(_lines.TryTake(out line, 15000), "no job line");
            return line;
        }

        private string StatusWith(string part)
        {
            string text;
            while (_status.TryTake(out text, 15000)) if (text.Contains(part)) return text;
            throw new Exception("no status with " + part);
        }

        [Fact]
        public void JobsAreDeclinedBehindTheLicenceAndAnsweredOnce()
        {
            string id = Guid.NewGuid().ToString("N"), other = Guid.NewGuid().ToString("N");
            string refusal = Licence.State().Item2;
            _shop.Add(Job(id, "print"));
            Run(Settings("KEY"));

            var line = NextLine();
            Assert.Equal("#42", line.Order);
            Assert.Equal("New order", line.What);
            Assert.Equal("✗ " + refusal, line.Result);
            Assert.Equal(new[] { id, "error", refusal }, ResultsFor(id).Single());
            // done.json is written to the program's real settings folder under the user's
            // application data.
            Assert.Contains(id, File.ReadAllText(Path.Combine(AppSettings.Folder, "done.json")));

            // Handed out again: answered from done.json, with no new line; then a job of another kind.
            _shop.Add(Job(id, "print"));
            _shop.Add(Job(other, "sound"));
            // The repeat of id was queued before the sound job, so by the time the sound line
            // arrives, the repeat has already been answered.
            Assert.Equal("sound", NextLine().What);
            Assert.Equal("unknown", ResultsFor(other).Single()[1]);
            Assert.Equal(2, ResultsFor(id).Length);
            Assert.Equal(ResultsFor(id)[0], ResultsFor(id)[1]);
            // The sound line has already been taken, so an empty collection shows that the
            // repeated id made no line.
            Assert.Empty(_lines);
            Assert.Equal(refusal, StatusWith(refusal));
        }

        [Fact]
        public void UnpairedSettingsAreReported()
        {
            Run(new AppSettings());
            StatusWith("Not paired: enter the shop address");
        }

        [Fact]
        public void AStopAndAQuickRestartLeaveOneLoop()
        {
            Run(new AppSettings());
            StatusWith("Not paired");   // the loop now sleeps 3 s
            // Reflection reads the private _thread field, so renaming that field breaks this test.
            var old = (Thread)typeof(JobRunner).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_runner);
            _runner.Stop();
            _runner.Start();
            Assert.True(old.Join(5000), "the old loop still runs");
        }

        [Fact]
        public void AWrongKeyIsReported()
        {
            Run(Settings("WRONG"));
            StatusWith("check the shop address and device key");
        }

        [Fact]
        public void AKeyInUseElsewhereIsReported()
        {
            // A call under another computer name claims the key in the Shop's one-minute record.
            // The runner's next calls then get 409.
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + _port + "/bridge/menu") { Content = new StringContent("{}") };
            request.Headers.Add("X-Device-Key", "KEY");
            request.Headers.Add("X-Device-Name", "ANOTHER-PC");
            new HttpClient().SendAsync(request).Wait();
            Run(Settings("KEY"));
            StatusWith("in use on another computer");
        }

        [Fact]
        public void MenuCategoriesAreDeduplicated()
        {
            // The test expects case and surrounding spaces to be ignored, with the first spelling
            // kept.
            Assert.Equal(new[] { "Drinks", "Pizza" }, JobRunner.MenuCategories(Settings("KEY")));
        }

        [Fact]
        public void AnUnreachableShopIsANetworkFailure()
        {
            _shop.Stop();
            // With the listener closed, the connection is refused, and that must come out as
            // BridgeNetworkException.
            Assert.Throws<BridgeNetworkException>(() => new BridgeClient("http://127.0.0.1:" + _port, "KEY").Post("/menu", new Dictionary<string, object>()));
        }
    }
}
