/*
 * Tests the installer helper by calling its entry point with command-line arguments, with
 * EpBiConfig.ServerUrl aimed at an HttpListener on a free loopback port that each test opens in
 * its constructor. Serve runs on its own thread, turns each posted "data" field back into a
 * dictionary and adds it to received, which the tests then inspect through General and Personal.
 * Session state kept in the registry carries over between runs within a test, so the tests check
 * that it is removed by reading BI_REG_SESSION_ID with the default "cleared".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using IxneRen;
using TWDSetup;
using Xunit;

// The SDK keeps static state and the registry, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerBIHelper.Tests
{
    /// <summary>
    /// Runs the program's own entry point against an HttpListener standing in for the BI server.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The file name ends in _72e8ad97, which the first test expects to come back as _pcAdId.
        /// </summary>
        private static readonly string[] SetupOptions = { "--setup", "/tmp/twdsetup_72e8ad97.exe", "--version", "1.0.0" };
        /// <summary>
        /// Same path that EpBiManager.Send appends to when EpBiConfig.EnableWriteLog is true.
        /// </summary>
        private static readonly string LogPath = Path.Combine(GlobalEnv.TempFolderPath, "EpBi.log");

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Filled by Serve in arrival order; EpBiManager posts from one thread in queue order, so
        /// index 0 is the first event sent.
        /// </summary>
        private readonly List<Dictionary<string, object>> received = new List<Dictionary<string, object>>();
        /// <summary>
        /// Overwritten by each request, so it holds only the headers of the latest one.
        /// </summary>
        private NameValueCollection lastHeaders;

        public ProgramTests()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // ServerUrl is static, so each test sets it again for its own listener.
            EpBiConfig.ServerUrl = url + "track";
            var thread = new Thread(Serve);
            // A background thread does not keep the test process alive after the run.
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends Serve's loop through its
            // catch.
            listener.Close();
        }

        [Fact]
        public void SetupStartThenDoneSendsTwoEventsOfOneSession()
        {
            // The counts asserted straight after Run expect the entry point to have waited for its
            // posts before returning.
            Assert.Equal(0, Run(new[] { "SetupStart" }.Concat(SetupOptions).ToArray()));
            Assert.Equal(0, Run(new[] { "SetupDone" }.Concat(SetupOptions).ToArray()));

            Assert.Equal(2, received.Count);
            var first = General(received[0]);
            var second = General(received[1]);
            Assert.All(received, e => Assert.Equal("ZalvevexPc_SetupFlow", e["event"]));
            // Two separate runs sharing one _sessionId with sequences 1 and 2 show that the
            // session is stored between runs.
            Assert.Equal(first["_sessionId"], second["_sessionId"]);
            Assert.Equal(1, first["_sequenceId"]);
            Assert.Equal(2, second["_sequenceId"]);
            Assert.Equal("72e8ad97", first["_pcAdId"]);
            Assert.Equal("1.0.0", first["_appVersion"]);

            var personal = Personal(received[1]);
            Assert.Equal("LauncherInstaller", personal["from"]);
            Assert.Equal("SetupDone", personal["tag"]);
            Assert.Equal("/tmp/twdsetup_72e8ad97.exe", personal["setup"]);
            foreach (var key in new[] { "silent", "selfUpdate", "currentUser", "dir", "utm_source", "utm_medium", "utm_campaign" })
            {
                Assert.Equal(string.Empty, personal[key]);
            }

            // No --param was passed, so the key is left out rather than sent empty.
            Assert.False(personal.ContainsKey("param"));
            Assert.Equal("cleared", WindowsUtil.GetRegedit("BI_REG_SESSION_ID", "cleared"));
        }

        [Fact]
        public void SetupFailAndCancelSendErrorEventsAndClearTheSession()
        {
            foreach (var tag in new[] { "SetupFail", "SetupCancel" })
            {
                Assert.Equal(0, Run(tag));
                Assert.Equal("ZalvevexPc_Error", received.Last()["event"]);
                Assert.Equal(tag, Personal(received.Last())["tag"]);
                Assert.Equal("cleared", WindowsUtil.GetRegedit("BI_REG_SESSION_ID", "cleared"));
            }

            Assert.Equal(2, received.Count);
        }

        [Fact]
        public void NoArgumentsExitsWithOneAndSendsNothing()
        {
            // With no arguments the exit code is 1; FlushAndWait gives any queued event up to one
            // second to arrive before the empty check.
            Assert.Equal(1, Run());
            EpBiManager.FlushAndWait(1000);
            Assert.Empty(received);
        }

        [Fact]
        public void OptionsAreCaseInsensitiveLastWinsAndLogOnlyOnOne()
        {
            File.Delete(LogPath);
            // Covers upper-case "--VERSION", "--Dir b" overriding "--dir a", an empty --param
            // being dropped, and "--log 1" turning on the log.
            Run("SetupStart", "--VERSION", "2.0", "--dir", "a", "--Dir", "b", "--param", "", "--log", "1");
            var general = General(received[0]);
            var personal = Personal(received[0]);
            Assert.Equal("2.0", general["_appVersion"]);
            Assert.Equal("b", personal["dir"]);
            Assert.False(personal.ContainsKey("param"));
            Assert.Contains((string)received[0]["uuid"], File.ReadAllText(LogPath));

            File.Delete(LogPath);
            // The test expects "true" not to turn logging on, because only "1" does.
            Run("SetupDone", "--param", "p", "--log", "true");
            Assert.Equal("p", Personal(received[1])["param"]);
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void ServerDownStillExitsWithZeroInBoundedTime()
        {
            // A fresh free port with nothing listening on it, so every post fails.
            EpBiConfig.ServerUrl = "http://127.0.0.1:" + FreePort() + "/track";
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, Run(new[] { "SetupStart" }.Concat(SetupOptions).ToArray()));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 9000);
            // SetupCancel removes the session stored by SetupStart.
            Assert.Equal(0, Run("SetupCancel"));
        }

        [Fact]
        public void InMemoryInitClearsTheStoredSessionAndSendsTheEvent()
        {
            // Passing true stores the session in the registry, so the following Init can be seen
            // removing it.
            EpBiEventData.InitInstallerSession(true);
            Assert.NotEqual("cleared", WindowsUtil.GetRegedit("BI_REG_SESSION_ID", "cleared"));

            EpBiEventData.Init();
            Assert.Equal("cleared", WindowsUtil.GetRegedit("BI_REG_SESSION_ID", "cleared"));

            // IsInited is already true here, so TrackEvent does not call Init again.
            EpBiManager.TrackEvent("Custom", new Dictionary<string, object> { ["k"] = "v" });
            EpBiManager.FlushAndWait(8000);
            Assert.Single(received);
            Assert.Equal("Custom", received[0]["event"]);
            Assert.Equal(EpBiEventData.SessionId, General(received[0])["_sessionId"]);
            Assert.Equal(1, General(received[0])["_sequenceId"]);
            Assert.Equal("v", Personal(received[0])["k"]);
        }

        [Theory]
        [InlineData("TWD.Survivors_ab12cd34.exe", "ab12cd34")]
        [InlineData("/dl/TWD.Survivors.V1.9.2.0_ab12cd34.exe", "ab12cd34")]
        [InlineData("twdsetup_72e8ad97.exe", "72e8ad97")]
        [InlineData("twdsetup_72e8ad97 (1).exe", "72e8ad97")]
        [InlineData("setup_72e8ad97.exe", "")]
        public void ParsePcAdIdFromSetupFileNameReadsTheKnownForms(string name, string expected)
        {
            // The id is the part after the last underscore before .exe, and a " (1)" copy suffix
            // is ignored; a bare "setup_" name gives an empty string.
            Assert.Equal(expected, EpBiEventData.ParsePcAdIdFromSetupFileName(name));
        }

        [Fact]
        public void PostSendsRestrictedHeadersSuchAsAcceptAndReferer()
        {
            var headers = new Dictionary<string, string> { ["Accept"] = "application/json", ["Referer"] = "http://ref/", ["X-Id"] = "7" };
            using (var response = HttpResponse.sendPost(EpBiConfig.ServerUrl, new Dictionary<string, object> { ["data"] = "{}" }, 5000, headers))
            {
                Assert.Equal(HttpStatusCode.OK, response?.StatusCode);
            }

            Assert.Equal("application/json", lastHeaders["Accept"]);
            Assert.Equal("http://ref/", lastHeaders["Referer"]);
            Assert.Equal("7", lastHeaders["X-Id"]);
        }

        private static int Run(params string[] args)
        {
            // Main takes the args array as its single parameter, so the array is wrapped in
            // object[]; the int cast expects Main to return int.
            return (int)typeof(EpBiConfig).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick an unused port; the probe is then stopped so that port
            // can be bound again.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static Dictionary<string, object> General(Dictionary<string, object> e)
        {
            // JavaScriptSerializer returns each JSON object as Dictionary<string, object> and
            // whole numbers as int, which is why the tests compare _sequenceId with 1.
            return (Dictionary<string, object>)((Dictionary<string, object>)e["params"])["general"];
        }

        private static Dictionary<string, object> Personal(Dictionary<string, object> e)
        {
            return (Dictionary<string, object>)((Dictionary<string, object>)e["params"])["personal"];
        }

        /// <summary>
        /// Records the event of each POST before answering, so it is there when FlushAndWait returns.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    lastHeaders = context.Request.Headers;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        // The body is form-encoded as "data=<escaped JSON>", so the prefix is cut
                        // off and the rest unescaped.
                        string json = Uri.UnescapeDataString(body.Substring("data=".Length));
                        received.Add((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json));
                    }

                    // Closing the response with no status set answers 200.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed at the end of the test.
            }
        }
    }
}
