/*
 * Fetches manifest.json from the base URL (MITAFEN_CDN or a built-in default), installs the named
 * package into client/ when its version differs from the one recorded in version.txt, probes the
 * game server's TCP port and loads up to three news items with thumbnails. Start launches the
 * update check and the news load as independent background tasks, and the check starts the server
 * probe once the manifest has parsed. Every step reports by setting fields on the shared
 * LauncherView and calling Refresh. Play either launches the client or repeats the check. Only a
 * successful check sets _executable, and Play relies on that through the view's Ready flag.
 */
using Avalonia.Media.Imaging;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MitaFen
{
    // Keeps the client in client/ up to date from the update server, checks the game server and
    // loads the news. Works off the UI thread: it writes the view's fields and calls Refresh().
    internal sealed class Backend
    {
        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        private readonly LauncherView _view;
        private readonly Uri _base;
        private readonly string _clientDir = Path.Combine(AppContext.BaseDirectory, "client");
        private string _executable = "";

        public Backend(LauncherView view)
        {
            _view = view;
            // Relative names resolve under the last slash of this URL: with the default,
            // "manifest.json" lands inside the launcher/ folder, while a value without a trailing
            // slash would lose its last segment.
            _base = new Uri(Environment.GetEnvironmentVariable("MITAFEN_CDN") ?? "https://cdn.game.example/launcher/");
            // A missing version.txt gives an empty version, which differs from any non-empty
            // manifest version, so the first check installs.
            LocalVersion = File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : "";
        }

        private string VersionFile => Path.Combine(_clientDir, "version.txt");

        /// <summary>
        /// The installed client's version, empty when none is installed. Kept in memory, because
        /// the view reads it on every frame.
        /// </summary>
        public string LocalVersion { get; private set; }

        public void Start()
        {
            // Neither task is awaited and neither waits for the other, so news can arrive before
            // or after the update finishes.
            _ = Task.Run(CheckAsync);
            _ = Task.Run(LoadNewsAsync);
        }

        /// <summary>
        /// What a click on the enabled Play button does: starts the client when ready, else runs
        /// the check again.
        /// </summary>
        public void Play()
        {
            // Ready only becomes true after a completed check, so a click in the RETRY state
            // (enabled but not ready) lands here and reruns the whole check.
            if (!_view.Ready)
            {
                _ = Task.Run(CheckAsync);
                return;
            }
            try
            {
                // With UseShellExecute false the file in client/ is launched directly, and a
                // missing or non-executable file throws here.
                Process.Start(new ProcessStartInfo { FileName = Path.Combine(_clientDir, _executable), WorkingDirectory = _clientDir, UseShellExecute = false });
                _view.CloseWindow();
            }
            catch (Exception e)
            {
                // On failure the window stays open and the exception text replaces the status
                // line.
                _view.Status = e.Message;
                _view.Refresh();
            }
        }

        /// <summary>
        /// Every state change goes through here, and it also clears TransferInfo so download
        /// figures do not linger once the download ends.
        /// </summary>
        private void SetState(string status, string playText, bool enabled, bool ready, int progress, bool indeterminate)
        {
            _view.Status = status;
            _view.PlayText = playText;
            _view.PlayEnabled = enabled;
            _view.Ready = ready;
            _view.Progress = progress;
            _view.Indeterminate = indeterminate;
            _view.TransferInfo = "";
            _view.Refresh();
        }

        private async Task CheckAsync()
        {
            SetState("Checking for updates...", "CHECKING", false, false, 0, true);
            JsonNode? manifest = null;
            try
            {
                // manifest stays null if the request or the parse throws, and the catch below uses
                // that to tell an unreachable server from a bad manifest.
                manifest = JsonNode.Parse(await Http.GetStringAsync(new Uri(_base, "manifest.json")))!;
                _executable = (string)manifest["executable"]!;
                // The probe starts before any install, so the server status can show while the
                // download runs.
                _ = Task.Run(() => CheckServerAsync((string)manifest["serverHost"]!, (int)manifest["serverPort"]!));
                // Any difference triggers an install, including a downgrade.
                if ((string?)manifest["version"] != LocalVersion)
                    await InstallAsync((string)manifest["version"]!, (string)manifest["package"]!);
                SetState("Ready to play", "PLAY", true, true, 100, false);
            }
            catch (Exception e)
            {
                // With no manifest there is no host to probe, so the status is set to offline here
                // instead.
                if (manifest is null)
                    SetServerStatus("offline");
                // RETRY keeps the button enabled but Ready false, so the next click goes to Play's
                // recheck branch.
                SetState("Update failed: " + e.Message, "RETRY", true, false, 0, false);
            }
        }

        private async Task InstallAsync(string version, string package)
        {
            SetState("Downloading update...", "UPDATING", false, false, 0, false);
            // ResponseHeadersRead returns once the headers arrive, so the length is known and the
            // body can be read in chunks with progress.
            using var response = await Http.GetAsync(new Uri(_base, package), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            // A missing or zero Content-Length switches the bar to the sweeping indeterminate
            // mode, and Progress stays at 0.
            _view.Indeterminate = total is not > 0;

            var data = new MemoryStream();
            using (Stream body = await response.Content.ReadAsStreamAsync())
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buffer)) > 0)
                {
                    data.Write(buffer, 0, n);
                    string got = Megabytes(data.Length);
                    if (total is > 0)
                    {
                        // Example: 5,242,880 of 20,971,520 bytes gives 25 percent. The multiply
                        // comes before the divide so integer division keeps the precision.
                        _view.Progress = (int)(data.Length * 100 / total.Value);
                        got += " / " + Megabytes(total.Value);
                    }
                    _view.TransferInfo = got + " MB";
                    _view.Refresh();
                }
            }

            // Unpacked beside client/ first, so a broken package leaves the installed client as it was.
            string fresh = _clientDir + ".new";
            // A leftover client.new is removed first, because ExtractToDirectory fails when a
            // target file already exists.
            if (Directory.Exists(fresh))
                Directory.Delete(fresh, true);
            // Rewind, because the download loop left the position at the end.
            data.Position = 0;
            ZipFile.ExtractToDirectory(data, fresh);
            if (Directory.Exists(_clientDir))
                Directory.Delete(_clientDir, true);
            Directory.Move(fresh, _clientDir);
            File.WriteAllText(VersionFile, version);
            LocalVersion = version;
        }

        /// <summary>
        /// 1,048,576 bytes per MB, one decimal and an invariant dot: 1,572,864 bytes gives "1.5".
        /// </summary>
        private static string Megabytes(long bytes) => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);

        private async Task CheckServerAsync(string host, int port)
        {
            using var tcp = new TcpClient();
            // The connect is abandoned after three seconds, and the cancellation surfaces as an
            // exception that counts as offline.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                await tcp.ConnectAsync(host, port, timeout.Token);
                SetServerStatus("online");
            }
            catch
            {
                SetServerStatus("offline");
            }
        }

        private void SetServerStatus(string status)
        {
            _view.ServerStatus = status;
            _view.Refresh();
        }

        private async Task LoadNewsAsync()
        {
            NewsItem[] news;
            try
            {
                // A null body deserializes as an empty list, and only the first three entries are
                // kept. Any request or JSON failure leaves News untouched and skips the
                // thumbnails.
                news = (JsonSerializer.Deserialize<NewsItem[]>(await Http.GetStringAsync(new Uri(_base, "news.json")), Json) ?? []).Take(3).ToArray();
            }
            catch
            {
                return;
            }
            _view.News = news;
            _view.Refresh();
            // Thumbnails load one at a time in card order, and a failed image leaves its slot
            // empty without stopping the rest.
            for (int i = 0; i < news.Length; i++)
            {
                try
                {
                    using var image = new MemoryStream(await Http.GetByteArrayAsync(new Uri(_base, news[i].Image)));
                    _view.NewsThumbs[i] = new Bitmap(image);
                    _view.Refresh();
                }
                catch { }
            }
        }
    }
}
