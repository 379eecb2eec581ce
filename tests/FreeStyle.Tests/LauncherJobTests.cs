/*
 * Drives the launcher's jobs end to end against the test stand, either as a separate Mono process,
 * through `Program.Main`, or by opening `LauncherForm` and working its controls by name through
 * `Ui`. `Stand` supplies client folders, configs, published releases and accounts, and `Ui`
 * records the messages shown and runs hooks on open forms. Form tests call `Open`, which resets
 * `Ui` first so that messages and hooks from an earlier test cannot satisfy this test's waits.
 * Dialogs that open modally are handled from `Ui.Tick` or `Ui.Reset` hooks, and each hook closes
 * the form so that the blocking call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FreeStyle.Launcher;
using Xunit;

namespace FreeStyle.Tests
{
    /// <summary>
    /// One test a launcher job (../shared/JOBS.md), through the launcher as it joins its parts.
    /// </summary>
    public class LauncherJobTests
    {
        /// <summary>
        /// The length limit is lifted so that large stats or configs read from the launcher's
        /// output deserialize instead of throwing.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static LauncherForm Open(Api api, CredentialStore store)
        {
            // The reset comes before the form is built, so messages and hooks from the previous
            // test can't leak into this one.
            Ui.Reset();
            var form = new LauncherForm(api, null, null, store, false);
            form.Show();
            return form;
        }

        static CredentialStore Store()
        {
            // Each call gives a store file under a fresh `Stand.Temp()` path, so remembered logins
            // are only those this test saves.
            return new CredentialStore(Path.Combine(Stand.Temp(), "launcher.dat"));
        }

        static void Choose(Form form, string node)
        {
            var list = Ui.Find<ComboBox>(form, "Node");
            // `First` throws if no listed node has that id, which fails the test rather than
            // leaving the old selection in place.
            list.SelectedItem = list.Items.Cast<RouteNode>().First(n => n.Id == node);
        }

        /// <summary>
        /// Types a login and presses 登录并启动, then waits until the launch has ended.
        /// </summary>
        static void Login(Form form, string account, string password)
        {
            Ui.Find<ComboBox>(form, "Account").Text = account;
            Ui.Find<TextBox>(form, "Password").Text = password;
            // Remember is ticked so that a successful login is written to the store, which `L4`
            // checks afterwards.
            Ui.Find<CheckBox>(form, "RememberCredentials").Checked = true;
            Ui.Click(form, "Login");
            // A message alone is not enough, because the form may still be finishing the launch;
            // idle means its work has ended.
            Ui.Until(() => Ui.Messages.Count > 0 && Ui.Idle(form));
        }

        [Fact]
        public void L1_OpenTakesDiscoveryAndUpdatesOnceShown()
        {
            string client = Stand.Client();
            // `opened.txt` exists only in this release, so finding it in the client proves the
            // update came from the discovery's `UpdateUrl`.
            string update = Stand.Publish(dir => { Release.WriteClient(dir, "FSHD.dll"); File.WriteAllText(Path.Combine(dir, "opened.txt"), "1"); });
            string discovery = "FreeStyleRetro/l1-" + Guid.NewGuid().ToString("N") + ".json";
            // The discovery file is named with a new GUID so that runs can't read each other's
            // server settings.
            File.WriteAllText(Path.Combine(Stand.Root, "stubs/out/www", discovery), Json.Serialize(new { Host = "127.0.0.1", Port = 31003, CertificateSHA256 = Stand.Pin, UpdateUrl = update }));
            // Without discovery this file has no pin and no update source of the test's own.
            Stand.WriteConfig(client, new { Host = "127.0.0.1", CertificateSHA256 = "", DiscoveryUrl = "https://launch.example/" + discovery });
            // The launcher runs in its own process because the update writes into the client
            // folder it started from.
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Stand.Launcher(client) + "\"") { WorkingDirectory = client, UseShellExecute = false }))
            {
                // Completion is judged by the installed marker file, and the 90 passed to `Until`
                // bounds the wait; `Kill` in `finally` keeps the launcher from outliving the test
                // even when the wait fails.
                try { Ui.Until(() => File.Exists(Path.Combine(client, "_update/fsupdate/installed.json")), 90); }
                finally { process.Kill(); }
            }
            Assert.True(File.Exists(Path.Combine(client, "opened.txt")));
        }

        [Fact]
        public void L2_CheckAsksTheServerStatus()
        {
            string client = Stand.Client(), exe = Stand.Launcher(client);
            Stand.WriteConfig(client, Stand.Config(".", Stand.Basic));
            // `Run` returns a tuple whose `Item1` is the exit code; here the basic config points
            // at the stand's server, so `/check` exits 0.
            Assert.Equal(0, Stand.Run(exe, client, "/check").Item1);
            // The pin stays correct but the port changes, so only the connection itself can fail.
            Stand.WriteConfig(client, new { Host = "127.0.0.1", Port = 31999, CertificateSHA256 = Stand.Pin });
            var down = Stand.Run(exe, client, "/check");
            Assert.Equal(1, down.Item1);
            // `Item3` carries the error text, which must say that no secure connection to the
            // cloud server could be made.
            Assert.Contains("无法安全连接云服务器", down.Item3);
        }

        [Fact]
        public void L3_UpdateOnlyBringsTheClientToTheRelease()
        {
            // A fixed seed makes the bytes the same on every run.
            var random = new Random(3);
            byte[] old = new byte[1500000];
            random.NextBytes(old);
            byte[] insert = new byte[1000];
            random.NextBytes(insert);
            // `next` is `old` with 1000 new bytes inserted at offset 700000, giving 1,501,000
            // bytes in which all 1,500,000 old bytes reappear, the second part shifted by 1000; a
            // delta update can reuse them, so more than 1,000,000 bytes must come from the local
            // file and fewer than 500,000 from the release.
            byte[] next = old.Take(700000).Concat(insert).Concat(old.Skip(700000)).ToArray();
            string update = Stand.Publish(dir =>
            {
                Release.WriteClient(dir, "FSHD.dll");
                Directory.CreateDirectory(Path.Combine(dir, "data/ui"));
                File.WriteAllBytes(Path.Combine(dir, "data/court.pak"), next);
                for (int i = 0; i < 20; i++) File.WriteAllText(Path.Combine(dir, "data/ui/panel" + i + ".txt"), "panel " + i);
                File.WriteAllText(Path.Combine(dir, "user.cfg"), "volume=80");
            }, "user.cfg");
            string client = Stand.Client(), exe = Stand.Launcher(client);
            Directory.CreateDirectory(Path.Combine(client, "data"));
            File.WriteAllBytes(Path.Combine(client, "data/court.pak"), old);
            File.WriteAllText(Path.Combine(client, "user.cfg"), "volume=5");
            Stand.WriteConfig(client, Stand.Config(".", update));

            var run = Stand.Run(exe, client, "/update-only");
            Assert.Equal(0, run.Item1);
            // `Item2` is the standard output, a single JSON object of update statistics.
            var stats = Json.Deserialize<Dictionary<string, object>>(run.Item2.Trim());
            // One delta update (`court.pak`) and twenty full downloads (the panels) are expected.
            Assert.Equal(1, stats["DeltaUpdatedFiles"]);
            Assert.Equal(20, stats["FullDownloadedFiles"]);
            // Byte counts go through `Convert.ToInt64` because the serializer boxes a number as an
            // int or a long depending on its size.
            Assert.True(Convert.ToInt64(stats["BytesReusedLocally"]) > 1000000);
            Assert.True(Convert.ToInt64(stats["BytesDownloaded"]) < 500000);
            Assert.Equal(next, File.ReadAllBytes(Path.Combine(client, "data/court.pak")));
            Assert.Equal("panel 19", File.ReadAllText(Path.Combine(client, "data/ui/panel19.txt")));
            Assert.Equal("volume=5", File.ReadAllText(Path.Combine(client, "user.cfg")));
        }

        [Fact]
        public void L4_LoginStartsTheClientThroughTheHandoff()
        {
            string client = Stand.Client();
            var api = new Api(Stand.Config(client, Stand.Basic));
            string account = Stand.Account(api, "password-4");
            var store = Store();
            var form = Open(api, store);
            Choose(form, "direct");
            // Index 2 is chosen so that the test can later see it saved in the client's display
            // settings.
            Ui.Find<ComboBox>(form, "Resolution").SelectedIndex = 2;
            Login(form, account, "password-4");
            // Start got past the ticket, client and resolution checks to the pipe ACLs that Mono
            // lacks.
            Assert.Contains("not implemented", Ui.Messages.Single());
            // The status reads that update or login did not finish and the client was not started.
            Assert.Equal("更新或登录未完成，客户端未启动。", Ui.Find<Label>(form, "Status").Text);
            SavedLogin saved;
            Assert.True(store.TryLoad(account, out saved));
            // `Assert.Same` holds only if `Load` returns the shared entry from
            // `DisplaySettings.Modes` rather than a copy.
            Assert.Same(DisplaySettings.Modes[2], new DisplaySettings(client, "FreeStyle.exe").Load());
            form.Close();
        }

        [Fact]
        public void L5_WebLinkRedeemsTheCodeAndStarts()
        {
            string client = Stand.Client();
            var config = Stand.Config(client, Stand.Basic);
            string account = Stand.Account(new Api(config), "password-5");
            // The site's issue endpoint returns both a full `Link` and its bare `Code`.
            var issued = Stand.Post("https://launch.example/fsRetro/api/launch/issue", new { Account = account, Password = "password-5" });
            Stand.InBase(config, () =>
            {
                // The hook closes the launcher once it has shown a message and gone idle, which
                // lets `Main` return.
                Ui.Reset(form => { if (form is LauncherForm && Ui.Messages.Count > 0 && Ui.Idle(form)) form.Close(); });
                Assert.Equal(0, Program.Main(new[] { "/web", (string)issued["Link"] }));
                Assert.Contains("not implemented", Ui.Messages.Single());
                // A code can be redeemed only once: redeeming it again must throw with a message
                // saying it was already used.
                var again = Assert.ThrowsAny<InvalidOperationException>(() => Stand.Sync(() => WebProtocol.Redeem((string)issued["Code"])));
                Assert.Contains("已使用", again.Message);

                Ui.Reset();
                // Uppercase letters are outside the code format `WebProtocol.Code` accepts, so the
                // link is refused as invalid before any server is asked.
                Assert.Equal(1, Program.Main(new[] { "/web", "freestyleretro://launch?code=" + new string('A', 64) }));
                Assert.Equal("网页启动链接无效，请回到官网重新点击开始游戏。", Ui.Messages.Single());
            });
        }

        [Fact]
        public void L6_ArgumentsPreselectAccountAndClient()
        {
            // The second client's executable imports `KERNEL32.dll` rather than the HD adapter, so
            // it can't offer resolutions.
            string tw = Stand.Client(), original = Stand.Client("KERNEL32.dll");
            var config = Stand.Config(tw, Stand.Basic);
            // A second profile is added so that `/client:` has a choice between two clients.
            config.Clients = new[] { config.Clients[0], new Profile { Name = "原版", Directory = original, Executable = "FreeStyle.exe" } };
            Stand.InBase(config, () =>
            {
                string account = null;
                bool? resolution = null;
                Ui.Reset(form =>
                {
                    // The hook ignores other forms and waits until the launcher is idle before
                    // reading its controls, then closes it so that `Main` returns.
                    if (!(form is LauncherForm) || !Ui.Idle(form)) return;
                    account = Ui.Find<ComboBox>(form, "Account").Text;
                    resolution = Ui.Find<ComboBox>(form, "Resolution").Enabled;
                    form.Close();
                });
                Assert.Equal(0, Program.Main(new[] { "/account:10001", "/client:original" }));
                Assert.Equal("10001", account);
                // With the second client preselected, the resolution list must be disabled.
                Assert.False(resolution);
                // An unknown client name makes start-up exit with 1.
                Assert.Equal(1, Program.Main(new[] { "/client:beta" }));
            });
        }

        [Fact]
        public void L7_RegisterAppliesTheCodeAndCreatesTheAccount()
        {
            var api = new Api(Stand.Config(Stand.Client(), Stand.Basic));
            var form = Open(api, Store());
            // The seed comes from a new GUID so that each run registers a fresh eight-digit
            // account.
            string qq = new Random(Guid.NewGuid().GetHashCode()).Next(10000000, 99999999).ToString();
            Ui.Tick = f =>
            {
                if (!(f is AccountDialog)) return;
                var box = Ui.Find<TextBox>(f, "RegistrationQQ");
                // On the first tick the QQ box is filled and a registration code applied for;
                // later ticks wait until Submit is enabled, then fill every password box and
                // submit.
                if (box.Text != qq) { box.Text = qq; Ui.Click(f, "ApplyRegistrationCode"); }
                else if (Ui.Find<Button>(f, "SubmitAccount").Enabled)
                {
                    foreach (TextBox secret in f.Controls.OfType<TextBox>().Where(b => b.UseSystemPasswordChar)) secret.Text = "password-7";
                    Ui.Click(f, "SubmitAccount");
                }
            };
            Ui.Click(form, "Register");
            Ui.Until(() => Ui.Messages.Count > 0 && Ui.Idle(form));
            // The status reads that registration succeeded and the user can press Log in and
            // start.
            Assert.Equal("注册成功，点击登录并启动。", Ui.Find<Label>(form, "Status").Text);
            Assert.Equal(qq, Ui.Find<ComboBox>(form, "Account").Text);
            // Logging in through the API with the new account proves that the server created it.
            Assert.Equal(qq, Stand.Sync(() => api.Call("/v1/login", new { Account = qq, Password = "password-7", Transport = "original" })).Account);
            form.Close();
        }

        [Fact]
        public void L8_ChangePasswordUpdatesTheRememberedLogin()
        {
            var api = new Api(Stand.Config(Stand.Client(), Stand.Basic));
            string account = Stand.Account(api, "password-8a");
            var store = Store();
            store.Save(account, "password-8a");
            var form = Open(api, store);
            Ui.Tick = f =>
            {
                if (!(f is AccountDialog)) return;
                // The password boxes are taken in control order: the old password, then the new
                // one and its confirmation.
                TextBox[] secrets = f.Controls.OfType<TextBox>().Where(b => b.UseSystemPasswordChar).ToArray();
                secrets[0].Text = "password-8a";
                secrets[1].Text = secrets[2].Text = "password-8b";
                Ui.Click(f, "SubmitAccount");
            };
            Ui.Click(form, "ChangePassword");
            Ui.Until(() => Ui.Messages.Count > 0 && Ui.Idle(form));
            // The message reads that the password was changed.
            Assert.Equal("密码已修改。", Ui.Messages.Single());
            Assert.Equal("password-8b", Ui.Find<TextBox>(form, "Password").Text);
            SavedLogin saved;
            Assert.True(store.TryLoad(account, out saved));
            Assert.Equal("password-8b", saved.Password);
            Stand.Sync(() => api.Call("/v1/login", new { Account = account, Password = "password-8b", Transport = "original" }));
            form.Close();
        }

        [Fact]
        public void L9_RememberedAccountsFillAndForget()
        {
            var api = new Api(Stand.Config(Stand.Client(), Stand.Basic));
            var store = Store();
            store.Save("10091", "password-91");
            store.Save("10092", "password-92");
            var form = Open(api, store);
            var account = Ui.Find<ComboBox>(form, "Account");
            var password = Ui.Find<TextBox>(form, "Password");
            var remember = Ui.Find<CheckBox>(form, "RememberCredentials");
            // `Items` lists the most recently saved account first, and that account fills the form
            // along with its password.
            Assert.Equal(new object[] { "10092", "10091" }, account.Items.Cast<object>().ToArray());
            Assert.Equal("10092", account.Text);
            Assert.Equal("password-92", password.Text);
            account.Text = "10091";
            // Typing a remembered account fills its stored password.
            Assert.Equal("password-91", password.Text);
            remember.Checked = false;
            // Unticking Remember forgets the current account at once, leaving only `10092` in the
            // store.
            Assert.Equal(new[] { "10092" }, store.LoadAll().Select(l => l.Account).ToArray());
            form.Close();

            var fresh = Store();
            // A bare account in this text file next to the store is offered as the account without
            // a password, so Remember stays unticked.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(fresh.FilePath), "legacy-account-test.txt"), "10093\n");
            form = Open(api, fresh);
            Assert.Equal("10093", Ui.Find<ComboBox>(form, "Account").Text);
            Assert.False(Ui.Find<CheckBox>(form, "RememberCredentials").Checked);
            form.Close();
        }

        [Fact]
        public void L10_NodesAreMeasuredAndTheChoiceSaved()
        {
            var api = new Api(Stand.Config(Stand.Client(), Stand.Basic));
            var store = Store();
            var form = Open(api, store);
            var list = Ui.Find<ComboBox>(form, "Node");
            RouteNode[] nodes = list.Items.Cast<RouteNode>().ToArray();
            // `auto` and `direct` always lead the list, followed by the relays from the config.
            Assert.Equal(new[] { "auto", "direct", "relay-a", "relay-b", "relay-dead" }, nodes.Select(n => n.Id).ToArray());
            Ui.Click(form, "MeasureNodes");
            Ui.Until(() => Ui.Idle(form));
            // The three live nodes show a latency ending in " ms".
            Assert.All(nodes.Skip(1).Take(3), n => Assert.EndsWith(" ms", n.ToString()));
            // The dead relay shows its name followed by a no-response mark.
            Assert.Equal("中转 停  无响应", nodes[4].ToString());
            Choose(form, "relay-b");
            form.Close();
            // A new form on the same store must reselect the node chosen before closing.
            form = Open(api, store);
            Assert.Equal("relay-b", ((RouteNode)Ui.Find<ComboBox>(form, "Node").SelectedItem).Id);
            form.Close();
        }

        [Fact]
        public void L11_RouteFallsBackToDirectAndAutoPicksAnAnsweringNode()
        {
            var config = Stand.Config(Stand.Client(), Stand.Basic);
            var api = new Api(config);
            string account = Stand.Account(api, "password-11");
            var form = Open(api, Store());
            Choose(form, "relay-dead");
            // The chosen relay does not answer, so the login must fall back.
            Login(form, account, "password-11");
            Assert.Equal("direct", ((RouteNode)Ui.Find<ComboBox>(form, "Node").SelectedItem).Id);
            // The API then routes to the direct host, and the form's selection switches to
            // `direct`.
            Assert.Equal("127.0.0.1", api.RouteHost);
            form.Close();

            // With real probes, `Auto` must pick a node that answered and has a latency, without
            // any fallback.
            RouteChoice auto = Stand.Sync(() => NodeRouting.Choose(config, NodeRouting.Nodes(config), NodeRouting.Auto, CancellationToken.None));
            Assert.False(auto.FellBack);
            Assert.NotEqual("relay-dead", auto.Node.Id);
            Assert.True(auto.Node.Milliseconds.HasValue);
        }

        [Fact]
        public void L12_ResolutionIsSavedForTheHdAdapter()
        {
            string client = Stand.Client();
            var form = Open(new Api(Stand.Config(client, Stand.Basic)), Store());
            var resolution = Ui.Find<ComboBox>(form, "Resolution");
            // Enabled because this client's executable imports the HD adapter.
            Assert.True(resolution.Enabled);
            resolution.SelectedIndex = 3;
            // Choosing a resolution saves it right away; the status says it takes effect at the
            // next game start.
            Assert.Equal("分辨率已保存，下次启动游戏生效。", Ui.Find<Label>(form, "Status").Text);
            Assert.Same(DisplaySettings.Modes[3], new DisplaySettings(client, "FreeStyle.exe").Load());
            form.Close();
        }

        [Fact]
        public void L13_GameSettingsAreSavedAndReadBack()
        {
            string client = Stand.Client();
            var form = Open(new Api(Stand.Config(client, Stand.Basic)), Store());
            bool edited = false;
            Ui.Tick = f =>
            {
                // The skill-cycle dialog opens from inside the game-settings dialog; the guard
                // preset is applied and saved.
                if (f is SkillCycleSettingsDialog) { Ui.Click(f, "GuardPreset"); Ui.Click(f, "Save"); }
                else if (f is GameSettingsDialog && !edited)
                {
                    edited = true;
                    Ui.Click(f, "WasdKeys");
                    Ui.Find<CheckBox>(f, "ShowFPS").Checked = false;
                    Ui.Click(f, "SkillCycleSettings");
                    Ui.Click(f, "Save");
                }
            };
            // The click runs the dialogs modally, with `Ui.Tick` driving them, so the status is
            // set by the time it returns.
            Ui.Click(form, "GameSettings");
            Assert.Equal("游戏设置已保存，下次启动游戏生效。", Ui.Find<Label>(form, "Status").Text);
            var settings = new GameSettings(client);
            // The result is checked by reading the client's settings back, not by inspecting the
            // form.
            Assert.Equal(GameKeys.Wasd, settings.LoadKeys());
            Assert.False(settings.ShowFPS);
            Assert.Equal(15, settings.PreviewMask);
            form.Close();
        }

        [Fact]
        public void L14_LauncherUpdateIsDetectedAndTheRestartResumes()
        {
            // The update replaces the launcher's own file, as the test process loaded it.
            string exe = typeof(Api).Assembly.Location;
            // The copy is patched so that the released launcher differs only in its module id.
            byte[] original = File.ReadAllBytes(exe), patched = (byte[])original.Clone();
            byte[] mvid = LauncherRestart.InstalledModuleId(exe).ToByteArray();
            // This finds the first place in the file where the 16 MVID bytes appear; flipping one
            // of those bytes changes the id that `InstalledModuleId` reads.
            int at = Enumerable.Range(0, patched.Length - 16).First(i => Enumerable.Range(0, 16).All(j => patched[i + j] == mvid[j]));
            patched[at] ^= 0xFF;
            string update = Stand.Publish(dir => File.WriteAllBytes(Path.Combine(dir, "FreeStyleCloudLauncher.exe"), patched));
            var config = Stand.Config(".", update);
            Stand.InBase(null, () =>
            {
                try
                {
                    // `Prepare` installs the release, sees that the launcher's own module id has
                    // changed, and throws to require a restart.
                    Assert.Throws<LauncherUpdatedException>(() => Stand.Sync(() => new Api(config).Prepare(config.Clients[0], null, CancellationToken.None)));
                    Assert.True(LauncherRestart.Required());
                }
                finally
                {
                    // The original bytes are put back through `File.Replace` in `finally`, so
                    // later tests load the original launcher even if the asserts fail.
                    File.WriteAllBytes(exe + ".restore", original);
                    File.Replace(exe + ".restore", exe, null);
                }
            });

            // The new process receives the state over the pipe and restores it.
            string client = Stand.Client();
            // The old process saved the resolution when it was chosen.
            new DisplaySettings(client, "FreeStyle.exe").Apply(DisplaySettings.Modes[2]);
            Stand.InBase(Stand.Config(client, Stand.Basic), () =>
            {
                string name = "fs-launcher-" + Guid.NewGuid().ToString("N");
                var state = new LauncherResume { Account = "10014", Password = "password-14", Client = "tw", Node = "relay-b", Resolution = 2, UpdateOnly = true };
                string account = null, password = null, node = null;
                int resolution = -1;
                // The test acts as the old process: it serves one newline-ended JSON
                // `LauncherResume` over an outbound pipe whose name is passed in
                // `/resume-update:`.
                using (var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    Task sending = Task.Run(() =>
                    {
                        pipe.WaitForConnection();
                        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(state) + "\n");
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                    });
                    // The hook records what the restarted form restored, then closes it so that
                    // `Main` returns.
                    Ui.Reset(form =>
                    {
                        if (!(form is LauncherForm) || !Ui.Idle(form)) return;
                        account = Ui.Find<ComboBox>(form, "Account").Text;
                        password = Ui.Find<TextBox>(form, "Password").Text;
                        node = ((RouteNode)Ui.Find<ComboBox>(form, "Node").SelectedItem).Id;
                        resolution = Ui.Find<ComboBox>(form, "Resolution").SelectedIndex;
                        form.Close();
                    });
                    Assert.Equal(0, Program.Main(new[] { "/resume-update:" + name }));
                    // Waiting on the send task ensures the launcher actually connected and read
                    // the state.
                    sending.Wait();
                }
                Assert.Equal(new object[] { "10014", "password-14", "relay-b", 2 }, new object[] { account, password, node, resolution });
            });
        }

        [Fact]
        public void L15_LauncherStartMigratesThePreviousServer()
        {
            var previous = new { Host = "198.51.100.7", Port = 31003, CertificateSHA256 = "f7db012fac5894be6b3cf39d7370a6a2d040b4a6c5a8c788c9560a3ef322f2b6" };
            Stand.InBase(previous, () =>
            {
                Release.WriteClient(Stand.Base, "FSHD.dll");
                Ui.Reset();
                // The argument is refused after start-up, so no server beyond discovery is asked.
                Assert.Equal(1, Program.Main(new[] { "/client:beta" }));
                var migrated = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Stand.Base, "cloud-launcher.json")));
                Assert.Equal("203.0.113.10", migrated["Host"]);
                Assert.Equal(ServerDiscovery.DefaultDiscoveryUrl, migrated["DiscoveryUrl"]);
                // Exactly one backup of the config from before the migration is kept.
                Assert.Single(Directory.GetFiles(Stand.Base, "cloud-launcher.json.before-server-migration-*.bak"));
            });
        }
    }
}
