/*
 * Drives the launcher end to end in a headless Avalonia host. Each test points a fresh window at a
 * local Python stub server and pumps the UI dispatcher until the backend reaches the expected
 * state. It then checks view fields, files under client/ or the opener's log. Helpers pick a free
 * port, start and stop stub processes, poll with a timeout and synthesise left clicks at
 * design-space points. Per-test state is the opener log and the started servers, both torn down in
 * Dispose, while the constructor wipes client/ so each test starts with nothing installed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MitaFen.Tests.TestApp))]

namespace MitaFen.Tests
{
    public static class TestApp
    {
        /// <summary>
        /// Skia with UseHeadlessDrawing false renders real pixels, which the first test reads back
        /// through CaptureRenderedFrame.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    // Each test runs a real LauncherWindow against stubs/cdn.py on a port of its own; the opener
    // is stubs/bin/xdg-open writing to OPEN_LOG. The client installs into client/ beside the tests.
    public class LauncherTests : IDisposable
    {
        private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
        private static readonly string ClientDir = Path.Combine(AppContext.BaseDirectory, "client");
        /// <summary>
        /// The Play button's position in design space, used for every Play and Retry click.
        /// </summary>
        private static readonly Point Play = new(212, 569);
        private readonly List<Process> _servers = new();
        private readonly string _openLog = Path.GetTempFileName();

        /// <summary>
        /// Prepending stubs/bin puts the stub opener ahead of any system one for the whole test
        /// process; ':' is the Unix path separator.
        /// </summary>
        static LauncherTests() =>
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

        public LauncherTests()
        {
            // Set per test, so each instance's opener writes to its own temp file.
            Environment.SetEnvironmentVariable("OPEN_LOG", _openLog);
            // Removing client/ gives an empty LocalVersion, so every test that reaches a server
            // performs a full install.
            if (Directory.Exists(ClientDir))
                Directory.Delete(ClientDir, true);
        }

        public void Dispose()
        {
            StopServers();
            File.Delete(_openLog);
        }

        /// <summary>
        /// Kills each stub and waits for it to exit, so its ports are released before a new stub
        /// starts.
        /// </summary>
        private void StopServers()
        {
            foreach (Process p in _servers)
            {
                p.Kill();
                p.WaitForExit();
            }
            _servers.Clear();
        }

        /// <summary>
        /// Walks up from the output directory until a folder containing stubs is found.
        /// TrimEnd('/') makes GetDirectoryName go up a level rather than just drop a trailing
        /// slash.
        /// </summary>
        private static string FindStubs(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

        /// <summary>
        /// Binding port 0 lets the OS choose an unused port, and the listener is stopped so the
        /// stub can bind it.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Returns once the stand-in has bound its sockets.
        private void Serve(int port, string extra = "")
        {
            // Runs python3 stubs/cdn.py with the port and an optional extra argument, capturing
            // stdout to read the ready line.
            var start = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Stubs, "cdn.py"), port.ToString() }, RedirectStandardOutput = true };
            if (extra != "")
                start.ArgumentList.Add(extra);
            Process p = Process.Start(start)!;
            _servers.Add(p);
            // Blocks on the first stdout line, which must start with "serving".
            Assert.StartsWith("serving", p.StandardOutput.ReadLine());
        }

        private static (LauncherWindow, LauncherView) Open(int port)
        {
            // Backend reads MITAFEN_CDN in its constructor, so the variable is set before the
            // window is created.
            Environment.SetEnvironmentVariable("MITAFEN_CDN", $"http://127.0.0.1:{port}/");
            var window = new LauncherWindow();
            window.Show();
            return (window, (LauncherView)window.Content!);
        }

        private (LauncherWindow, LauncherView) OpenReady()
        {
            int port = FreePort();
            Serve(port);
            var (window, view) = Open(port);
            Until(() => view.Ready);
            return (window, view);
        }

        private static void Until(Func<bool> done)
        {
            // Polls every 20 ms for up to 20 seconds, running queued UI-thread jobs between checks
            // so posted work gets processed.
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
        }

        private static void Click(Window window, Point at)
        {
            // A down and an up at the same point, after which RunJobs lets the release handler's
            // work run before the test asserts.
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        private string[] Opened(int count)
        {
            // Waits until the log holds at least count lines, then returns all of them.
            Until(() => File.ReadAllLines(_openLog).Length >= count);
            return File.ReadAllLines(_openLog);
        }

        [AvaloniaFact]
        public void Start_OpensBorderlessAndDrawsTheSurface()
        {
            // No server listens on this port, so the check fails; this test only inspects the
            // window and its first frame.
            var (window, _) = Open(FreePort());
            Assert.Equal(WindowDecorations.None, window.WindowDecorations);
            Assert.Equal(new Size(1280, 720), window.ClientSize);

            var frame = window.CaptureRenderedFrame()!;
            using var fb = frame.Lock();
            // The shifts below take the top byte as alpha and the low 24 bits as colour.
            uint Pixel(int x, int y) => (uint)Marshal.ReadInt32(fb.Address, y * fb.RowBytes + x * 4);
            // The rounded clip leaves the corner clear; the surface is opaque.
            Assert.Equal(0u, Pixel(1, 1) >> 24);
            Assert.Equal(255u, Pixel(640, 360) >> 24);
            // The hero headline puts white pixels between the wordmark and the panel.
            bool white = false;
            // Scans from the headline's draw origin at (54, 250) for any pure white pixel.
            for (int x = 54; x < 500 && !white; x++)
                for (int y = 250; y < 300 && !white; y++)
                    white = (Pixel(x, y) & 0xFFFFFF) == 0xFFFFFF;
            Assert.True(white);
        }

        [AvaloniaFact]
        public void Update_InstallsTheClientAndOffersPlay()
        {
            var (_, view) = OpenReady();

            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(ClientDir, "version.txt")));
            // The panel's "Client ..." line draws the backend's LocalVersion.
            var backend = (Backend)typeof(LauncherView).GetField("_backend", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
            Assert.Equal("1.0.0", backend.LocalVersion);
            Assert.True(File.Exists(Path.Combine(ClientDir, "TorlevelTanks")));
            Assert.Equal(("Ready to play", "PLAY", true, 100, ""), (view.Status, view.PlayText, view.PlayEnabled, view.Progress, view.TransferInfo));
        }

        [AvaloniaFact]
        public void Update_FailureOffersRetryAndRetryInstalls()
        {
            int port = FreePort();
            // Nothing serves the port yet, so the first check ends in RETRY, offline status and no
            // news.
            var (window, view) = Open(port);
            Until(() => view.PlayText == "RETRY");
            Assert.StartsWith("Update failed: ", view.Status);
            Assert.True(view.PlayEnabled);
            Assert.False(view.Ready);
            Assert.Equal("offline", view.ServerStatus);
            Assert.Empty(view.News);

            // With the stub now on the same port, the Retry click reruns CheckAsync (Ready is
            // false) and succeeds.
            Serve(port);
            Click(window, Play);
            Until(() => view.Ready);
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(ClientDir, "version.txt")));
        }

        [AvaloniaFact]
        public void Play_StartsTheClientAndClosesTheWindow()
        {
            var (window, _) = OpenReady();

            Click(window, Play);
            // Waits both for the window to close and for started.log to appear in client/.
            Until(() => !window.IsVisible && File.Exists(Path.Combine(ClientDir, "started.log")));
        }

        [AvaloniaFact]
        public void Play_StartFailureShowsTheReasonAndKeepsTheWindow()
        {
            var (window, view) = OpenReady();
            // Deleting the installed executable makes Process.Start throw, and the status is
            // expected to name the file.
            File.Delete(Path.Combine(ClientDir, "TorlevelTanks"));

            Click(window, Play);
            Assert.Contains("TorlevelTanks", view.Status);
            Assert.True(window.IsVisible);
        }

        [AvaloniaFact]
        public void ServerStatus_OnlineWhenTheGameServerAnswersElseOffline()
        {
            int port = FreePort();
            Serve(port);
            var (window, view) = Open(port);
            // Polls until the probe replaces the initial status.
            Until(() => view.ServerStatus != "checking");
            Assert.Equal("online", view.ServerStatus);
            window.Close();

            // The stand-in's game port must be free for the offline case.
            StopServers();
            port = FreePort();
            // --no-game runs the stub without its game listener, so the probe's connect fails.
            Serve(port, "--no-game");
            (_, view) = Open(port);
            Until(() => view.ServerStatus != "checking");
            Assert.Equal("offline", view.ServerStatus);
        }

        [AvaloniaFact]
        public void News_ShowsThreeCardsAndAClickOpensTheArticle()
        {
            int port = FreePort();
            Serve(port);
            var (window, view) = Open(port);
            // Waits for three news items and every thumbnail, so the cards are drawn and
            // clickable.
            Until(() => view.News.Length == 3 && Array.TrueForAll(view.NewsThumbs, t => t is not null));

            // A point inside the second card, hence the expected URL is News[1].
            Click(window, new Point(1100, 286 + 80));
            Assert.Equal(new[] { view.News[1].Url }, Opened(1));
        }

        [AvaloniaFact]
        public void Socials_AClickOpensEachLink()
        {
            var (window, _) = Open(FreePort());
            int[] centres = { 1049, 1093, 1137 };
            for (int i = 0; i < centres.Length; i++)
            {
                // Each click waits for its own log line before the next one, which keeps the log
                // in button order.
                Click(window, new Point(centres[i], 41));
                Opened(i + 1);
            }
            Assert.Equal(new[] { "https://x.com/ExampleStudio", "https://discord.gg/example", "https://www.game.example" }, Opened(3));
        }

        [AvaloniaFact]
        public void WindowControls_MinimiseAndClose()
        {
            var (window, _) = Open(FreePort());

            // The minimise and close buttons are hit at their design-space positions, and the
            // close is polled with Until rather than asserted at once.
            Click(window, new Point(1212, 29));
            Assert.Equal(WindowState.Minimized, window.WindowState);
            Click(window, new Point(1250, 29));
            Until(() => !window.IsVisible);
        }
    }
}
