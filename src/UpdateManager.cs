/*
 * Checks the server's version manifest against the local version and the state of the install
 * folder. It downloads either a single release package or a list of zip chunks into a temp folder
 * inside the install folder, then verifies each file's SHA-256 and extracts it over the install
 * folder. The new version is saved to the settings only after all extraction succeeds. Progress
 * and messages go out through four callbacks. The caller first gets a manifest from
 * CheckForUpdateAsync and then passes it to DownloadAndInstallAsync.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LantaRex
{
    // ===========================================================
    // UPDATE MANAGER — Kiểm tra, tải và giải nén
    // ===========================================================
    public class UpdateManager
    {
        /// <summary>
        /// One client serves the manifest request and all downloads. Its timeout is set to 30
        /// minutes in the constructor.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Action<string> _log;
        private readonly Action<string> _setStatus;
        private readonly Action<string> _setDetail;
        private readonly Action<double> _setProgress;
        /// <summary>
        /// Replaced at the start of each download run. Cancel before any download, or during a
        /// check, has nothing to signal, because the check passes no token.
        /// </summary>
        private CancellationTokenSource? _cts;

        public UpdateManager(Action<string> log, Action<string> setStatus, Action<string> setDetail, Action<double> setProgress)
        {
            _http = new HttpClient();
            _http.Timeout = TimeSpan.FromMinutes(30);
            _log = log;
            _setStatus = setStatus;
            _setDetail = setDetail;
            _setProgress = setProgress;
        }

        public void Cancel() => _cts?.Cancel();

        // ===========================================================
        // CHECK UPDATE
        // ===========================================================
        public async Task<VersionManifest?> CheckForUpdateAsync(UpdaterSettings settings)
        {
            _log("[Check] Đang tải version.json...");
            _setStatus("Đang kiểm tra cập nhật...");
            _setDetail("Kết nối đến server...");

            try
            {
                // A non-success status throws HttpRequestException, handled below. A body that is
                // not valid JSON throws a JsonException, which falls to the general catch. A body
                // of "null" yields null.
                var json = await _http.GetStringAsync(Config.VersionUrl);
                var manifest = JsonSerializer.Deserialize<VersionManifest>(json);

                if (manifest == null)
                {
                    _log("[ERROR] Không thể đọc version.json");
                    return null;
                }

                _log($"[Check] Server version: {manifest.Version}");
                _log($"[Check] Local version : {settings.LocalVersion}");
                _log($"[Check] Tổng dung lượng: {FormatSize(manifest.TotalSize)}");
                if (manifest.Package != null)
                {
                    _log($"[Check] Gói release: {manifest.Package.Name} ({FormatSize(manifest.Package.Size)})");
                }
                else
                {
                    _log($"[Check] Số chunks: {manifest.Chunks.Count}");
                }

                // Computed before the version test, but used only when the versions are equal.
                bool hasInstallIssue = !IsInstallationComplete(settings.InstallDir);

                // This is plain string inequality, not ordering. Local "0.0.1" against server
                // "1.0.0" offers an update, and a server version lower than the local one is
                // offered the same way.
                if (manifest.Version != settings.LocalVersion)
                {
                    _setStatus("Có bản cập nhật mới!");
                    _setDetail($"v{settings.LocalVersion} → v{manifest.Version} ({FormatSize(manifest.TotalSize)})");
                    return manifest;
                }

                // The version matches but files are missing, so the same manifest is returned and
                // the whole version is installed again.
                if (hasInstallIssue)
                {
                    _setStatus("Phát hiện thiếu dữ liệu game");
                    _setDetail($"Sẽ tải lại gói v{manifest.Version} ({FormatSize(manifest.TotalSize)})");
                    _log("[Check] ⚠ Phát hiện thư mục cài đặt bị thiếu file, sẽ tải lại game.");
                    return manifest;
                }

                _setStatus("Đã cập nhật phiên bản mới nhất");
                _setDetail($"Phiên bản: v{manifest.Version}");
                _log("[Check] ✅ Bạn đang dùng phiên bản mới nhất!");
                return null;
            }
            catch (HttpRequestException ex)
            {
                _log($"[ERROR] Không thể kết nối server: {ex.Message}");
                _setStatus("Lỗi kết nối");
                _setDetail("Không thể kết nối đến server cập nhật");
                return null;
            }
            catch (Exception ex)
            {
                _log($"[ERROR] {ex.Message}");
                _setStatus("Lỗi");
                _setDetail(ex.Message);
                return null;
            }
        }

        // ===========================================================
        // DOWNLOAD & INSTALL
        // ===========================================================
        public async Task<bool> DownloadAndInstallAsync(VersionManifest manifest, UpdaterSettings settings)
        {
            // When the manifest names a package, that path is used and the chunk list is ignored.
            if (manifest.Package != null)
            {
                return await DownloadAndInstallPackageAsync(manifest, settings);
            }

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var installDir = settings.InstallDir;

            Directory.CreateDirectory(installDir);

            // The temp folder is deleted only on success. After a cancel or a failure, its
            // verified files are reused by the hash checks on the next run.
            var tempDir = Path.Combine(installDir, "_talretec_temp");
            Directory.CreateDirectory(tempDir);

            try
            {
                long totalDownloaded = 0;
                // The total is the sum of the chunk sizes, not manifest.TotalSize, which is used
                // only in messages. With an empty chunk list nothing is downloaded or extracted,
                // and the version is still recorded.
                long totalSize = manifest.Chunks.Sum(c => c.Size);
                int chunkIndex = 0;

                foreach (var chunk in manifest.Chunks)
                {
                    ct.ThrowIfCancellationRequested();
                    chunkIndex++;

                    var chunkPath = ResolveTempPath(tempDir, chunk.Name);

                    // Kiểm tra nếu chunk đã tải rồi (resume)
                    if (File.Exists(chunkPath) && ComputeFileHash(chunkPath) == chunk.Hash)
                    {
                        _log($"[Skip] {chunk.Name} (đã tải)");
                        totalDownloaded += chunk.Size;
                        // Chunks of 100 and 300 bytes with the first already on disk give 100 *
                        // 100 / 400 = 25 percent.
                        _setProgress(totalDownloaded * 100.0 / totalSize);
                        continue;
                    }

                    _setStatus($"Đang tải ({chunkIndex}/{manifest.Chunks.Count})...");
                    _setDetail($"{chunk.Name} — {FormatSize(chunk.Size)}");
                    _log($"[Download] {chunk.Name} ({FormatSize(chunk.Size)})...");

                    var url = $"{Config.FilesUrl}/{chunk.Name}";
                    // The callback gets the bytes read so far for this chunk. It adds them to
                    // totalDownloaded, which still holds only the earlier chunks because the
                    // increment comes after the await.
                    await DownloadFileAsync(url, chunkPath, bytesRead =>
                    {
                        var cumulative = totalDownloaded + bytesRead;
                        _setProgress(cumulative * 100.0 / totalSize);
                        _setDetail($"{chunk.Name} — {FormatSize(cumulative)} / {FormatSize(totalSize)}");
                    }, ct);

                    // The declared size is added, not the byte count actually received.
                    totalDownloaded += chunk.Size;

                    // Verify hash
                    var hash = ComputeFileHash(chunkPath);
                    if (hash != chunk.Hash)
                    {
                        _log($"[ERROR] Hash mismatch cho {chunk.Name}!");
                        _log($"  Expected: {chunk.Hash}");
                        _log($"  Got:      {hash}");
                        File.Delete(chunkPath);
                        // Earlier verified chunks stay in the temp folder, so a retry downloads
                        // only this one and any after it.
                        return false;
                    }

                    _log($"[OK] {chunk.Name} ✅");
                }

                // Giải nén
                _setStatus("Đang giải nén...");
                _setProgress(0);

                // Extraction starts only after every chunk is verified and runs in manifest order,
                // so a file present in several chunks ends up as the last chunk's copy. With 3
                // chunks, progress moves to 33.3, 66.7 and 100.
                for (int i = 0; i < manifest.Chunks.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var chunk = manifest.Chunks[i];
                    var chunkPath = ResolveTempPath(tempDir, chunk.Name);

                    _setDetail($"Giải nén {chunk.Name}... ({i + 1}/{manifest.Chunks.Count})");
                    _log($"[Extract] {chunk.Name}...");

                    ZipFile.ExtractToDirectory(chunkPath, installDir, overwriteFiles: true);

                    _setProgress((i + 1) * 100.0 / manifest.Chunks.Count);
                }

                // Cleanup
                _log("[Cleanup] Dọn dẹp file tạm...");
                // A failed cleanup is ignored and does not fail the update.
                try { Directory.Delete(tempDir, recursive: true); } catch { }

                // Update settings
                settings.LocalVersion = manifest.Version;
                settings.Save();

                _setStatus("Cập nhật hoàn tất!");
                _setDetail($"Phiên bản: v{manifest.Version}");
                _setProgress(100);
                _log($"[DONE] ✅ Cập nhật thành công lên v{manifest.Version}!");

                return true;
            }
            catch (OperationCanceledException)
            {
                _log("[CANCEL] Đã hủy cập nhật");
                _setStatus("Đã hủy");
                _setDetail("Bạn đã hủy quá trình cập nhật");
                return false;
            }
            catch (Exception ex)
            {
                _log($"[ERROR] {ex.Message}");
                _setStatus("Lỗi cập nhật");
                _setDetail(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The single-package counterpart of the chunk path. It uses the same temp folder, skips
        /// the download if a cached file with the right hash is present, and saves the version
        /// after a successful extraction.
        /// </summary>
        private async Task<bool> DownloadAndInstallPackageAsync(VersionManifest manifest, UpdaterSettings settings)
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            var package = manifest.Package!;
            var installDir = settings.InstallDir;
            Directory.CreateDirectory(installDir);

            var tempDir = Path.Combine(installDir, "_talretec_temp");
            Directory.CreateDirectory(tempDir);

            // Directory creation and URL resolution happen before the try block, so their
            // exceptions reach the caller instead of becoming a false result.
            var url = ResolvePackageUrl(package);

            try
            {
                var packagePath = ResolveTempPath(tempDir, package.Name);
                // Unlike the chunk path, this comparison ignores case.
                var hasValidCachedPackage = File.Exists(packagePath) && string.Equals(ComputeFileHash(packagePath), package.Hash, StringComparison.OrdinalIgnoreCase);

                if (!hasValidCachedPackage)
                {
                    _setStatus("Đang tải game...");
                    _setDetail($"{package.Name} — {FormatSize(package.Size)}");
                    _log($"[Download] {url}");

                    await DownloadFileAsync(
                        url,
                        packagePath,
                        bytesRead =>
                        {
                            _setProgress(bytesRead * 100.0 / package.Size);
                            _setDetail($"{package.Name} — {FormatSize(bytesRead)} / {FormatSize(package.Size)}");
                        },
                        ct
                    );
                }
                else
                {
                    _log($"[Skip] {package.Name} (đã tải và đúng hash)");
                    _setProgress(100);
                }

                // Both a fresh download and a cached file are hashed again before extraction.
                var hash = ComputeFileHash(packagePath);
                if (!string.Equals(hash, package.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    _log($"[ERROR] Hash mismatch cho {package.Name}");
                    _log($"  Expected: {package.Hash}");
                    _log($"  Got:      {hash}");
                    File.Delete(packagePath);
                    return false;
                }

                _setStatus("Đang giải nén...");
                _setDetail(package.Name);
                _setProgress(0);
                _log($"[Extract] {package.Name}...");

                ZipFile.ExtractToDirectory(packagePath, installDir, overwriteFiles: true);

                try { Directory.Delete(tempDir, recursive: true); } catch { }

                settings.LocalVersion = manifest.Version;
                settings.Save();

                _setStatus("Cập nhật hoàn tất!");
                _setDetail($"Phiên bản: v{manifest.Version}");
                _setProgress(100);
                _log($"[DONE] ✅ Đã cài xong gói release v{manifest.Version}");

                return true;
            }
            catch (OperationCanceledException)
            {
                _log("[CANCEL] Đã hủy cập nhật");
                _setStatus("Đã hủy");
                _setDetail("Bạn đã hủy quá trình cập nhật");
                return false;
            }
            catch (Exception ex)
            {
                _log($"[ERROR] {ex.Message}");
                _setStatus("Lỗi cập nhật");
                _setDetail(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A folder counts as complete only when it holds the game executable and the packaged
        /// updater executable, the fixed cache and settings files under the citizen folder, and at
        /// least one top-level citizen\platform-* folder containing data\control\settings.meta. An
        /// empty, blank or missing path returns false.
        /// </summary>
        public static bool IsInstallationComplete(string installDir)
        {
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            {
                return false;
            }

            var gameExe = Path.Combine(installDir, Config.GameLauncherExe);
            var updaterExe = Path.Combine(installDir, Config.PackagedUpdaterExe);
            var citizenDir = Path.Combine(installDir, "citizen");
            var cacheDat = Path.Combine(citizenDir, "common", "data", "gta5_cache_y.dat");
            var settingsMeta = Path.Combine(citizenDir, "platform", "data", "control", "settings.meta");

            var hasPlatformDir = false;
            if (Directory.Exists(citizenDir))
            {
                hasPlatformDir = Directory
                    .EnumerateDirectories(citizenDir, "platform-*", SearchOption.TopDirectoryOnly)
                    .Select(path => Path.Combine(path, "data", "control", "settings.meta"))
                    .Any(File.Exists);
            }

            return File.Exists(gameExe)
                && Directory.Exists(citizenDir)
                && File.Exists(cacheDat)
                && File.Exists(settingsMeta)
                && hasPlatformDir
                && File.Exists(updaterExe);
        }

        // ===========================================================
        // HTTP DOWNLOAD WITH PROGRESS
        // ===========================================================
        private async Task DownloadFileAsync(string url, string destPath, Action<long> onProgress, CancellationToken ct)
        {
            // With ResponseHeadersRead the body is streamed in 80 KB reads instead of being
            // buffered whole. A non-success status throws here, and the callers turn that into a
            // false result.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            using var src = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates any partial file. Resuming works per whole file through
            // the hash checks, never per byte range.
            using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

            var buffer = new byte[81920];
            long totalRead = 0;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int bytesRead = await src.ReadAsync(buffer, ct);
                if (bytesRead == 0) break;

                await dst.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;
                // The value passed on is cumulative for this file, not the size of this read.
                onProgress(totalRead);
            }
        }

        // ===========================================================
        // HELPERS
        // ===========================================================
        public static string ComputeFileHash(string path)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(path);
            var hash = sha.ComputeHash(fs);
            // The result is 64 lowercase hex characters, since the 32 hash bytes each become two
            // digits once the hyphens are removed.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Divides by 1024 up to GB and shows at most two decimals. 1536 becomes "1.5 KB" and 1023
        /// becomes "1023 B", while sizes beyond GB stay in GB, so 5 TB becomes "5120 GB".
        /// </summary>
        public static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int order = 0;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Rejects names that resolve outside the temp folder, such as "..\x" or absolute paths.
        /// The trailing separator in the prefix stops a sibling like "_talretec_temp2" from passing
        /// as inside.
        /// </summary>
        private static string ResolveTempPath(string tempDir, string name)
        {
            var baseDir = Path.GetFullPath(tempDir);
            var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, name));
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Both callers resolve names inside their try blocks, so a rejected name makes the
                // update return false.
                throw new InvalidDataException($"Tên file không hợp lệ: {name}");
            }
            return fullPath;
        }

        /// <summary>
        /// An empty Url falls back to FilesUrl plus the escaped name, and an absolute Url is used
        /// as given. A relative Url is resolved against FilesUrl with a trailing slash added, so
        /// "v2/game.zip" lands under ".../files/v2/game.zip" instead of replacing the "files"
        /// segment.
        /// </summary>
        private static string ResolvePackageUrl(ReleasePackage package)
        {
            if (string.IsNullOrWhiteSpace(package.Url))
            {
                return Config.BuildPackageUrl(package.Name);
            }

            if (Uri.TryCreate(package.Url, UriKind.Absolute, out var absoluteUri))
            {
                return absoluteUri.ToString();
            }

            var baseUri = new Uri(Config.FilesUrl.EndsWith("/") ? Config.FilesUrl : Config.FilesUrl + "/");
            return new Uri(baseUri, package.Url).ToString();
        }
    }
}
