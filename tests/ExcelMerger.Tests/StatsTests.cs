/*
 * These tests check the install report and the version check against a local HTTP server. Server
 * finds a free port by briefly binding a TcpListener to port 0, then listens there with
 * HttpListener. A background loop records every request as "path body" and sends back one fixed
 * answer, and it stops once Dispose closes the listener. The report test calls ReportAsync twice
 * on one state file to show that the second call sends nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ExcelMerger.App;
using Xunit;

namespace ExcelMerger.Tests;

public class StatsTests
{
    /// <summary>A statistics server on 127.0.0.1 that records each request and gives one fixed answer.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public readonly string Root;

        public Server(string answer)
        {
            // Port 0 makes the OS pick a free port, and that port number is then reused for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in '/', so the tests add the "install" and "check"
            // routes after Root.
            Root = $"http://127.0.0.1:{port}/api/v1/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // Closing the listener makes GetContextAsync throw, which ends the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                        lock (Requests) Requests.Add(ctx.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task ReportIsSentOnceAndRecorded()
    {
        // The state file does not exist yet, so the first report starts from nothing.
        string state = Path.Combine(Files.NewDir(), "install-report.json");
        using (var server = new Server("{\"ok\":true}"))
        {
            var config = new InstallReport.Config { Endpoint = server.Root + "install" };
            await InstallReport.ReportAsync(config, state);
            InstallReportState saved = InstallReportState.Load(state);
            Assert.True(saved.Reported);
            Assert.Equal(AppInfo.Version, saved.ReportedVersion);
            Assert.Equal(1, saved.Attempts);
            string request = Assert.Single(server.Requests);
            Assert.StartsWith("/api/v1/install ", request);
            // The request body must carry the install id that was saved to the state file.
            Assert.Contains(saved.InstallId, request);

            // The saved state says the report was already made, so no second request is expected.
            await InstallReport.ReportAsync(config, state);
            Assert.Single(server.Requests);
        }
    }

    [Fact]
    public void UpgradeAnswerStopsAndFailedCheckPasses()
    {
        InstallReport.Config config;
        string state = Path.Combine(Files.NewDir(), "install-report.json");
        // The answer asks for an upgrade, and Check is expected to return its download_url after
        // calling the check route.
        using (var server = new Server("{\"ok\":true,\"action\":\"upgrade\",\"min_version\":\"9.0.0\",\"download_url\":\"http://127.0.0.1/dl\"}"))
        {
            config = new InstallReport.Config { Endpoint = server.Root + "install" };
            VersionGate.CheckInfo block = VersionGate.Check(config, state);
            Assert.Equal("http://127.0.0.1/dl", block?.DownloadUrl);
            Assert.StartsWith("/api/v1/check ", Assert.Single(server.Requests));
        }
        // The server is gone by now, so the check fails, and a failed check returns null instead
        // of blocking.
        Assert.Null(VersionGate.Check(config, state));
    }
}
