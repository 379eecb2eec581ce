/*
 * Brings a client directory up to date with a remote manifest. It downloads only the content that
 * differs and installs it as a reversible transaction. SyncAsync drives the run: it takes an
 * exclusive lock file, rolls back any unfinished earlier install, fetches or accepts a manifest,
 * and sorts files into skipped, already-prepared, delta, large and small groups. Each new version
 * is prepared as a hash-verified "ready" file under the work directory: delta files reuse
 * content-defined chunks from the old local file and fetch the rest as merged HTTP ranges, large
 * files come as parallel resumable ranges, and many small files can come from one pack.
 * InstallAtomically then journals, swaps files in with backups and rolls back on failure, while
 * Interlocked counters shared by parallel workers feed a single progress percentage.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FreeStyle.Update
{
    /// <summary>
    /// One instance holds the mirror list, directories and cumulative counters. The byte and
    /// request counters are only ever added to, so a second sync on the same instance reports
    /// totals that include the first run.
    /// </summary>
    public sealed class DeltaUpdater
    {
        private readonly string[] baseUrls;
        private readonly string rootDir;
        private readonly string workDir;
        private readonly int maxConcurrency;
        private readonly bool checkRunningGame;
        private readonly IProgress<UpdateProgress> progress;
        private readonly CancellationToken cancellation;
        /// <summary>
        /// Mirror used for the rest of the run. It is set by the first mirror whose manifest
        /// parsed, or by the preloaded URL in SyncAsync, and all file, index and direct-URL
        /// resolution reads it.
        /// </summary>
        private string activeBaseUrl;
        /// <summary>
        /// These four counters are updated from parallel download workers through Interlocked and
        /// are copied into UpdateStats at the end of SyncAsync.
        /// </summary>
        private long bytesDownloaded;
        private long bytesReusedLocally;
        private long bytesResumedFromCache;
        private int httpRequests;
        /// <summary>
        /// Overall progress state: the total is fixed once per sync after classification, and
        /// progress grows from streamed chunks, locally reused chunks, resumed spans and cached
        /// ready files. The file count decides which progress message format OnLiveStreamChunk
        /// uses.
        /// </summary>
        private long overallTotalBytes;
        private long overallProgressBytes;
        private int overallFileCount;
        /// <summary>
        /// State of the current live transfer. A null label means no live transfer is active, and
        /// several code paths then report progress or add bytes themselves. A lastReportTick of
        /// zero means the next chunk reports immediately.
        /// </summary>
        private long liveFileBytes;
        private long liveFileTotal;
        private long lastReportTick;
        private long speedStartTick;
        private string liveFileLabel;

        public string ActiveBaseUrl { get { return activeBaseUrl; } }

        /// <summary>
        /// Matches only the bare file name, case-insensitively, against a fixed set of four
        /// launcher executable names, so a manifest path with a directory prefix never matches.
        /// Null or empty input returns false. SyncAsync uses it to narrow a launcher-only sync.
        /// </summary>
        public static bool IsLauncherFile(string path)
        {
            if (String.IsNullOrEmpty(path)) return false;
            return String.Equals(path, "FreeStyleCloudLauncher.exe", StringComparison.OrdinalIgnoreCase)
                || String.Equals(path, "LorroMex 云服登录器.exe", StringComparison.OrdinalIgnoreCase)
                || String.Equals(path, "云服登录器.exe", StringComparison.OrdinalIgnoreCase)
                || String.Equals(path, "FreeStyleWebStart.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Neighbouring missing chunks closer than 16 KiB are fetched in one range, with the bytes
        /// in between downloaded and then overwritten with the same data. A merged range never
        /// exceeds 4 MiB, full-file ranges are up to 8 MiB, and 2 MiB splits files into single-GET
        /// "small" files and parallel "large" files and also caps small-pack entries.
        /// </summary>
        public const int MergeGapBytes = 16 * 1024;
        public const int MaxRangeSpanBytes = 4 * 1024 * 1024;
        public const int FullRangeSpanBytes = 8 * 1024 * 1024;
        public const long ParallelFullThreshold = 2 * 1024 * 1024;
        public const int SmallPackMinMissingFiles = 16;

        public DeltaUpdater(string[] baseUrls, string clientDirectory, int maxConcurrency = 8,
            bool checkRunningGame = true, IProgress<UpdateProgress> progress = null,
            CancellationToken cancellation = default(CancellationToken))
        {
            if (baseUrls == null || baseUrls.Length == 0) throw new ArgumentException("At least one baseUrl is required.");
            this.baseUrls = baseUrls.Select(u => u.Trim().TrimEnd('/') + "/").ToArray();
            this.rootDir = Path.GetFullPath(clientDirectory);
            this.workDir = ManifestContract.SafeUnder(rootDir, "_update/fsupdate");
            // Worker count is clamped to the range 1 to 16: a value of 0 becomes 1 and 32 becomes
            // 16.
            this.maxConcurrency = Math.Max(1, Math.Min(16, maxConcurrency));
            this.checkRunningGame = checkRunningGame;
            this.progress = progress;
            this.cancellation = cancellation;
            ConfigureHttpStack();
        }

        /// <summary>
        /// Process-wide ServicePointManager settings, so they also affect every other HTTP call in
        /// the process. Enabling TLS 1.3 can throw on runtimes that do not know it, and the catch
        /// then falls back to TLS 1.2 alone. The connection limit is raised to at least 64 so
        /// parallel range workers are not queued behind the default per-host limit.
        /// </summary>
        private static void ConfigureHttpStack()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            if (ServicePointManager.DefaultConnectionLimit < 64) ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>
        /// The percentage is clamped to 0 to 100 before it is reported, so callers can pass
        /// computed values without bounds checks. Nothing is sent when no progress sink was given.
        /// </summary>
        private void Report(string message, int percent)
        {
            if (progress != null) progress.Report(new UpdateProgress(message, Math.Max(0, Math.Min(100, percent))));
        }

        /// <summary>
        /// Binary units with invariant culture: 1536 gives "1.5 KB" and 5,242,880 gives "5.00 MB".
        /// Values below 1024 are shown as whole bytes.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L) return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1024L * 1024L) return (bytes / (1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        /// <summary>
        /// Maps download progress onto the 18 to 88 band of the overall bar; manifest and file
        /// checking use the band below it and installation the band above. For example, 50 MiB done
        /// of 200 MiB gives 18 + 50*70/200 = 35. Before a total is known it returns 50, and
        /// progress above the total is capped at 88.
        /// </summary>
        private int ComputeOverallPercent()
        {
            long total = Interlocked.Read(ref overallTotalBytes);
            if (total <= 0) return 50;
            long done = Math.Min(total, Interlocked.Read(ref overallProgressBytes));
            return 18 + (int)(done * 70 / total);
        }

        /// <summary>
        /// Starts a live transfer: the total is floored at 1 so later divisions and displays never
        /// see zero. The report tick is reset to zero so the first chunk is reported at once, and
        /// the speed clock restarts.
        /// </summary>
        private void BeginLiveFileTransfer(string label, long totalBytes)
        {
            liveFileLabel = label;
            Interlocked.Exchange(ref liveFileTotal, Math.Max(1L, totalBytes));
            Interlocked.Exchange(ref liveFileBytes, 0L);
            Interlocked.Exchange(ref speedStartTick, Stopwatch.GetTimestamp());
            Interlocked.Exchange(ref lastReportTick, 0L);
        }

        private void EndLiveFileTransfer()
        {
            liveFileLabel = null;
        }

        /// <summary>
        /// Called for each buffer read by HttpGetBytesAsync. While a live transfer is active it
        /// adds the bytes to both the file and overall counters. Reports are throttled to one per
        /// 250 ms, and the compare-exchange lets only one of several racing workers claim a given
        /// interval.
        /// </summary>
        private void OnLiveStreamChunk(int chunkBytes)
        {
            if (liveFileLabel == null) return;
            long current = Interlocked.Add(ref liveFileBytes, chunkBytes);
            long overallCurrent = Interlocked.Add(ref overallProgressBytes, chunkBytes);
            if (progress == null) return;
            long now = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref lastReportTick);
            if (last != 0 && (now - last) * 1000 / Stopwatch.Frequency < 250) return;
            if (Interlocked.CompareExchange(ref lastReportTick, now, last) != last) return;
            long total = Interlocked.Read(ref liveFileTotal);
            // The elapsed floor of 0.05 s avoids a huge first rate. For example,
            // 12 MiB in 4 s reads "3.00 MB/s".
            double elapsedSec = Math.Max(0.05, (now - Interlocked.Read(ref speedStartTick)) / (double)Stopwatch.Frequency);
            double bytesPerSecond = current / elapsedSec;
            string speed = bytesPerSecond >= 1024 * 1024 ? (bytesPerSecond / (1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) + " MB/s"
                : (bytesPerSecond / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB/s";
            long overallTotal = Interlocked.Read(ref overallTotalBytes);
            int percent = ComputeOverallPercent();
            // With several files in the run and a known total, the message shows overall bytes
            // plus the current label and speed. Otherwise it shows this transfer's bytes against
            // its own total.
            string msg = overallFileCount > 1 && overallTotal > 0
                ? "总进度 " + FormatSize(Math.Min(overallCurrent, overallTotal)) + " / " + FormatSize(overallTotal)
                    + "  |  " + liveFileLabel + " (" + speed + ")"
                : "正在下载 " + liveFileLabel + "  " + FormatSize(Math.Min(current, total)) + " / " + FormatSize(total)
                    + "  (" + speed + ")";
            Report(msg, percent);
        }

        /// <summary>
        /// Both helpers map manifest-relative paths through ManifestContract.SafeUnder, LocalPath
        /// into the client directory and WorkPath into the update work directory.
        /// </summary>
        private string LocalPath(string rel) { return ManifestContract.SafeUnder(rootDir, rel); }
        private string WorkPath(string rel) { return ManifestContract.SafeUnder(workDir, rel); }

        /// <summary>
        /// Writes UTF-8 without a byte order mark into a ".tmp" sibling and flushes it to disk
        /// before swapping it in. A crash mid-write then leaves the previous file intact rather
        /// than a truncated one. File.Replace is used when the target exists because File.Move
        /// fails on an existing destination.
        /// </summary>
        private static void AtomicWriteText(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Refuses to continue while the game executable from this directory is running; instances
        /// started from other directories are ignored. If a process's module path cannot be read
        /// (Win32Exception), it also refuses, since it cannot tell whose process it is. A helper
        /// host under "whole" is instead killed, waited on for up to 1.5 s, and any error there is
        /// ignored.
        /// </summary>
        public static void EnsureGameClosed(string directory)
        {
            string root = Path.GetFullPath(directory);
            string expected = Path.Combine(root, "FreeStyle.exe");
            foreach (var process in Process.GetProcessesByName("FreeStyle"))
            {
                using (process)
                {
                    try
                    {
                        if (String.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("请先关闭当前客户端，再更新和启动。");
                    }
                    catch (Win32Exception) { throw new InvalidOperationException("无法确认游戏进程是否已关闭，请先关闭游戏后重试。"); }
                }
            }
            string expectedWhole = Path.Combine(root, "whole", "WholeClientHost.exe");
            foreach (var process in Process.GetProcessesByName("WholeClientHost"))
            {
                using (process)
                {
                    try { if (String.Equals(process.MainModule.FileName, expectedWhole, StringComparison.OrdinalIgnoreCase)) { process.Kill(); process.WaitForExit(1500); } }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Instance form used by SyncAsync, skipped when the constructor was told not to check. It
        /// runs once before recovery and again just before installation.
        /// </summary>
        private void EnsureGameClosed()
        {
            if (!checkRunningGame) return;
            EnsureGameClosed(rootDir);
        }

        /// <summary>
        /// Runs before each sync. A journal marked complete only needs deleting, while an
        /// incomplete one means an install was interrupted and is rolled back first. An unreadable
        /// journal stops the update rather than guessing which files were touched.
        /// </summary>
        internal void RecoverIncompleteJournal()
        {
            string path = WorkPath("transaction.json");
            if (!File.Exists(path)) return;
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            var journal = serializer.Deserialize<UpdateJournal>(File.ReadAllText(path, Encoding.UTF8));
            if (journal == null || journal.Entries == null) throw new IOException("更新恢复记录损坏，请重新校验客户端。");
            if (journal.Complete) { File.Delete(path); return; }
            Report("正在恢复上次未完成的安装……", 0);
            Rollback(journal);
            File.Delete(path);
        }

        /// <summary>
        /// Walks entries in reverse so later replacements are undone first. A file that existed is
        /// restored only when its backup is present, since a missing backup means that entry was
        /// never replaced, and the backup must match the recorded old hash. A file that did not
        /// exist is deleted only if it still holds the new content, so a file written by something
        /// else stays.
        /// </summary>
        private void Rollback(UpdateJournal j)
        {
            for (int i = j.Entries.Length - 1; i >= 0; i--)
            {
                JournalEntry e = j.Entries[i];
                string target = LocalPath(e.Path);
                string backup = WorkPath(e.Backup);
                if (e.Existed)
                {
                    if (File.Exists(backup))
                    {
                        if (ManifestContract.Sha256File(backup) != e.OldHash) throw new IOException("更新回滚备份校验失败：" + e.Path);
                        // File.Replace can fail on some file states; the fallback deletes the
                        // target and moves the backup in its place.
                        if (File.Exists(target)) { try { File.Replace(backup, target, null); } catch (IOException) { File.Delete(target); File.Move(backup, target); } }
                        else File.Move(backup, target);
                    }
                }
                else if (File.Exists(target) && ManifestContract.Sha256File(target) == e.NewHash) File.Delete(target);
            }
        }

        /// <summary>
        /// Deletes the backup, ready and work caches after a successful full sync, ignoring
        /// failures. The journal, lock file and installed.json live directly in the work directory
        /// and are not touched here.
        /// </summary>
        private void CleanWorkCache()
        {
            foreach (string dir in new[] { "backup", "ready", "work" })
            {
                string p = WorkPath(dir);
                if (Directory.Exists(p)) { try { Directory.Delete(p, true); } catch { } }
            }
        }

        /// <summary>
        /// Escapes each path segment separately and keeps the slashes, so "data/a b.pak" becomes
        /// "data/a%20b.pak".
        /// </summary>
        private static string EncodeUrlPath(string relPosix) { return String.Join("/", relPosix.Split('/').Select(Uri.EscapeDataString).ToArray()); }

        /// <summary>
        /// Downloads a whole body or one inclusive byte range into memory, making up to four
        /// attempts with 500, 1000 and 1500 ms pauses between them. Redirects are followed by hand,
        /// at most five responses per attempt, and each hop must pass IsTrustedRedirect.
        /// IOExceptions thrown inside, such as an untrusted redirect, a bad status or a short body,
        /// are retried like network errors. 403, 404 and 410 WebExceptions fail at once, and caller
        /// cancellation always propagates.
        /// </summary>
        private async Task<byte[]> HttpGetBytesAsync(string url, long maxBytes, long? rangeStart = null, long? rangeEnd = null)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Counts one request per attempt; redirect hops within the attempt are not
                    // counted separately.
                    Interlocked.Increment(ref httpRequests);
                    string current = url;
                    bool ranged = rangeStart.HasValue && rangeEnd.HasValue;
                    for (int redirectCount = 0; redirectCount < 5; redirectCount++)
                    {
                        HttpWebRequest req = CreateRequest(current, rangeStart, rangeEnd);
                        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                        using (linked.Token.Register(req.Abort))
                        {
                            // Thirty seconds of inactivity aborts the request through the
                            // registered Abort callback. The timer is re-armed after every buffer
                            // read, so this limits stalls, not total transfer time.
                            linked.CancelAfter(30000);
                            using (HttpWebResponse resp = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                            {
                                if (IsRedirectStatus(resp.StatusCode))
                                {
                                    string location = resp.Headers["Location"];
                                    if (String.IsNullOrEmpty(location)) throw new IOException("Redirect without Location header for " + current);
                                    Uri fromUri = new Uri(current, UriKind.Absolute);
                                    Uri toUri = new Uri(fromUri, location);
                                    if (!IsTrustedRedirect(fromUri, toUri)) throw new IOException("Untrusted redirect target: " + toUri.Host);
                                    current = toUri.AbsoluteUri;
                                }
                                else
                                {
                                    // A ranged request must get 206 Partial Content; a server that
                                    // ignores Range and answers 200 with the whole file is
                                    // rejected rather than written at the span's offset.
                                    if (resp.StatusCode != (ranged ? HttpStatusCode.PartialContent : HttpStatusCode.OK))
                                        throw new IOException("Unexpected HTTP status " + (int)resp.StatusCode + " for " + current);
                                    // For ranges the expected length comes from the range itself,
                                    // for example 0 to 4095 gives 4096. For whole bodies it is the
                                    // Content-Length, which can be -1 when unknown; the buffer is
                                    // then not preallocated and only the per-read maxBytes check
                                    // limits growth.
                                    long expectedLength = ranged ? rangeEnd.Value - rangeStart.Value + 1 : resp.ContentLength;
                                    if (expectedLength > maxBytes) throw new IOException("Response exceeds safety limit for " + current);
                                    using (Stream input = resp.GetResponseStream())
                                    using (var output = expectedLength > 0 ? new MemoryStream((int)expectedLength) : new MemoryStream())
                                    {
                                        byte[] buffer = new byte[131072];
                                        int read;
                                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                                        {
                                            if (output.Length + read > maxBytes) throw new IOException("Response length overflow.");
                                            output.Write(buffer, 0, read);
                                            OnLiveStreamChunk(read);
                                            linked.CancelAfter(30000);
                                        }
                                        if (ranged && output.Length != expectedLength)
                                            throw new IOException("Truncated range response: got " + output.Length + ", expected " + expectedLength);
                                        if (!ranged && resp.ContentLength >= 0 && output.Length != resp.ContentLength)
                                            throw new IOException("Truncated HTTP response.");
                                        // Only completed bodies count toward downloaded bytes,
                                        // while OnLiveStreamChunk has already counted every buffer
                                        // of failed attempts toward live progress.
                                        Interlocked.Add(ref bytesDownloaded, output.Length);
                                        return output.ToArray();
                                    }
                                }
                            }
                        }
                    }
                    throw new IOException("Too many redirects for " + url);
                }
                catch (OperationCanceledException)
                {
                    if (cancellation.IsCancellationRequested) throw;
                    last = new IOException("HTTP request timed out: " + url);
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException) && !(ex is WebException)) throw;
                    var we = ex as WebException;
                    HttpWebResponse httpEx = we != null ? we.Response as HttpWebResponse : null;
                    if (httpEx != null && (httpEx.StatusCode == HttpStatusCode.Forbidden || httpEx.StatusCode == HttpStatusCode.NotFound || httpEx.StatusCode == HttpStatusCode.Gone))
                        throw new IOException("HTTP " + (int)httpEx.StatusCode + " for " + url, ex);
                    last = ex;
                }
                if (attempt < 3) await Task.Delay(500 * (attempt + 1), cancellation).ConfigureAwait(false);
            }
            throw new IOException("Download failed after retries: " + url, last);
        }

        /// <summary>
        /// Each request disables the proxy, automatic redirects and all caching, asks for
        /// keep-alive and uses 30 s connect and read timeouts. When both range ends are given, an
        /// inclusive Range header is added.
        /// </summary>
        private HttpWebRequest CreateRequest(string url, long? rangeStart = null, long? rangeEnd = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = "FenleToUpdater/2.0";
            req.Proxy = null;
            req.KeepAlive = true;
            req.AllowAutoRedirect = false;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            if (rangeStart.HasValue && rangeEnd.HasValue) req.AddRange(rangeStart.Value, rangeEnd.Value);
            return req;
        }

        /// <summary>
        /// Rejects a move from https to anything else and any scheme other than http or https. The
        /// same host is accepted under either remaining scheme. A different host is accepted only
        /// over https and only for a fixed set of domain names and their subdomains.
        /// </summary>
        internal static bool IsTrustedRedirect(Uri fromUri, Uri toUri)
        {
            if (fromUri == null || toUri == null) return false;
            if (fromUri.Scheme == Uri.UriSchemeHttps && toUri.Scheme != Uri.UriSchemeHttps) return false;
            if (toUri.Scheme != Uri.UriSchemeHttps && toUri.Scheme != Uri.UriSchemeHttp) return false;
            if (String.Equals(fromUri.Host, toUri.Host, StringComparison.OrdinalIgnoreCase)) return true;
            if (toUri.Scheme != Uri.UriSchemeHttps) return false;
            string host = toUri.Host;
            return String.Equals(host, "cnb.cool", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".cnb.cool", StringComparison.OrdinalIgnoreCase)
                || String.Equals(host, "cnb.build", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".cnb.build", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".myqcloud.com", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRedirectStatus(HttpStatusCode code)
        {
            int c = (int)code;
            return c == 301 || c == 302 || c == 303 || c == 307 || c == 308;
        }

        /// <summary>
        /// Mirrors whose URL contains a release-download path use content-addressed blob storage;
        /// all other mirrors use the manifest's path prefixes.
        /// </summary>
        private static bool IsCnbReleaseBase(string baseUrl)
        {
            return !String.IsNullOrEmpty(baseUrl)
                && baseUrl.IndexOf("/-/releases/download/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ResolveManifestUrl(string baseUrl)
        {
            // Release mirrors keep the manifest under "current/"; others keep it at the base.
            if (IsCnbReleaseBase(baseUrl)) return baseUrl + "current/manifest.json";
            return baseUrl + "manifest.json";
        }

        /// <summary>
        /// On release mirrors a file is stored by its lowercase hash, sharded by the first hex
        /// character: a hash beginning "ab" maps to "blobs-a/ab….bin". Elsewhere the manifest's
        /// files prefix is followed by the escaped relative path, so identical content under two
        /// paths is still fetched from two URLs.
        /// </summary>
        private static string ResolveFileUrl(string baseUrl, UpdateManifest manifest, ManifestFile entry)
        {
            if (IsCnbReleaseBase(baseUrl))
            {
                string hash = entry.SHA256.ToLowerInvariant();
                return baseUrl + "blobs-" + hash[0] + "/" + hash + ".bin";
            }
            return baseUrl + manifest.FilesPrefix + EncodeUrlPath(entry.Path);
        }

        /// <summary>
        /// Index blobs follow the same sharding as file blobs but use the index name as is, with no
        /// ".bin" suffix.
        /// </summary>
        private static string ResolveIndexUrl(string baseUrl, UpdateManifest manifest, ManifestFile entry)
        {
            if (IsCnbReleaseBase(baseUrl))
            {
                string idx = entry.Index.ToLowerInvariant();
                return baseUrl + "blobs-" + idx[0] + "/" + idx;
            }
            return baseUrl + manifest.IndicesPrefix + entry.Index;
        }

        /// <summary>
        /// On release mirrors, resolves a blob URL to its final storage URL by probing with a
        /// one-byte range and following up to four trusted redirects. It stops early once a hop
        /// leaves the release path for a different host. Any failure, including a timeout after 20
        /// s or an untrusted hop, returns the original URL so callers still have a working address.
        /// On other mirrors the URL is returned unchanged.
        /// </summary>
        private async Task<string> ResolveDirectUrlAsync(string url)
        {
            if (!IsCnbReleaseBase(activeBaseUrl) || String.IsNullOrEmpty(url)) return url;
            string current = url;
            for (int redirectCount = 0; redirectCount < 4; redirectCount++)
            {
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    HttpWebRequest req = CreateRequest(current, 0, 0);
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    using (linked.Token.Register(req.Abort))
                    {
                        linked.CancelAfter(20000);
                        using (HttpWebResponse resp = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                        {
                            if (!IsRedirectStatus(resp.StatusCode)) return current;
                            string location = resp.Headers["Location"];
                            if (String.IsNullOrEmpty(location)) return current;
                            Uri fromUri = new Uri(current, UriKind.Absolute);
                            Uri toUri = new Uri(fromUri, location);
                            if (!IsTrustedRedirect(fromUri, toUri)) return url;
                            current = toUri.AbsoluteUri;
                            if (!IsCnbReleaseBase(current) && !String.Equals(toUri.Host, fromUri.Host, StringComparison.OrdinalIgnoreCase))
                                return current;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    if (cancellation.IsCancellationRequested) throw;
                    return url;
                }
                catch { return url; }
            }
            return current;
        }

        /// <summary>
        /// Splits a whole file into ranges, shrinking the 8 MiB chunk size so small files still use
        /// every worker, with a floor of 1 MiB. With 8 workers, a 20 MiB file gets 2.5 MiB chunks
        /// (8 spans), a 3 MiB file gets 1 MiB chunks (3 spans), and a 100 MiB file keeps 8 MiB
        /// chunks (13 spans, the last 4 MiB).
        /// </summary>
        private static void EmitFullDownloadSpans(List<ByteSpan> spans, long totalSize, int workerCount)
        {
            int chunkSize = FullRangeSpanBytes;
            int workers = Math.Max(1, workerCount);
            if (totalSize < (long)FullRangeSpanBytes * workers)
            {
                long adjusted = (totalSize + workers - 1) / workers;
                chunkSize = (int)Math.Max(1024L * 1024L, Math.Min((long)FullRangeSpanBytes, adjusted));
            }
            long offset = 0;
            while (offset < totalSize)
            {
                int span = (int)Math.Min((long)chunkSize, totalSize - offset);
                spans.Add(new ByteSpan(offset, span));
                offset += span;
            }
        }

        /// <summary>
        /// Public entry that only fetches and parses the manifest. As a side effect it fixes the
        /// active mirror for later calls on this instance.
        /// </summary>
        public Task<UpdateManifest> FetchManifestAsync() { return FetchManifestWithFallbackAsync(); }

        /// <summary>
        /// Tries mirrors in list order, each with HttpGetBytesAsync's own retries, and keeps the
        /// first manifest that decodes and parses. The UTF-8 decoder is strict and throws on
        /// invalid bytes, so a corrupt body moves on to the next mirror. The last error is attached
        /// when all mirrors fail.
        /// </summary>
        private async Task<UpdateManifest> FetchManifestWithFallbackAsync()
        {
            Exception last = null;
            foreach (string baseUrl in baseUrls)
            {
                try
                {
                    byte[] bytes = await HttpGetBytesAsync(ResolveManifestUrl(baseUrl), 8L * 1024 * 1024).ConfigureAwait(false);
                    string text = new UTF8Encoding(false, true).GetString(bytes);
                    UpdateManifest manifest = ManifestContract.Parse(text);
                    activeBaseUrl = baseUrl;
                    return manifest;
                }
                // Cancellation by the caller propagates instead of trying the next mirror.
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { last = ex; }
            }
            throw new IOException("无法从任何更新源获取 manifest.json。", last);
        }

        /// <summary>
        /// Sorts the missing chunks by offset, which reorders the caller's list, then merges
        /// neighbours into ranges. Example: chunks at 0 and 10,000, each 100 bytes long, have a gap
        /// of 9,900 ≤ 16 KiB and become one range of 0 to 10,100. A chunk at 50,000 leaves a gap of
        /// 39,900 and starts a new range. Any range still over 4 MiB is cut by EmitSplitSpans.
        /// </summary>
        internal static List<ByteSpan> CoalesceMissingChunks(List<ChunkEntry> missing)
        {
            var spans = new List<ByteSpan>();
            if (missing == null || missing.Count == 0) return spans;
            missing.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            long start = missing[0].Offset;
            long end = start + missing[0].Length;
            for (int i = 1; i < missing.Count; i++)
            {
                long next = missing[i].Offset;
                long nextEnd = next + missing[i].Length;
                long gap = next - end;
                // Merging also requires the merged range to stay within 4 MiB from its start,
                // which keeps each range request within the ranged-response size limit.
                if (gap <= MergeGapBytes && nextEnd - start <= MaxRangeSpanBytes)
                {
                    // The end only moves forward, so a chunk that lies inside the current range
                    // leaves it unchanged.
                    if (nextEnd > end) end = nextEnd;
                }
                else
                {
                    EmitSplitSpans(spans, start, end);
                    start = next;
                    end = nextEnd;
                }
            }
            EmitSplitSpans(spans, start, end);
            return spans;
        }

        /// <summary>
        /// Cuts the range [start, end) into consecutive pieces of at most 4 MiB: a 9 MiB range
        /// gives 4, 4 and 1 MiB.
        /// </summary>
        private static void EmitSplitSpans(List<ByteSpan> spans, long start, long end)
        {
            long offset = start;
            while (offset < end)
            {
                int span = (int)Math.Min(MaxRangeSpanBytes, end - offset);
                spans.Add(new ByteSpan(offset, span));
                offset += span;
            }
        }

        /// <summary>
        /// Hashes the target hash, target size, old local size and the exact span list. A done-list
        /// written under one plan is then reused only when the next run would request identical
        /// spans at identical indices.
        /// </summary>
        private static string ComputeDeltaPlanSignature(ManifestFile entry, long localOldSize, List<ByteSpan> spans)
        {
            var sb = new StringBuilder();
            sb.Append(entry.SHA256).Append('|').Append(entry.Size).Append('|').Append(localOldSize).Append('|');
            for (int i = 0; i < spans.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(spans[i].Offset).Append(':').Append(spans[i].Length);
            }
            return ManifestContract.Sha256Bytes(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Builds a new file version from the old local file plus downloaded pieces. It fetches and
        /// checks the compressed chunk index against the manifest, scans the local file into a
        /// hash-to-span map, and copies each matching chunk to its new offset in a preallocated
        /// assembly file. The missing chunks are then fetched as merged ranges. A verified result
        /// is moved to readyPath.
        /// </summary>
        private async Task PrepareDeltaFileAsync(UpdateManifest manifest, ManifestFile entry, string localOldPath, string readyPath)
        {
            string indexUrl = ResolveIndexUrl(activeBaseUrl, manifest, entry);
            byte[] indexGz = await HttpGetBytesAsync(indexUrl, 32L * 1024 * 1024).ConfigureAwait(false);
            // The compressed index must match the manifest's size and hash, and its decoded header
            // must name the same file size and hash. A stale or foreign index can then not drive
            // the assembly.
            if (indexGz.Length != entry.IndexSize || ManifestContract.Sha256Bytes(indexGz) != entry.IndexSHA256)
                throw new IOException("FastCDC index hash mismatch for " + entry.Path);
            ChunkIndex index = FastCdc.DecodeIndexGz(indexGz);
            if (index.FileSize != entry.Size || FastCdc.HexKey(index.FileSha256) != entry.SHA256)
                throw new InvalidDataException("FastCDC index metadata mismatch for " + entry.Path);

            Report("正在本地扫描差异块：" + entry.Path, ComputeOverallPercent());
            Dictionary<string, LocalChunkSpan> localIndex = await Task.Run(() => FastCdc.ScanLocalChunks(localOldPath)).ConfigureAwait(false);

            var matched = new List<KeyValuePair<ChunkEntry, LocalChunkSpan>>();
            var missing = new List<ChunkEntry>();
            long reused = 0;
            for (int i = 0; i < index.Chunks.Length; i++)
            {
                ChunkEntry chunk = index.Chunks[i];
                LocalChunkSpan local;
                // A chunk is reused only when its hash is found locally and the lengths agree, so
                // a hash match with a different length is downloaded instead.
                if (localIndex.TryGetValue(FastCdc.HexKey(chunk.Sha256), out local) && local.Length == chunk.Length)
                {
                    matched.Add(new KeyValuePair<ChunkEntry, LocalChunkSpan>(chunk, local));
                    reused += chunk.Length;
                }
                else missing.Add(chunk);
            }

            // When no chunk can be reused, the file is downloaded whole rather than assembled.
            if (matched.Count == 0)
            {
                await PrepareFullFileParallelAsync(manifest, entry, readyPath).ConfigureAwait(false);
                return;
            }

            Interlocked.Add(ref bytesReusedLocally, reused);
            Interlocked.Add(ref overallProgressBytes, reused);
            List<ByteSpan> spans = CoalesceMissingChunks(missing);
            string asmPath = WorkPath("work/" + entry.SHA256 + ".asm");
            string doneFile = WorkPath("work/" + entry.SHA256 + ".asm.done");
            Directory.CreateDirectory(Path.GetDirectoryName(asmPath));
            long localOldSize = new FileInfo(localOldPath).Length;
            string planSig = "PLAN:" + ComputeDeltaPlanSignature(entry, localOldSize, spans);

            // At most two passes. The first may resume a previous assembly; the second always
            // rebuilds from the local file and is reached only if a resumed assembly failed
            // verification.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool reusePart = attempt == 0;
                var done = new HashSet<int>();
                bool resumed = false;
                // Resuming requires the assembly file at full size and a done-list whose first
                // line equals this plan's signature. The remaining lines are span indices already
                // written, and values that are not numbers or are out of range are ignored.
                if (reusePart && File.Exists(asmPath) && new FileInfo(asmPath).Length == entry.Size && File.Exists(doneFile))
                {
                    string[] lines = File.ReadAllLines(doneFile);
                    if (lines.Length > 0 && lines[0].Trim() == planSig)
                    {
                        resumed = true;
                        for (int i = 1; i < lines.Length; i++)
                        {
                            int idx;
                            if (Int32.TryParse(lines[i].Trim(), out idx) && idx >= 0 && idx < spans.Count) done.Add(idx);
                        }
                    }
                }
                // Fresh assembly: the output is sized to the final length, matched chunks are
                // copied to their new offsets, and the file is flushed to disk. Only after that
                // flush is the done-list started with the plan line, so a crash before it leaves
                // no list and forces a rebuild.
                if (!resumed)
                {
                    await Task.Run(delegate {
                        using (var local = new FileStream(localOldPath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072))
                        using (var output = new FileStream(asmPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072))
                        {
                            output.SetLength(entry.Size);
                            byte[] temp = new byte[MaxRangeSpanBytes];
                            for (int i = 0; i < matched.Count; i++)
                            {
                                cancellation.ThrowIfCancellationRequested();
                                ChunkEntry chunk = matched[i].Key;
                                LocalChunkSpan localSpan = matched[i].Value;
                                local.Position = localSpan.Offset;
                                int need = localSpan.Length;
                                int off = 0;
                                while (off < need)
                                {
                                    int rd = local.Read(temp, off, need - off);
                                    if (rd <= 0) throw new IOException("Unexpected EOF while reading local chunk.");
                                    off += rd;
                                }
                                output.Position = chunk.Offset;
                                output.Write(temp, 0, need);
                            }
                            output.Flush(true);
                        }
                    }).ConfigureAwait(false);
                    // This rewrites the done-list with only the plan line, discarding span indices
                    // from any earlier plan.
                    File.WriteAllText(doneFile, planSig + "\n", Encoding.ASCII);
                }

                var todo = new List<KeyValuePair<int, ByteSpan>>();
                long resumedBytes = 0;
                for (int i = 0; i < spans.Count; i++)
                {
                    // Spans recorded as done count toward resumed bytes and progress without being
                    // downloaded again.
                    if (done.Contains(i)) resumedBytes += spans[i].Length;
                    else todo.Add(new KeyValuePair<int, ByteSpan>(i, spans[i]));
                }
                if (resumedBytes > 0)
                {
                    Interlocked.Add(ref bytesResumedFromCache, resumedBytes);
                    Interlocked.Add(ref overallProgressBytes, resumedBytes);
                }

                if (todo.Count > 0)
                {
                    string fileUrl = ResolveFileUrl(activeBaseUrl, manifest, entry);
                    long todoBytes = 0;
                    for (int t = 0; t < todo.Count; t++) todoBytes += todo[t].Value.Length;
                    BeginLiveFileTransfer(entry.Path + (resumed ? " (增量续传)" : " (增量)"), todoBytes);
                    try { await DownloadIndexedSpansIntoFileAsync(fileUrl, asmPath, doneFile, todo, entry.Path).ConfigureAwait(false); }
                    finally { EndLiveFileTransfer(); }
                }

                Report("正在校验拼装文件：" + entry.Path, ComputeOverallPercent());
                string assembledHash = await Task.Run(() => ManifestContract.Sha256File(asmPath)).ConfigureAwait(false);
                // On a hash match the done-list is removed and the assembly replaces any older
                // ready file. On a mismatch both files are deleted; a fresh build fails
                // immediately, and a resumed build gets one full rebuild.
                if (assembledHash == entry.SHA256)
                {
                    if (File.Exists(doneFile)) { try { File.Delete(doneFile); } catch { } }
                    Directory.CreateDirectory(Path.GetDirectoryName(readyPath));
                    if (File.Exists(readyPath)) File.Delete(readyPath);
                    File.Move(asmPath, readyPath);
                    return;
                }
                try { File.Delete(asmPath); } catch { }
                try { File.Delete(doneFile); } catch { }
                if (!resumed || attempt == 1) throw new InvalidDataException("Delta assembly SHA256 mismatch for " + entry.Path);
                Report("检测到残损增量缓存，自动重新拼装：" + entry.Path, ComputeOverallPercent());
            }
        }

        /// <summary>
        /// Downloads a whole file into a ".part" file and verifies it before moving it to
        /// readyPath. Empty files are written directly and files under 2 MiB use a single GET.
        /// Larger ones are split by EmitFullDownloadSpans and fetched in parallel, with finished
        /// span indices appended to a ".done" file so an interrupted run can resume.
        /// </summary>
        private async Task PrepareFullFileParallelAsync(UpdateManifest manifest, ManifestFile entry, string readyPath)
        {
            string fileUrl = ResolveFileUrl(activeBaseUrl, manifest, entry);
            string part = WorkPath("work/" + entry.SHA256 + ".part");
            string doneFile = WorkPath("work/" + entry.SHA256 + ".done");
            Directory.CreateDirectory(Path.GetDirectoryName(part));

            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool reusePart = attempt == 0;
                bool resumed = false;
                if (entry.Size == 0) { File.WriteAllBytes(part, new byte[0]); }
                else if (entry.Size < ParallelFullThreshold)
                {
                    // The size limit is the small-file threshold plus 1 KiB, and the exact size is
                    // checked against the manifest afterwards.
                    var bytes = await HttpGetBytesAsync(fileUrl, ParallelFullThreshold + 1024).ConfigureAwait(false);
                    if (bytes.Length != entry.Size) throw new IOException("File size mismatch: " + entry.Path);
                    File.WriteAllBytes(part, bytes);
                    // Inside a live transfer, such as the small-file pool, OnLiveStreamChunk has
                    // already counted these bytes; otherwise the whole size is added here so
                    // progress still advances.
                    if (liveFileLabel == null) Interlocked.Add(ref overallProgressBytes, entry.Size);
                }
                else
                {
                    var spans = new List<ByteSpan>();
                    EmitFullDownloadSpans(spans, entry.Size, maxConcurrency);

                    var done = new HashSet<int>();
                    // Resume only when the part file already has the full length and a done-list
                    // exists. Unlike the delta plan, the list holds bare indices with no signature
                    // line, so it relies on the same size and worker count producing the same
                    // spans.
                    if (reusePart && File.Exists(part) && new FileInfo(part).Length == entry.Size && File.Exists(doneFile))
                    {
                        foreach (string line in File.ReadAllLines(doneFile))
                        {
                            int idx;
                            if (Int32.TryParse(line.Trim(), out idx) && idx >= 0 && idx < spans.Count) done.Add(idx);
                        }
                        resumed = done.Count > 0;
                    }
                    else
                    {
                        // A fresh start preallocates the part file to its final size so workers
                        // can write spans at any offset, and drops any old done-list.
                        using (var f = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                            f.SetLength(entry.Size);
                        if (File.Exists(doneFile)) File.Delete(doneFile);
                    }

                    var todo = new List<KeyValuePair<int, ByteSpan>>();
                    long resumedBytes = 0;
                    for (int i = 0; i < spans.Count; i++)
                    {
                        if (done.Contains(i)) resumedBytes += spans[i].Length;
                        else todo.Add(new KeyValuePair<int, ByteSpan>(i, spans[i]));
                    }
                    if (resumedBytes > 0)
                    {
                        Interlocked.Add(ref bytesResumedFromCache, resumedBytes);
                        Interlocked.Add(ref overallProgressBytes, resumedBytes);
                    }

                    if (todo.Count > 0)
                    {
                        long todoBytes = 0;
                        for (int t = 0; t < todo.Count; t++) todoBytes += todo[t].Value.Length;
                        BeginLiveFileTransfer(entry.Path + (resumed ? " (续传)" : ""), todoBytes);
                        try { await DownloadIndexedSpansIntoFileAsync(fileUrl, part, doneFile, todo, entry.Path).ConfigureAwait(false); }
                        finally { EndLiveFileTransfer(); }
                    }
                }

                string hash = await Task.Run(() => ManifestContract.Sha256File(part)).ConfigureAwait(false);
                // On a hash match the done-list is removed and the part file replaces any older
                // ready file. On a mismatch both are deleted; a fresh download fails, and a
                // resumed one is retried once from scratch.
                if (hash == entry.SHA256)
                {
                    if (File.Exists(doneFile)) { try { File.Delete(doneFile); } catch { } }
                    Directory.CreateDirectory(Path.GetDirectoryName(readyPath));
                    if (File.Exists(readyPath)) File.Delete(readyPath);
                    File.Move(part, readyPath);
                    return;
                }

                try { File.Delete(part); } catch { }
                try { File.Delete(doneFile); } catch { }
                if (!resumed || attempt == 1) throw new InvalidDataException("Downloaded file SHA256 mismatch: " + entry.Path);
                Report("检测到残损断点缓存，自动重新下载：" + entry.Path, ComputeOverallPercent());
            }
        }

        /// <summary>
        /// Fills the given spans of an existing file in parallel. Workers take the next index from
        /// a shared counter, fetch that range, and write it at its offset under a lock. The state
        /// file receives the span's index only after the bytes are written, so a recorded index
        /// never refers to an unwritten span. Callers must pass at least one span and a file
        /// already sized to hold every span.
        /// </summary>
        private async Task DownloadIndexedSpansIntoFileAsync(string fileUrl, string targetFile, string statePath, List<KeyValuePair<int, ByteSpan>> spans, string label)
        {
            object fileLock = new object();
            object urlLock = new object();
            string directUrl = await ResolveDirectUrlAsync(fileUrl).ConfigureAwait(false);
            int nextIdx = 0;
            int doneCount = 0;
            int workerCount = Math.Min(maxConcurrency, spans.Count);
            using (var output = new FileStream(targetFile, FileMode.Open, FileAccess.Write, FileShare.None, 131072))
            {
                var pool = new Task[workerCount];
                for (int wi = 0; wi < workerCount; wi++)
                    pool[wi] = Task.Run(async delegate
                    {
                        while (true)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            int index = Interlocked.Increment(ref nextIdx) - 1;
                            if (index >= spans.Count) break;
                            KeyValuePair<int, ByteSpan> item = spans[index];
                            ByteSpan span = item.Value;
                            string url;
                            // The direct URL is shared by all workers and read under a lock so a
                            // refresh by one worker is seen by the others.
                            lock (urlLock) url = directUrl;
                            byte[] body = null;
                            bool refreshUrl = false;
                            try
                            {
                                body = await HttpGetBytesAsync(url, span.Length, span.Offset, span.End - 1).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                // A failure on a resolved direct URL, which may have expired,
                                // leads to one fresh resolution and one more try. A failure on the
                                // original URL, or any error that is not an IO or web error, is
                                // rethrown and ends the whole download.
                                if (String.Equals(url, fileUrl, StringComparison.Ordinal) || !(ex is IOException) && !(ex is WebException)) throw;
                                refreshUrl = true;
                            }
                            if (refreshUrl)
                            {
                                string freshUrl = await ResolveDirectUrlAsync(fileUrl).ConfigureAwait(false);
                                lock (urlLock) directUrl = freshUrl;
                                body = await HttpGetBytesAsync(freshUrl, span.Length, span.Offset, span.End - 1).ConfigureAwait(false);
                            }
                            lock (fileLock)
                            {
                                output.Position = span.Offset;
                                output.Write(body, 0, body.Length);
                                if (statePath != null) File.AppendAllText(statePath, item.Key.ToString(CultureInfo.InvariantCulture) + "\n");
                            }
                            int completed = Interlocked.Increment(ref doneCount);
                            // Per-span count messages are only sent when no live transfer is
                            // reporting bytes.
                            if (liveFileLabel == null)
                                Report("正在下载 " + label + " (" + completed + "/" + spans.Count + ")", ComputeOverallPercent());
                        }
                    });
                await Task.WhenAll(pool).ConfigureAwait(false);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Reads a pack of many small files in one sequential pass. The pack has a 12-byte header
        /// ("FSPK", version 1, entry count up to 50,000) followed by entries, each with a 40-byte
        /// header of a 32-byte SHA-256 and a 64-bit length of at most 2 MiB, then the payload.
        /// Wanted entries are streamed to a temp file while hashing, checked against their hash,
        /// and moved into the ready cache. Everything else is skipped by seeking. Returns the
        /// hashes unpacked.
        /// </summary>
        private async Task<HashSet<string>> ExtractSmallPackAsync(string packPath, List<ManifestFile> targets)
        {
            return await Task.Run(() =>
            {
                var wanted = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < targets.Count; i++) wanted[targets[i].SHA256] = targets[i];
                var unpacked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                byte[] head = new byte[12], entryHdr = new byte[40], buf = new byte[131072];
                using (var fs = new FileStream(packPath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
                {
                    if (!ReadExact(fs, head, 0, 12)) throw new InvalidDataException("Truncated FSPK header.");
                    if (head[0] != 'F' || head[1] != 'S' || head[2] != 'P' || head[3] != 'K') throw new InvalidDataException("Invalid FSPK magic.");
                    // Integers are read with BitConverter, which uses the machine's byte order.
                    uint version = BitConverter.ToUInt32(head, 4), count = BitConverter.ToUInt32(head, 8);
                    if (version != 1 || count > 50000) throw new InvalidDataException("Unsupported FSPK version or count.");
                    for (uint i = 0; i < count; i++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (!ReadExact(fs, entryHdr, 0, 40)) throw new InvalidDataException("Truncated FSPK entry header.");
                        byte[] hashBytes = new byte[32]; Buffer.BlockCopy(entryHdr, 0, hashBytes, 0, 32);
                        string key = FastCdc.HexKey(hashBytes);
                        long len = BitConverter.ToInt64(entryHdr, 32);
                        if (len < 0 || len > ParallelFullThreshold) throw new InvalidDataException("Invalid FSPK entry length.");
                        ManifestFile entry;
                        // Wanted files are found by content hash, so one pack entry serves every
                        // target with that content. The size must also match, and a repeated entry
                        // in the pack is skipped.
                        if (wanted.TryGetValue(key, out entry) && entry.Size == len && !unpacked.Contains(key))
                        {
                            string final = WorkPath("ready/" + key + ".ready");
                            string temp = WorkPath("work/" + key + ".unpk");
                            Directory.CreateDirectory(Path.GetDirectoryName(final)); Directory.CreateDirectory(Path.GetDirectoryName(temp));
                            using (var sha = SHA256.Create()) using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                            {
                                long remaining = len;
                                while (remaining > 0)
                                {
                                    int rd = (int)Math.Min(buf.Length, remaining);
                                    if (!ReadExact(fs, buf, 0, rd)) throw new InvalidDataException("Truncated FSPK entry payload.");
                                    sha.TransformBlock(buf, 0, rd, null, 0); output.Write(buf, 0, rd); remaining -= rd;
                                }
                                sha.TransformFinalBlock(buf, 0, 0);
                                string actual = FastCdc.HexKey(sha.Hash);
                                if (!String.Equals(actual, key, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("FSPK entry SHA256 mismatch: " + entry.Path);
                            }
                            if (File.Exists(final)) File.Delete(final);
                            File.Move(temp, final);
                            unpacked.Add(key);
                        }
                        else fs.Seek(len, SeekOrigin.Current);
                    }
                }
                return unpacked;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. Returns false at end of
        /// stream before count bytes arrive, so callers can tell a truncated pack from a complete
        /// one.
        /// </summary>
        private static bool ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = s.Read(buf, offset + total, count - total);
                if (read <= 0) return false;
                total += read;
            }
            return true;
        }

        /// <summary>
        /// Installs all prepared files as one transaction. A first pass verifies every ready file
        /// and records, per target, whether it existed, its old hash, its new hash and a backup
        /// name, before anything is changed. The journal is written atomically, and then each file
        /// is swapped in with the old one moved to its backup. Any exception rolls back through the
        /// journal, deletes it and rethrows, so afterwards either all files are new or the
        /// originals are restored.
        /// </summary>
        internal void InstallAtomically(UpdateManifest manifest, List<ManifestFile> changed)
        {
            string transactionId = Guid.NewGuid().ToString("N");
            string currentExe = null;
            try { currentExe = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName); } catch { }
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<JournalEntry>(changed.Count);
            for (int i = 0; i < changed.Count; i++)
            {
                ManifestFile f = changed[i];
                // Counts how many targets share each content hash. A ready file used once is moved
                // into place, while one shared by several targets is copied each time so it stays
                // available for the others.
                counts[f.SHA256] = counts.ContainsKey(f.SHA256) ? counts[f.SHA256] + 1 : 1;
                string target = LocalPath(f.Path);
                string ready = WorkPath("ready/" + f.SHA256 + ".ready");
                if (!File.Exists(ready) || new FileInfo(ready).Length != f.Size || ManifestContract.Sha256File(ready) != f.SHA256) throw new IOException("安装前校验失败：" + f.Path);
                bool existed = File.Exists(target);
                string backup = "backup/" + transactionId + "/" + i + ".old";
                entries.Add(new JournalEntry { Path = f.Path, Existed = existed, OldHash = existed ? ManifestContract.Sha256File(target) : null, NewHash = f.SHA256, Backup = backup });
                Directory.CreateDirectory(Path.GetDirectoryName(WorkPath(backup)));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
            }
            var journal = new UpdateJournal { Version = manifest.Version, Complete = false, Entries = entries.ToArray() };
            string journalPath = WorkPath("transaction.json");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            AtomicWriteText(journalPath, serializer.Serialize(journal));
            try
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    JournalEntry e = entries[i];
                    string target = LocalPath(e.Path);
                    string ready = WorkPath("ready/" + e.NewHash + ".ready");
                    bool singleUse = counts[e.NewHash] == 1;
                    bool isSelf = currentExe != null && String.Equals(Path.GetFullPath(target), currentExe, StringComparison.OrdinalIgnoreCase);
                    // The running executable cannot be overwritten in place, so it is first
                    // renamed to its backup and the new file is then moved or copied to the freed
                    // name.
                    if (isSelf && e.Existed)
                    {
                        File.Move(target, WorkPath(e.Backup));
                        if (singleUse) File.Move(ready, target); else File.Copy(ready, target, true);
                    }
                    else if (singleUse)
                    {
                        // File.Replace swaps the ready file in and moves the old target to the
                        // backup path in one call, which Rollback later restores.
                        if (e.Existed) File.Replace(ready, target, WorkPath(e.Backup));
                        else File.Move(ready, target);
                    }
                    else
                    {
                        // Shared content is copied to a scratch file first, so the Replace or Move
                        // still consumes a separate file and leaves the ready copy in place.
                        string tmp = WorkPath("install.tmp");
                        File.Copy(ready, tmp, true);
                        if (e.Existed) File.Replace(tmp, target, WorkPath(e.Backup)); else File.Move(tmp, target);
                    }
                    // Every installed file is re-hashed. A mismatch, or an exception from the
                    // AfterReplace hook, triggers the rollback below.
                    if (ManifestContract.Sha256File(target) != e.NewHash) throw new IOException("安装后校验失败：" + e.Path);
                    if (AfterReplace != null) AfterReplace(i);
                    // Installation fills the 88 to 99 band: with 4 files, the second reports 88 +
                    // 2*11/4 = 93.
                    Report("正在应用更新 " + (i + 1) + "/" + entries.Count, 88 + ((i + 1) * 11 / Math.Max(1, entries.Count)));
                }
                // The journal is marked complete before it is deleted, so a crash between the two
                // steps is treated by recovery as finished rather than rolled back.
                journal.Complete = true;
                AtomicWriteText(journalPath, serializer.Serialize(journal));
                File.Delete(journalPath);
            }
            catch { Rollback(journal); File.Delete(journalPath); throw; }
        }

        /// <summary>
        /// Optional hook called with the entry index after each file is installed and verified; an
        /// exception thrown from it rolls back the whole install.
        /// </summary>
        internal Action<int> AfterReplace;

        /// <summary>
        /// Full sync of every manifest file with no preloaded or previous manifest.
        /// </summary>
        public Task<UpdateStats> SyncAsync() { return SyncAsync(false); }

        /// <summary>
        /// Runs a whole update. launcherOnly limits the work to launcher executables and skips the
        /// small pack, installed.json and cache cleanup. A preloaded manifest skips the fetch and
        /// uses the preloaded mirror or the first mirror. A previous manifest lets unchanged files
        /// be skipped by comparing metadata instead of hashing them.
        /// </summary>
        public async Task<UpdateStats> SyncAsync(bool launcherOnly, UpdateManifest preloadedManifest = null, string preloadedBaseUrl = null, UpdateManifest previousManifest = null)
        {
            Stopwatch timer = Stopwatch.StartNew();
            Directory.CreateDirectory(rootDir);
            Directory.CreateDirectory(workDir);
            try { string oldExe = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName) + ".old"; if (File.Exists(oldExe)) File.Delete(oldExe); } catch { }
            // The lock file is opened with no sharing and held for the whole sync, so a second
            // updater on the same directory fails to open it instead of running at the same time.
            using (var updateLock = new FileStream(WorkPath("update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
            EnsureGameClosed();
            await Task.Run(RecoverIncompleteJournal).ConfigureAwait(false);
        UpdateManifest manifest;
        if (preloadedManifest != null)
        {
            manifest = preloadedManifest;
            if (!String.IsNullOrEmpty(preloadedBaseUrl)) activeBaseUrl = preloadedBaseUrl.Trim().TrimEnd('/') + "/";
            else if (String.IsNullOrEmpty(activeBaseUrl)) activeBaseUrl = baseUrls[0];
        }
        else
        {
            Report("正在获取最新客户端清单……", 2);
            manifest = await FetchManifestWithFallbackAsync().ConfigureAwait(false);
        }
        ManifestFile[] files = launcherOnly ? manifest.Files.Where(f => IsLauncherFile(f.Path)).ToArray() : manifest.Files;
        Dictionary<string, ManifestFile> previousByPath = previousManifest == null
            ? null : previousManifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

                var readyCached = new List<ManifestFile>(); // already downloaded and verified in the ready cache
                var changedList = new List<ManifestFile>(); // delta (has Index)
                var fullLarge = new List<ManifestFile>();   // >=2MB,不打包，直接传
                var fullSmall = new List<ManifestFile>();   // < 2MB
                int skipped = 0;
                long bytesSaved = 0;
                // Classifies each file. Seed files that already exist are never touched. Other
                // files are skipped when unchanged, judged by metadata against the previous
                // manifest if one was given, or else by size and a full hash. The rest go to the
                // ready cache if already prepared, to delta when an old local copy and a chunk
                // index exist, and otherwise to large or small by the 2 MiB threshold.
                for (int i = 0; i < files.Length; i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var entry = files[i];
                    string local = LocalPath(entry.Path);
                    bool exists = File.Exists(local);
                    if (exists && entry.Mode == "seed") { skipped++; continue; } // keep user resources
                    if (previousByPath != null)
                    {
                        ManifestFile previous;
                        if (exists && previousByPath.TryGetValue(entry.Path, out previous) && previous.SHA256 == entry.SHA256 && previous.Size == entry.Size && previous.Mode == entry.Mode) { skipped++; continue; }
                    }
                    else
                    {
                        if (exists && new FileInfo(local).Length == entry.Size && await Task.Run(() => ManifestContract.Sha256File(local)).ConfigureAwait(false) == entry.SHA256) { skipped++; continue; }
                    }
                    string ready = WorkPath("ready/" + entry.SHA256 + ".ready");
                    bool readyValid = File.Exists(ready) && new FileInfo(ready).Length == entry.Size;
                    if (readyValid) readyValid = await Task.Run(() => ManifestContract.Sha256File(ready)).ConfigureAwait(false) == entry.SHA256;
                    if (readyValid) { readyCached.Add(entry); bytesSaved += entry.Size; }
                    else if (exists && !String.IsNullOrEmpty(entry.Index)) changedList.Add(entry);
                    else if (entry.Size >= ParallelFullThreshold) fullLarge.Add(entry);
                    else fullSmall.Add(entry);
                    // Checking fills the 2 to 17 band and reports every 20 files and at the end:
                    // file 50 of 100 gives 2 + 50*15/100 = 9.
                    if ((i + 1) % 20 == 0 || i + 1 == files.Length) Report((previousByPath == null ? "检查本地文件 " : "准备版本更新 ") + (i + 1) + "/" + files.Length, 2 + ((i + 1) * 15 / Math.Max(1, files.Length)));
                }

                // Removes duplicate content across all groups, seeded with the hashes already in
                // the ready cache. Each hash is then prepared once, by the first group to claim
                // it, while the full lists used for installation still keep every path.
                var changedHashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ManifestFile c in readyCached) changedHashSet.Add(c.SHA256);
                var changed = new List<ManifestFile>();
                for (int i = 0; i < changedList.Count; i++) if (changedHashSet.Add(changedList[i].SHA256)) changed.Add(changedList[i]);
                var uniqueFullLarge = new List<ManifestFile>();
                for (int i = 0; i < fullLarge.Count; i++) if (changedHashSet.Add(fullLarge[i].SHA256)) uniqueFullLarge.Add(fullLarge[i]);
                var uniqueFullSmall = new List<ManifestFile>();
                for (int i = 0; i < fullSmall.Count; i++) if (changedHashSet.Add(fullSmall[i].SHA256)) uniqueFullSmall.Add(fullSmall[i]);

                long overallTotal = bytesSaved;
                long requiredBytes = 0;
                long largestRequired = 0;
                for (int i = 0; i < uniqueFullSmall.Count; i++) { overallTotal += uniqueFullSmall[i].Size; requiredBytes += uniqueFullSmall[i].Size; if (uniqueFullSmall[i].Size > largestRequired) largestRequired = uniqueFullSmall[i].Size; }
                for (int i = 0; i < changed.Count; i++) { overallTotal += changed[i].Size; requiredBytes += changed[i].Size; if (changed[i].Size > largestRequired) largestRequired = changed[i].Size; }
                for (int i = 0; i < uniqueFullLarge.Count; i++) { overallTotal += uniqueFullLarge[i].Size; requiredBytes += uniqueFullLarge[i].Size; if (uniqueFullLarge[i].Size > largestRequired) largestRequired = uniqueFullLarge[i].Size; }
                // Free space must cover all new content plus the largest file again and 64 MiB.
                // For example, 300 MiB needed with a largest file of 100 MiB requires 464 MiB free
                // on the client's drive.
                if (requiredBytes > 0)
                {
                    long free = new DriveInfo(Path.GetPathRoot(rootDir)).AvailableFreeSpace;
                    if (free < requiredBytes + largestRequired + 64L * 1024 * 1024) throw new IOException("客户端更新所需磁盘空间不足，请清理安装盘后重试。");
                }
                Interlocked.Exchange(ref overallTotalBytes, overallTotal);
                Interlocked.Exchange(ref overallProgressBytes, bytesSaved);
                Interlocked.Add(ref bytesResumedFromCache, bytesSaved);
                overallFileCount = readyCached.Count + uniqueFullSmall.Count + changed.Count + uniqueFullLarge.Count;
                if (bytesSaved > 0) Report("检测到上次断点缓存（" + readyCached.Count + " 个文件 / " + FormatSize(bytesSaved) + "），继续下载剩余部分……", ComputeOverallPercent());

                // On release mirrors, when at least 16 small files are missing and the manifest
                // names a small pack, the pack is fetched and unpacked first. Any failure other
                // than cancellation is ignored and leaves those files to the per-file path below.
                // The pack file is deleted afterwards in every case.
                if (!launcherOnly && IsCnbReleaseBase(activeBaseUrl) && manifest.SmallPack != null && uniqueFullSmall.Count >= SmallPackMinMissingFiles)
                {
                    string packReady = WorkPath("work/" + manifest.SmallPack.SHA256 + ".fspk.ready");
                    try
                    {
                    var packEntry = new ManifestFile { Path = "基础小文件包(" + uniqueFullSmall.Count + "个)", Size = manifest.SmallPack.Size, SHA256 = manifest.SmallPack.SHA256, Mode = "replace" };
                    if (!(File.Exists(packReady) && new FileInfo(packReady).Length == packEntry.Size && await Task.Run(() => ManifestContract.Sha256File(packReady)).ConfigureAwait(false) == packEntry.SHA256))
                        await PrepareFullFileParallelAsync(manifest, packEntry, packReady).ConfigureAwait(false);
                    Report("正在本地校验解压基础小文件包（" + uniqueFullSmall.Count + " 个文件）……", ComputeOverallPercent());
                    var unpacked = await ExtractSmallPackAsync(packReady, uniqueFullSmall).ConfigureAwait(false);
                    if (unpacked.Count > 0) uniqueFullSmall.RemoveAll(delegate(ManifestFile f){ return unpacked.Contains(f.SHA256); });
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                    finally { try { if (File.Exists(packReady)) File.Delete(packReady); } catch { } }
                }

                int smallDone = 0;
                if (uniqueFullSmall.Count > 0)
                {
                    long uniqueFullSmallTotal = 0;
                    for (int i = 0; i < uniqueFullSmall.Count; i++) uniqueFullSmallTotal += uniqueFullSmall[i].Size;
                    BeginLiveFileTransfer("小文件 (" + uniqueFullSmall.Count + " 个)", uniqueFullSmallTotal);
                    try
                    {
                        int next = 0;
                        // Small files use at least 10 workers, or the configured count if higher,
                        // capped by the number of files. Each worker rechecks the ready cache so
                        // files already unpacked from the pack are not fetched again.
                        int sWorkers = Math.Min(Math.Max(maxConcurrency, 10), uniqueFullSmall.Count);
                        var sPool = new Task[sWorkers];
                        for (int wi = 0; wi < sWorkers; wi++)
                            sPool[wi] = Task.Run(async delegate
                            {
                                while (true)
                                {
                                    cancellation.ThrowIfCancellationRequested();
                                    int index = Interlocked.Increment(ref next) - 1;
                                    if (index >= uniqueFullSmall.Count) break;
                                    ManifestFile f = uniqueFullSmall[index];
                                    string ready = WorkPath("ready/" + f.SHA256 + ".ready");
                                    if (File.Exists(ready) && new FileInfo(ready).Length == f.Size && ManifestContract.Sha256File(ready) == f.SHA256) { Interlocked.Increment(ref smallDone); continue; }
                                    await PrepareFullFileParallelAsync(manifest, f, ready).ConfigureAwait(false);
                                    Interlocked.Increment(ref smallDone);
                                }
                            });
                        await Task.WhenAll(sPool).ConfigureAwait(false);
                    }
                    finally { EndLiveFileTransfer(); }
                }
                // Delta files are prepared one at a time, and each spreads its missing ranges over
                // the parallel workers.
                for (int i = 0; i < changed.Count; i++)
                {
                    ManifestFile f = changed[i];
                    string ready = WorkPath("ready/" + f.SHA256 + ".ready");
                    if (File.Exists(ready) && new FileInfo(ready).Length == f.Size && ManifestContract.Sha256File(ready) == f.SHA256) continue;
                    await PrepareDeltaFileAsync(manifest, f, LocalPath(f.Path), ready).ConfigureAwait(false);
                }
                for (int i = 0; i < uniqueFullLarge.Count; i++)
                {
                    ManifestFile f = uniqueFullLarge[i];
                    string ready = WorkPath("ready/" + f.SHA256 + ".ready");
                    if (File.Exists(ready) && new FileInfo(ready).Length == f.Size && ManifestContract.Sha256File(ready) == f.SHA256) continue;
                    await PrepareFullFileParallelAsync(manifest, f, ready).ConfigureAwait(false);
                }

                // Installs from the full group lists, not the deduplicated ones, so every path is
                // written even when several share one ready file.
                var allChanged = new List<ManifestFile>(readyCached.Count + fullSmall.Count + changedList.Count + fullLarge.Count);
                allChanged.AddRange(readyCached); allChanged.AddRange(fullSmall); allChanged.AddRange(changedList); allChanged.AddRange(fullLarge);
                // Checked again because the game may have been started while downloads were
                // running.
                EnsureGameClosed();
                if (allChanged.Count > 0)
                {
                    await Task.Run(delegate { InstallAtomically(manifest, allChanged); }).ConfigureAwait(false);
                }
                if (!launcherOnly)
                {
                    // Only a full sync records the installed version and clears the caches; a
                    // launcher-only sync leaves them for the next full run.
                    AtomicWriteText(WorkPath("installed.json"), new JavaScriptSerializer().Serialize(new { Version = manifest.Version, CheckedAt = DateTime.UtcNow.ToString("o"), Files = manifest.Files.Length }));
                    await Task.Run(CleanWorkCache).ConfigureAwait(false);
                }
                timer.Stop();
                Report(allChanged.Count == 0 ? "客户端已是最新（" + manifest.Version + "）" : "更新完成（" + manifest.Version + "）", 100);
                return new UpdateStats
                {
                    Version = manifest.Version, ActiveBaseUrl = activeBaseUrl, TotalFiles = files.Length,
                    SkippedFiles = skipped, DeltaUpdatedFiles = changedList.Count, FullDownloadedFiles = fullSmall.Count + fullLarge.Count,
                    ResumedCachedFiles = readyCached.Count, BytesDownloaded = Interlocked.Read(ref bytesDownloaded), BytesReusedLocally = Interlocked.Read(ref bytesReusedLocally), BytesResumedFromCache = Interlocked.Read(ref bytesResumedFromCache),
                    HttpRequests = Volatile.Read(ref httpRequests), ElapsedMs = timer.ElapsedMilliseconds, Manifest = manifest
                };
            }
        }
    }
}
