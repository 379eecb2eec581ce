/*
 * Checks the launcher's server settings, keeps a handoff client's files in step with an update
 * manifest, talks to a certificate-pinned HTTPS server and starts the game client with the
 * returned login data. Prepare fetches the manifest once, then runs two SyncAsync passes, first
 * the startup phase (flag true) and then the game files (flag false), and stops between them if
 * LauncherRestart.Required reports that a restart is needed. The combined stats and a key built
 * from the profile and configuration are kept, so PrepareAndLogin can skip the full pass when
 * nothing has changed. UseRoute may set an alternative host, which Start then passes to the
 * client.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; namespace FreeStyle.Launcher { public sealed class Api { public readonly Configuration Config; private string preparedKey; private FreeStyle.Update.UpdateStats prepared;
        /// <summary>
        /// A null routeHost means no node was chosen, so the RouteHost getter falls back to
        /// Config.Host.
        /// </summary>
        private string routeHost; private bool routeUdp;
        public string RouteHost { get { return routeHost ?? Config.Host; } }
        public FreeStyle.Update.UpdateStats LastUpdateStats { get { return prepared; } }
        /// <summary>
        /// Accepts only a non-automatic node whose Id and Host both match an entry from
        /// NodeRouting.Nodes(Config). On rejection it throws and leaves any earlier route in place.
        /// </summary>
        public void UseRoute(RouteNode node) {
            if (node == null || node.Automatic || !NodeRouting.Nodes(Config).Any(n => n.Id == node.Id && n.Host == node.Host)) throw new InvalidOperationException("所选节点无效。");
            routeHost = node.Host; routeUdp = node.UdpEnabled;
        }
        public Api(Configuration config) { Config = config; IPAddress ip; if (!IPAddress.TryParse(config.Host, out ip) || config.Port < 1024 || config.Port > 65535 || !Regex.IsMatch(config.CertificateSHA256 ?? "", "\\A[0-9a-fA-F]{64}\\z")) throw new InvalidOperationException("登录器服务器配置无效。"); if (string.IsNullOrWhiteSpace(config.UpdateUrl) || ServerDiscovery.IsLegacyUpdateUrl(config.UpdateUrl)) config.UpdateUrl = ServerDiscovery.DefaultUpdateUrl; else config.UpdateUrl = ServerDiscovery.NormalizeUrl(config.UpdateUrl); bool loopback = string.Equals(config.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase); ServerDiscovery.ValidateUpdateUrl(config.UpdateUrl, loopback, config.UpdateUrlTrustedFromDiscovery); if (config.UpdateFallbackUrls != null) for (int i = 0; i < config.UpdateFallbackUrls.Length; i++) if (!string.IsNullOrWhiteSpace(config.UpdateFallbackUrls[i])) { config.UpdateFallbackUrls[i] = ServerDiscovery.NormalizeUrl(config.UpdateFallbackUrls[i]); ServerDiscovery.ValidateUpdateUrl(config.UpdateFallbackUrls[i], loopback, config.UpdateUrlTrustedFromDiscovery); } ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        /// <summary>
        /// Builds an ordered list with duplicates removed, using case-sensitive Contains. For
        /// example, if the last active base is A, the primary is B and the fallbacks are [A, "",
        /// C], the result is [A, B, C].
        /// </summary>
        private string[] UpdateBaseUrls() {
            var urls = new List<string>();
            if (prepared != null && !string.IsNullOrWhiteSpace(prepared.ActiveBaseUrl)) urls.Add(prepared.ActiveBaseUrl);
            string primary = string.IsNullOrWhiteSpace(Config.UpdateUrl) ? ServerDiscovery.DefaultUpdateUrl : Config.UpdateUrl;
            if (!urls.Contains(primary)) urls.Add(primary);
            if (Config.UpdateFallbackUrls != null) foreach (string fallback in Config.UpdateFallbackUrls)
                if (!string.IsNullOrWhiteSpace(fallback) && !urls.Contains(fallback)) urls.Add(fallback);
            return urls.ToArray();
        }
        /// <summary>
        /// Returns null for a missing or non-handoff profile, so PreparedFor is then false.
        /// Changing the directory, executable, host, port, fingerprint or update URL produces a
        /// different key and invalidates the earlier preparation.
        /// </summary>
        private string PreparationKey(Profile profile) {
            if (profile == null || !profile.Handoff) return null;
            string directory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory));
            return string.Join("\n", new[] { directory.ToUpperInvariant(), (profile.Executable ?? "").ToUpperInvariant(), Config.Host, Config.Port.ToString(CultureInfo.InvariantCulture), Config.CertificateSHA256, Config.UpdateUrl ?? "" });
        }
        internal bool PreparedFor(Profile profile) { return prepared != null && preparedKey == PreparationKey(profile); }
        public async Task<FreeStyle.Update.UpdateStats> Prepare(Profile profile, IProgress<FreeStyle.Update.UpdateProgress> progress, CancellationToken cancellation) {
            if (profile == null) throw new InvalidOperationException("没有可用的客户端配置。");
            if (!profile.Handoff) throw new InvalidOperationException("自动更新适用于当前整合客户端，请选择云服客户端。");
            string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory));
            cancellation.ThrowIfCancellationRequested();
            // Clears the earlier result before any network work. If a fetch fails, is cancelled or
            // needs a restart, PreparedFor stays false instead of reusing stale stats.
            prepared = null; preparedKey = null;
            string[] baseUrls = UpdateBaseUrls();
            // A separate updater fetches the manifest once and records which base URL answered.
            // Both sync passes reuse that manifest and base, so they apply the same version.
            var preflight = new FreeStyle.Update.DeltaUpdater(baseUrls, path, 8, true, progress, cancellation);
            var manifest = await preflight.FetchManifestAsync(); string activeBase = preflight.ActiveBaseUrl;
            var updater = new FreeStyle.Update.DeltaUpdater(baseUrls, path, 8, true, progress, cancellation);
            var launcherStats = await updater.SyncAsync(true, manifest, activeBase, null);
            // The restart check sits between the phases so that game files are never synced by a
            // launcher that is about to be replaced; prepared stays null in that case.
            if (LauncherRestart.Required()) throw new LauncherUpdatedException();
            var stats = await new FreeStyle.Update.DeltaUpdater(baseUrls, path, 8, true, progress, cancellation).SyncAsync(false, manifest, activeBase, null);
            // Startup and game-file work are separate update phases, even when
            // one user operation covers both. Keep the final result truthful.
            stats.FullDownloadedFiles += launcherStats.FullDownloadedFiles;
            stats.DeltaUpdatedFiles += launcherStats.DeltaUpdatedFiles;
            stats.ResumedCachedFiles += launcherStats.ResumedCachedFiles;
            stats.BytesDownloaded += launcherStats.BytesDownloaded;
            stats.BytesReusedLocally += launcherStats.BytesReusedLocally;
            // The key is recorded only after both phases succeed, and it is computed from the
            // current configuration.
            prepared = stats; preparedKey = PreparationKey(profile);
            return stats;
        }
        public async Task<Login> PrepareAndLogin(Profile profile, IProgress<FreeStyle.Update.UpdateProgress> progress, CancellationToken cancellation, Func<Task<Login>> authenticate) {
            // The reuse path is taken only when an earlier Prepare matched this exact profile and
            // configuration; otherwise the full Prepare runs.
            bool reusePrepared = PreparedFor(profile);
            if (reusePrepared) {
                cancellation.ThrowIfCancellationRequested();
                string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory));
                // Checks that the game is closed before the manifest is fetched, because files may
                // be rewritten below.
                FreeStyle.Update.DeltaUpdater.EnsureGameClosed(path);
                string[] baseUrls = UpdateBaseUrls();
                var preflight = new FreeStyle.Update.DeltaUpdater(baseUrls, path, 8, true, progress, cancellation);
                var manifest = await preflight.FetchManifestAsync(); string activeBase = preflight.ActiveBaseUrl;
                // If the server's version changed since preparation (ordinal comparison), both
                // phases run again and receive the earlier manifest as their last argument. The
                // stats are summed as in Prepare and the key is refreshed.
                if (!string.Equals(manifest.Version, prepared.Version, StringComparison.Ordinal)) {
                    var previous = prepared.Manifest;
                    var repaired = await new FreeStyle.Update.DeltaUpdater(baseUrls, path, 8, true, progress, cancellation).SyncAsync(true, manifest, activeBase, previous);
                    if (LauncherRestart.Required()) throw new LauncherUpdatedException();
                    var full = await new FreeStyle.Update.DeltaUpdater(baseUrls, path, 8, true, progress, cancellation).SyncAsync(false, manifest, activeBase, previous);
                    full.FullDownloadedFiles += repaired.FullDownloadedFiles;
                    full.DeltaUpdatedFiles += repaired.DeltaUpdatedFiles;
                    full.ResumedCachedFiles += repaired.ResumedCachedFiles;
                    full.BytesDownloaded += repaired.BytesDownloaded;
                    full.BytesReusedLocally += repaired.BytesReusedLocally;
                    prepared = full;
                    preparedKey = PreparationKey(profile);
                } else if (progress != null) progress.Report(new FreeStyle.Update.UpdateProgress("客户端版本一致，正在登录……", 100));
            } else await Prepare(profile, progress, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The equal-version reuse branch never checks for a restart itself, so this check runs
            // before the authenticate callback whichever branch was taken.
            if (LauncherRestart.Required()) throw new LauncherUpdatedException();
            return await authenticate();
        }
        /// <summary>
        /// Always targets Config.Host and Config.Port, never the routed host. A null data argument
        /// sends a GET; anything else is serialized to JSON and sent as a POST.
        /// </summary>
        public async Task<Login> Call(string route, object data) {
            var request = (HttpWebRequest)WebRequest.Create("https://" + Config.Host + ":" + Config.Port + route);
            // Validate replaces the normal chain check with the fingerprint pin. Redirects,
            // proxies and keep-alive are turned off, and each request is limited to 30 seconds.
            request.ServerCertificateValidationCallback = Validate; request.Proxy = null; request.KeepAlive = false; request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.ServicePoint.Expect100Continue = false; request.Method = data == null ? "GET" : "POST";
            if (data != null) {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
                request.ContentType = "application/json; charset=utf-8"; request.ContentLength = body.Length;
                using (var stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(body, 0, body.Length);
            }
            // HTTP error statuses arrive as WebException with a response, which is kept so the
            // server's JSON message can be shown. Only a failure with no response, such as a
            // network error or a pin mismatch, becomes the connection error.
            HttpWebResponse response; try { response = (HttpWebResponse)await request.GetResponseAsync(); }
            catch (WebException error) { response = error.Response as HttpWebResponse; if (response == null) throw new InvalidOperationException("无法安全连接云服务器，请检查网络和登录器配置。", error); }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)) {
                // The limit is counted in characters and is checked only after the whole body has
                // been read.
                string text = await reader.ReadToEndAsync(); if (text.Length > 8192) throw new InvalidOperationException("服务器回复过长。");
                Login result = new JavaScriptSerializer().Deserialize<Login>(text);
                if (result == null || !result.Ok) throw new InvalidOperationException(result == null ? "服务器回复无效。" : result.Message);
                return result;
            }
        }
        public async Task Start(Profile profile, Login login, DisplayMode mode = null) {
            // The login must echo the configured host and port. The account must be 5–12 digits
            // not starting with 0, or a letter followed by 2–13 letters or digits. The ticket must
            // be 32 lowercase hex characters, and UserIdIndex must be positive.
            if (login.LoginIp != Config.Host || login.LoginPort != Config.Port || !Regex.IsMatch(login.Account ?? "", "\\A(?:[1-9][0-9]{4,11}|[a-zA-Z][a-zA-Z0-9]{2,13})\\z") || !Regex.IsMatch(login.Ticket ?? "", "\\A[0-9a-f]{32}\\z") || login.UserIdIndex <= 0) throw new InvalidOperationException("服务器登录资料无效。");
            string directory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory));
            FreeStyle.Update.DeltaUpdater.EnsureGameClosed(directory);
            // Requires a bare file name, so the combined path cannot leave the profile directory.
            if (Path.GetFileName(profile.Executable) != profile.Executable) throw new InvalidOperationException("客户端配置无效。");
            string executable = Path.Combine(directory, profile.Executable); if (!File.Exists(executable)) throw new InvalidOperationException("找不到客户端：" + executable);
            var settings = new DisplaySettings(directory, profile.Executable);
            // An explicit mode is saved and applied; otherwise the previously saved display
            // settings are applied again.
            settings.Apply(mode ?? settings.Load());
            bool routed = RouteHost != Config.Host;
            if (profile.Handoff) {
                var line = NativeHandoff.Line(login.Account, login.UserIdIndex, RouteHost, login.LoginPort, login.Ticket);
                if (line == null) throw new InvalidOperationException("客户端登录器拒绝了启动资料。");
                // When routed, both the configured host and the route host are passed. UDP is
                // enabled only if the route is in use and the chosen node allowed it.
                var handoff = await NativeHandoff.StartAsync(executable, line, "original",
                    routed ? Config.Host : null, routed ? RouteHost : null, Config.Host, routed && routeUdp);
                // Any result other than Done is a failure; only TimedOut gets its own message.
                if (handoff != HandoffResult.Done)
                    throw new InvalidOperationException(handoff == HandoffResult.TimedOut
                        ? "客户端启动超时，请关闭游戏后重试。"
                        : "客户端在登录交接完成前退出。");
            } else {
                string args = "0," + login.Account + ",," + login.UserIdIndex + ",0," + RouteHost + "," + login.LoginPort + ",0," + login.Ticket;
                var info = new ProcessStartInfo(executable, args) { WorkingDirectory = directory, UseShellExecute = false };
                // Removes these variables if the launcher's own environment carries them, so they
                // are not inherited by the client.
                foreach (string variable in new[] { "FS_CLIENT_COMMAND", "FS_CLIENT_CAPTURE", "FS_CLIENT_TRACE" })
                    info.EnvironmentVariables.Remove(variable);
                NativeHandoff.RouteEnvironment(info, routed ? Config.Host : null, routed ? RouteHost : null, Config.Host, routed && routeUdp);
                info.EnvironmentVariables["FS_SERVER_COMPATIBILITY"] = "1";
                info.EnvironmentVariables["FS_ROOM_TRANSPORT"] = "original"; info.EnvironmentVariables["FS_LOCAL_DEBUG"] = "0"; info.EnvironmentVariables["FS_LOCAL_HEADLESS"] = "0"; info.EnvironmentVariables["FS_CLIENT_ACCEPTANCE"] = "0";
                // The process is not awaited, so Start returns as soon as the client is spawned.
                Process.Start(info);
            }
        }
        /// <summary>
        /// Compares the SHA-256 of the certificate's raw bytes, as hex without dashes (bytes 0A 1B
        /// give "0A1B"), with the configured fingerprint, ignoring case. Chain and name errors in
        /// errors are not consulted.
        /// </summary>
        private bool Validate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors) { if (certificate == null) return false; string actual; using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""); return string.Equals(actual, Config.CertificateSHA256, StringComparison.OrdinalIgnoreCase); }
    }
}
