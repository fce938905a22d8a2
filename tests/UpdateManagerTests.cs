using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace LantaRex.Tests
{
    /// <summary>
    /// Each test serves its own folder as the update server on 127.0.0.1 and keeps the settings
    /// in its own XDG_DATA_HOME. The tests share one class, so they run one at a time.
    /// </summary>
    public class UpdateManagerTests : IDisposable
    {
        /// <summary>
        /// Holds the web, data and game folders, so one delete in Dispose removes everything a test
        /// made.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("lantarex-").FullName;
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Filled by the updater's setStatus callback; tests read only the last entry with [^1].
        /// </summary>
        private readonly List<string> _statuses = new();
        private readonly string _installDir;
        private readonly UpdateManager _updater;

        private string Web => Path.Combine(_root, "web");
        /// <summary>
        /// The tests assume chunks are downloaded into this folder under the install folder, and
        /// that it is removed after a successful install.
        /// </summary>
        private string TempDir => Path.Combine(_installDir, "_talretec_temp");

        public UpdateManagerTests()
        {
            var dataDir = Directory.CreateDirectory(Path.Combine(_root, "data")).FullName;
            // Set before the updater is created, so this test's settings never mix with another
            // test's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
            var port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Not awaited: the serving loop runs in the background until Dispose closes the
            // listener.
            _ = ServeAsync();
            Environment.SetEnvironmentVariable("LANTAREX_BASE_URL", $"http://127.0.0.1:{port}");
            _installDir = Path.Combine(_root, "game");
            // Only status texts are kept; log, detail and progress reports are dropped.
            _updater = new UpdateManager(log: _ => { }, setStatus: _statuses.Add, setDetail: _ => { }, setProgress: _ => { });
        }

        public void Dispose()
        {
            // Closing makes the pending GetContextAsync in ServeAsync throw, which ends the
            // serving loop.
            _listener.Close();
            Directory.Delete(_root, recursive: true);
        }

        [Fact]
        public async Task CheckForUpdate_ReturnsServerManifestWhenVersionDiffers()
        {
            Serve(new VersionManifest { Version = "1.2", Chunks = { new ChunkInfo { Name = "a.zip" } } });

            var manifest = await _updater.CheckForUpdateAsync(Settings());

            Assert.Equal("1.2", manifest?.Version);
            Assert.Single(manifest!.Chunks);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task CheckForUpdate_SameVersionDownloadsAgainOnlyWhenInstallIsIncomplete(bool complete)
        {
            Serve(new VersionManifest { Version = "1.2" });
            if (complete)
            {
                // When all of these files exist the install counts as complete, and the same
                // version then yields null; when any is missing, the manifest is returned again.
                foreach (var file in new[] { "TALRETECRoleplay.exe", "VelroRio.exe", "citizen/common/data/gta5_cache_y.dat",
                    "citizen/platform/data/control/settings.meta", "citizen/platform-x/data/control/settings.meta" })
                {
                    Write(Path.Combine(_installDir, file), "");
                }
            }

            var manifest = await _updater.CheckForUpdateAsync(Settings("1.2"));

            Assert.Equal(complete, manifest == null);
        }

        [Fact]
        public async Task CheckForUpdate_ReportsConnectionErrorWhenServerIsDown()
        {
            // A freshly freed port has no listener, so the request is refused and the updater
            // reports a connection error.
            Environment.SetEnvironmentVariable("LANTAREX_BASE_URL", $"http://127.0.0.1:{FreePort()}");

            Assert.Null(await _updater.CheckForUpdateAsync(Settings()));
            Assert.Equal("Lỗi kết nối", _statuses[^1]);
        }

        [Fact]
        public async Task InstallByChunks_SkipsGoodChunkExtractsInOrderCleansUpAndSavesVersion()
        {
            var first = Zip("files/a.zip", ("readme.txt", "one"), ("data/x.txt", "from a"));
            var second = Zip("files/b.zip", ("data/x.txt", "from b"));
            // The first chunk lies ready in the temp folder and is gone from the server.
            Directory.CreateDirectory(TempDir);
            // a.zip now answers 404 on the server, so the install only succeeds if the local copy
            // is checked and reused. b is extracted after a, so data/x.txt ends as "from b".
            File.Move(Path.Combine(Web, "files/a.zip"), Path.Combine(TempDir, "a.zip"));

            var ok = await _updater.DownloadAndInstallAsync(new VersionManifest { Version = "1.2", Chunks = { first, second } }, Settings());

            Assert.True(ok);
            Assert.Equal("one", File.ReadAllText(Path.Combine(_installDir, "readme.txt")));
            Assert.Equal("from b", File.ReadAllText(Path.Combine(_installDir, "data/x.txt")));
            Assert.False(Directory.Exists(TempDir));
            Assert.Equal("1.2", UpdaterSettings.Load().LocalVersion);
        }

        [Fact]
        public async Task InstallByChunks_HashMismatchDeletesChunkAndKeepsVersion()
        {
            var chunk = Zip("files/a.zip", ("a.txt", "a"));
            // The file on the server won't match this hash, so the check fails after download.
            chunk.Hash = new string('0', 64);

            Assert.False(await _updater.DownloadAndInstallAsync(new VersionManifest { Version = "1.2", Chunks = { chunk } }, Settings()));
            Assert.False(File.Exists(Path.Combine(TempDir, "a.zip")));
            Assert.False(File.Exists(Path.Combine(_installDir, "a.txt")));
            // No settings file at all shows the new version was never saved.
            Assert.False(File.Exists(Config.SettingsPath));
        }

        [Fact]
        public async Task InstallByChunks_RefusesChunkNameOutsideTempFolder()
        {
            var chunk = Zip("evil.zip", ("evil.txt", "x"));
            chunk.Name = "../../evil.zip";

            Assert.False(await _updater.DownloadAndInstallAsync(new VersionManifest { Chunks = { chunk } }, Settings()));
            Assert.False(File.Exists(Path.Combine(_root, "evil.zip")));
            Assert.Equal("Lỗi cập nhật", _statuses[^1]);
        }

        [Fact]
        public async Task InstallByChunks_CancelFromProgressStopsTheDownload()
        {
            UpdateManager? updater = null;
            // The updater is captured by the lambda, so it is declared first; the first progress
            // report cancels the download.
            updater = new UpdateManager(_ => { }, _statuses.Add, _ => { }, _ => updater!.Cancel());
            var chunk = Zip("files/a.zip", ("a.txt", "a"));

            Assert.False(await updater.DownloadAndInstallAsync(new VersionManifest { Version = "1.2", Chunks = { chunk } }, Settings()));
            Assert.Equal("Đã hủy", _statuses[^1]);
            Assert.False(File.Exists(Path.Combine(_installDir, "a.txt")));
        }

        [Theory]
        [InlineData(null, "files/game pack.zip")]
        [InlineData("sub/game.zip", "files/sub/game.zip")]
        [InlineData("{base}/elsewhere/game.zip", "elsewhere/game.zip")]
        public async Task InstallByPackage_FetchesFromNameOrUrlAndComparesHashIgnoringCase(string? url, string servedAt)
        {
            var zip = Zip(servedAt, ("game.txt", "game"));
            // With no Url the package is fetched by Name under files/, with its space escaped in
            // the request. A relative Url also sits under files/, and a full Url under the base
            // URL is used as given. The upper-cased hash shows that case is ignored.
            var package = new ReleasePackage { Name = "game pack.zip", Url = url?.Replace("{base}", Config.BaseUrl), Size = zip.Size, Hash = zip.Hash.ToUpperInvariant() };

            Assert.True(await _updater.DownloadAndInstallAsync(new VersionManifest { Version = "2.0", Package = package }, Settings()));
            Assert.Equal("game", File.ReadAllText(Path.Combine(_installDir, "game.txt")));
            Assert.Equal("2.0", UpdaterSettings.Load().LocalVersion);
        }

        [Fact]
        public void Settings_SaveAndLoad_FallBackToDefaultFolderWhenUnreadable()
        {
            Settings("3.1").Save();
            var loaded = UpdaterSettings.Load();
            Assert.Equal((_installDir, "3.1"), (loaded.InstallDir, loaded.LocalVersion));

            // Broken JSON makes Load fall back to the default folder and version instead of
            // throwing.
            File.WriteAllText(Config.SettingsPath, "{ not json");
            loaded = UpdaterSettings.Load();
            Assert.Equal((Config.DefaultInstallDir, "0.0.1"), (loaded.InstallDir, loaded.LocalVersion));
        }

        /// <summary>
        /// The default version "0.0.1" differs from every served version, so an update is found.
        /// </summary>
        private UpdaterSettings Settings(string version = "0.0.1") => new() { InstallDir = _installDir, LocalVersion = version };

        private void Serve(VersionManifest manifest) => Write(Path.Combine(Web, "version.json"), JsonSerializer.Serialize(manifest));

        private ChunkInfo Zip(string servedAt, params (string Path, string Text)[] entries)
        {
            var path = Path.Combine(Web, servedAt);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The archive must be disposed before its length and hash are read, because disposing
            // finishes writing the zip.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var (entry, text) in entries)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                    writer.Write(text);
                }
            }
            // Size and hash come from the file as written, so they match what the server sends.
            return new ChunkInfo { Name = Path.GetFileName(path), Size = new FileInfo(path).Length, Hash = UpdateManager.ComputeFileHash(path) };
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; it is read back and released for the
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is closed, GetContextAsync throws and the loop returns
                // quietly.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Unescaping maps a request for "game%20pack.zip" back to the file "game
                // pack.zip".
                var file = Path.Combine(Web, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
                if (File.Exists(file))
                {
                    await using var stream = File.OpenRead(file);
                    context.Response.ContentLength64 = stream.Length;
                    await stream.CopyToAsync(context.Response.OutputStream);
                }
                else
                {
                    // Missing files answer 404, which the reused-chunk test relies on.
                    context.Response.StatusCode = 404;
                }
                // Each response is closed so the client sees the end of the body.
                context.Response.Close();
            }
        }
    }
}
