/*
 * Checks, one rule per test, the parts the launcher's jobs are built from: credential storage,
 * route nodes, key and display settings, start-up arguments and web links, the native handoff line
 * and environment, restart ids, server settings and server migration. Most tests call the parts
 * directly with made-up inputs, so each refusal can be seen apart from the UI. The tests that need
 * a client folder or base folder get one from `Stand`.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FreeStyle.Launcher;
using Xunit;

namespace FreeStyle.Tests
{
    /// <summary>
    /// The rules the launcher's jobs rest on, a part to a test.
    /// </summary>
    public class LauncherRuleTests
    {
        [Fact]
        public void CredentialsKeepSeveralAccountsReadTheOldLayoutAndForget()
        {
            var store = new CredentialStore(Path.Combine(Stand.Temp(), "launcher.dat"));
            store.Save("10051", "password-51");
            store.Save("10052", "password-52");
            SavedLogin login;
            // `TryLoad` without an account returns the most recently saved login.
            Assert.True(store.TryLoad(out login));
            Assert.Equal("10052", login.Account);
            store.Save("10051", "password-51b");
            // Saving an existing account again moves it to the front and replaces its password.
            Assert.Equal(new[] { "10051", "10052" }, store.LoadAll().Select(l => l.Account).ToArray());
            Assert.True(store.TryLoad("10051", out login));
            Assert.Equal("password-51b", login.Password);

            // The older file held one login with no Version; a corrupt file reads as nothing.
            byte[] entropy = Encoding.UTF8.GetBytes("LorroMex.Launcher.Credentials.v1");
            // The file is written with DPAPI for the current user under the same entropy the store
            // uses, so the store can decrypt it.
            File.WriteAllBytes(store.FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"Account\":\"10055\",\"Password\":\"password-55\"}"), entropy, DataProtectionScope.CurrentUser));
            Assert.True(store.TryLoad(out login));
            Assert.Equal("10055", login.Account);
            File.WriteAllBytes(store.FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"Version\":3,\"Accounts\":[{\"Account\":\"10055\",\"Password\":\"password-55\"}]}"), entropy, DataProtectionScope.CurrentUser));
            // A file with an unknown `Version` reads as no logins.
            Assert.Empty(store.LoadAll());
            File.WriteAllBytes(store.FilePath, new byte[] { 1, 2, 3 });
            // Bytes that fail to decrypt make `TryLoad` return false rather than throw.
            Assert.False(store.TryLoad(out login));

            // Forgetting the last account removes the file.
            store.Save("10056", "password-56");
            store.Forget("10056");
            Assert.False(File.Exists(store.FilePath));
        }

        [Fact]
        public void NodesAreValidatedChosenAndLoaded()
        {
            Func<string, string, string, RouteNode> node = (id, name, host) => new RouteNode { Id = id, Name = name, Host = host };
            // Each array breaks one rule: an uppercase id, the reserved `direct` id, a duplicate
            // id, an empty name, a 25-character name, an IPv6 host, an octet with a leading zero,
            // or thirteen nodes.
            foreach (RouteNode[] bad in new[]
            {
                new[] { node("Relay", "A", "127.0.0.2") }, new[] { node("direct", "A", "127.0.0.2") },
                new[] { node("relay", "A", "127.0.0.2"), node("relay", "B", "127.0.0.3") },
                new[] { node("relay", "", "127.0.0.2") }, new[] { node("relay", new string('A', 25), "127.0.0.2") },
                new[] { node("relay", "A", "::1") }, new[] { node("relay", "A", "127.0.0.02") },
                Enumerable.Range(0, 13).Select(i => node("relay" + i, "A", "127.0.0.2")).ToArray()
            })
                Assert.Throws<InvalidDataException>(() => NodeRouting.ValidateNodes(bad));

            var config = Stand.Config(".", Stand.Basic);
            config.AccelerationEnabled = false;
            // Turning acceleration off leaves only `auto` and `direct`.
            Assert.Equal(new[] { "auto", "direct" }, NodeRouting.Nodes(config).Select(n => n.Id).ToArray());
            config.AccelerationEnabled = null;
            config.Host = "127.0.0.9";
            Assert.Equal(2, NodeRouting.Nodes(config).Length);

            config.Host = "127.0.0.1";
            RouteNode[] nodes = NodeRouting.Nodes(config);
            // `probe` maps `direct`, `relay-a` and `relay-b` to the given latencies; `null` stands
            // for a node that did not answer, as do all other ids.
            Func<long?, long?, long?, Func<RouteNode, Task<long?>>> probe = (direct, a, b) => n => Task.FromResult(n.Id == "direct" ? direct : n.Id == "relay-a" ? a : n.Id == "relay-b" ? b : null);
            // The chosen relay is silent, so the choice falls back to `direct`, which answered,
            // and is marked `FellBack`.
            RouteChoice choice = NodeRouting.Choose(nodes, "relay-a", probe(5, null, null)).Result;
            Assert.True(choice.FellBack);
            Assert.Equal("direct", choice.Node.Id);
            // Equal latencies prefer direct; nothing answering is direct without a fallback.
            Assert.Equal("direct", NodeRouting.Choose(nodes, "auto", probe(5, 5, 9)).Result.Node.Id);
            // A relay wins only when it is strictly faster: 4 against 5.
            Assert.Equal("relay-b", NodeRouting.Choose(nodes, "auto", probe(5, 5, 4)).Result.Node.Id);
            choice = NodeRouting.Choose(nodes, "auto", probe(null, null, null)).Result;
            Assert.Equal("direct", choice.Node.Id);
            Assert.False(choice.FellBack);
            // An id that is not in the list also resolves to `direct`.
            Assert.Equal("direct", NodeRouting.Choose(nodes, "gone", probe(null, null, null)).Result.Node.Id);

            string saved = Path.Combine(Stand.Temp(), "x.dat.node");
            File.WriteAllText(saved, "relay-gone");
            // A saved id that is no longer listed loads as `auto`.
            Assert.Equal("auto", NodeRouting.Load(saved, nodes));
            NodeRouting.Save(saved, "relay-b");
            Assert.Equal("relay-b", NodeRouting.Load(saved, nodes));
        }

        [Fact]
        public void KeysAreValidatedScannedAndSettingsResetOnABadValue()
        {
            int[] secondary = GameKeys.EmptySecondary();
            GameKeys.Validate(GameKeys.Defaults, secondary);
            secondary[3] = GameKeys.Defaults[0];
            // A secondary key may not repeat a primary key.
            Assert.Throws<ArgumentException>(() => GameKeys.Validate(GameKeys.Defaults, secondary));
            int[] keys = (int[])GameKeys.Defaults.Clone();
            keys[4] = 46;
            Assert.Throws<ArgumentException>(() => GameKeys.Validate(keys));

            // In a key message's lParam, bits 16–23 hold the scan code and bit 24 the extended
            // flag; `MessageScan` adds 128 when the flag is set, so Up with 72 gives 200.
            const long extended = 0x01000000;
            Assert.Equal(200, GameKeys.MessageScan(Keys.Up, extended | (72 << 16)));
            // NumPad8 has the same scan code as Up but no extended flag, so it stays 72.
            Assert.Equal(72, GameKeys.MessageScan(Keys.NumPad8, 72 << 16));
            Assert.Equal(181, GameKeys.MessageScan(Keys.Divide, extended | (53 << 16)));
            // Right Ctrl is extended: 29 + 128 = 157, while left Ctrl stays 29.
            Assert.Equal(157, GameKeys.MessageScan(Keys.ControlKey, extended | (29 << 16)));
            Assert.Equal(29, GameKeys.MessageScan(Keys.ControlKey, 29 << 16));
            Assert.Equal(54, GameKeys.MessageScan(Keys.ShiftKey, 54 << 16));

            string client = Stand.Client();
            var settings = new GameSettings(client);
            secondary = GameKeys.EmptySecondary();
            secondary[0] = 2;
            settings.Save(true, false, true, GameKeys.Wasd, secondary, false, true, false);
            Assert.Equal(GameKeys.Wasd, settings.LoadKeys());
            Assert.Equal(2, settings.LoadSecondaryKeys()[0]);
            string ini = Path.Combine(client, "FreeStyleHD.ini");
            // Replacing Q's value in the saved `Wasd` layout with 999 makes the whole key set load
            // as the defaults.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("\nQ=16\n", "\nQ=999\n"));
            Assert.Equal(GameKeys.Defaults, settings.LoadKeys());

            // The stand's default client imports the HD adapter; a client built on `KERNEL32.dll`
            // does not, so it has no HD support.
            Assert.True(DisplaySettings.ImportsAdapter(Path.Combine(client, "FreeStyle.exe")));
            Assert.False(DisplaySettings.ImportsAdapter(Path.Combine(Stand.Client("KERNEL32.dll"), "FreeStyle.exe")));
            Assert.False(new DisplaySettings(Stand.Client("KERNEL32.dll"), "FreeStyle.exe").SupportsHD);
        }

        [Fact]
        public void StartUpRefusesBadArgumentsLinksLinesAndRoutes()
        {
            Stand.InBase(null, () =>
            {
                Ui.Reset();
                // These are a leading-zero account, a non-numeric account, `/client` with no
                // value, and a resume pipe name that can't be reached.
                foreach (string argument in new[] { "/account:0123", "/account:ab", "/client", "/resume-update:x" })
                    Assert.Equal(1, Program.Main(new[] { argument }));
            });

            string code = new string('a', 64);
            // A trailing slash before the query is accepted.
            Assert.Equal(code, WebProtocol.Code("freestyleretro://launch/?code=" + code));
            // Refused: null, uppercase hex, 63 characters, an extra parameter and another scheme.
            foreach (string link in new[] { null, "freestyleretro://launch?code=" + code.ToUpperInvariant(), "freestyleretro://launch?code=" + code.Substring(1), "freestyleretro://launch?code=" + code + "&x=1", "https://launch?code=" + code })
                Assert.Throws<InvalidOperationException>(() => WebProtocol.Code(link));

            string ticket = new string('b', 32);
            // The handoff line is ASCII: `v1`, then account, a number, host, port and ticket
            // joined by tabs, ending in a newline.
            Assert.Equal("v1\t10001\t1\t127.0.0.1\t31003\t" + ticket + "\n", Encoding.ASCII.GetString(NativeHandoff.Line("10001", 1, "127.0.0.1", 31003, ticket)));
            // Every field is checked: a leading-zero account, a 0, an IPv6 host, port 0 or a
            // 31-character ticket gives `null`.
            Assert.Null(NativeHandoff.Line("01234", 1, "127.0.0.1", 31003, ticket));
            Assert.Null(NativeHandoff.Line("10001", 0, "127.0.0.1", 31003, ticket));
            Assert.Null(NativeHandoff.Line("10001", 1, "::1", 31003, ticket));
            Assert.Null(NativeHandoff.Line("10001", 1, "127.0.0.1", 0, ticket));
            Assert.Null(NativeHandoff.Line("10001", 1, "127.0.0.1", 31003, ticket.Substring(1)));

            var start = new ProcessStartInfo("x");
            start.EnvironmentVariables["FS_ROUTE_NODE"] = "127.0.0.9";
            // With no relay, a stale `FS_ROUTE_NODE` is removed and only `FS_SERVER_IP` is set.
            NativeHandoff.RouteEnvironment(start, null, null, "127.0.0.1");
            Assert.Null(start.EnvironmentVariables["FS_ROUTE_NODE"]);
            Assert.Equal("127.0.0.1", start.EnvironmentVariables["FS_SERVER_IP"]);
            // With the official host and a relay, the relay host goes in `FS_ROUTE_NODE` and the
            // final `true` sets `FS_ROUTE_UDP` to "1".
            NativeHandoff.RouteEnvironment(start, ServerDiscovery.OfficialHost, "127.0.0.2", null, true);
            Assert.Equal(new[] { "127.0.0.2", "1" }, new[] { start.EnvironmentVariables["FS_ROUTE_NODE"], start.EnvironmentVariables["FS_ROUTE_UDP"] });
            // A relay is refused for a host that isn't the official one, and so is a relay address
            // of 0.0.0.0.
            Assert.Throws<InvalidDataException>(() => NativeHandoff.RouteEnvironment(start, "127.0.0.5", "127.0.0.2"));
            Assert.Throws<InvalidDataException>(() => NativeHandoff.RouteEnvironment(start, ServerDiscovery.OfficialHost, "0.0.0.0"));

            // Receiving from a pipe that no process serves throws.
            Assert.Throws<InvalidOperationException>(() => Stand.Sync(() => LauncherRestart.Receive("fs-launcher-x")));
            // `InstalledModuleId` reads the same MVID that the runtime reports for the loaded
            // assembly, and throws for an executable with no .NET module.
            Assert.Equal(typeof(Api).Assembly.ManifestModule.ModuleVersionId, LauncherRestart.InstalledModuleId(typeof(Api).Assembly.Location));
            Assert.Throws<InvalidDataException>(() => LauncherRestart.InstalledModuleId(Path.Combine(Stand.Client(), "FreeStyle.exe")));
        }

        [Fact]
        public void ServerSettingsRefuseBadServersAndUpdateSources()
        {
            // Each action breaks one setting: a host name instead of an address, port 80, a pin
            // one character short, a plain HTTP release URL, an unknown mirror, or that mirror
            // among the fallbacks.
            foreach (Action<Configuration> bad in new Action<Configuration>[] { c => c.Host = "launch.example", c => c.Port = 80, c => c.CertificateSHA256 = Stand.Pin.Substring(1), c => c.UpdateUrl = "http://a.cnb.cool/-/releases/download/r/", c => c.UpdateUrl = "https://mirror.example/r/", c => c.UpdateFallbackUrls = new[] { "https://mirror.example/r/" } })
            {
                var config = Stand.Config(".", Stand.Basic);
                bad(config);
                Assert.Throws<InvalidOperationException>(() => new Api(config));
            }
            // The third argument `true` admits an HTTPS mirror, the second admits HTTP on
            // loopback, and with both false only the allowed release host passes; a host that only
            // ends in the same letters is refused.
            ServerDiscovery.ValidateUpdateUrl("https://mirror.example/r/", false, true);
            ServerDiscovery.ValidateUpdateUrl("https://a.cnb.cool/r/", false, false);
            ServerDiscovery.ValidateUpdateUrl("http://127.0.0.1:8080/r/", true, false);
            Assert.Throws<InvalidOperationException>(() => ServerDiscovery.ValidateUpdateUrl("http://127.0.0.1:8080/r/", false, false));
            Assert.Throws<InvalidOperationException>(() => ServerDiscovery.ValidateUpdateUrl("https://xcnb.cool/r/", false, false));

            var legacy = Stand.Config(".", "https://updates.example/cloud-update/files");
            // An update URL outside the releases download layout is replaced by
            // `DefaultUpdateUrl`.
            Assert.Equal(ServerDiscovery.DefaultUpdateUrl, new Api(legacy).Config.UpdateUrl);
            var padded = Stand.Config(".", " https://updates.example/cloud-update/-/releases/download/x//");
            // Spaces are trimmed and the doubled trailing slash becomes one.
            Assert.Equal("https://updates.example/cloud-update/-/releases/download/x/", new Api(padded).Config.UpdateUrl);

            // Discovery that cannot be had leaves the local settings standing.
            var local = Stand.Config(".", Stand.Basic);
            local.DiscoveryUrl = "https://launch.example/FreeStyleRetro/missing.json";
            ServerDiscovery.Resolve(local);
            Assert.Equal(Stand.Basic, local.UpdateUrl);
            Assert.False(local.UpdateUrlTrustedFromDiscovery);
        }

        [Fact]
        public void MigrationRefusesOtherServersAndLeavesCurrentConfigsAlone()
        {
            string client = Stand.Client();
            Stand.WriteConfig(client, new { Host = "198.51.100.9", Port = 31003, CertificateSHA256 = Stand.Pin });
            // A config for an unrecognized server is not migrated: `ApplyIfRecognized` returns
            // false and `Apply` throws, saying it belongs to another server.
            Assert.False(ServerMigration.ApplyIfRecognized(client));
            Assert.Contains("其他服务器", Assert.Throws<InvalidOperationException>(() => ServerMigration.Apply(client)).Message);
            Stand.WriteConfig(client, new { Port = 31003 });
            // A config with no host or pin is refused as incomplete, and so is a folder that isn't
            // a client.
            Assert.Contains("不完整", Assert.Throws<InvalidOperationException>(() => ServerMigration.Apply(client)).Message);
            Assert.Throws<InvalidOperationException>(() => ServerMigration.Apply(Stand.Temp()));

            Stand.WriteConfig(client, MigrationJobTests.Previous);
            Assert.True(ServerMigration.ApplyIfRecognized(client));
            byte[] current = File.ReadAllBytes(Path.Combine(client, "cloud-launcher.json"));
            // A config that is already current is left byte for byte as it was, and no second
            // backup is made.
            Assert.False(ServerMigration.Apply(client));
            Assert.Equal(current, File.ReadAllBytes(Path.Combine(client, "cloud-launcher.json")));
            Assert.Single(Directory.GetFiles(client, "*.bak"));

            // A folder with no config gets one with the default client.
            string fresh = Stand.Client();
            // A client folder with no config is given one for the new server.
            Assert.True(ServerMigration.Apply(fresh));
            Assert.Equal("203.0.113.10", MigrationJobTests.Host(fresh));
        }
    }
}
