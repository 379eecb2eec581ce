using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FreeStyle.Launcher;
using Xunit;

// The forms and the stand-ins' shared state need one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeStyle.Tests
{
    /// <summary>
    /// The stand-ins that stubs/start.sh runs, and the places the tests lay out clients and
    /// releases.
    /// </summary>
    static class Stand
    {
        public static readonly string Root = FindRoot();
        public static readonly string Pin = File.ReadAllText(Path.Combine(Root, "stubs/out/tls/pin")).Trim();
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Releases = Path.Combine(Root, "stubs/out/www/cloud-update/-/releases/download");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fs-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A client folder holding the stand-in FreeStyle.exe and FSHD.dll.
        /// </summary>
        public static string Client(string import = "FSHD.dll")
        {
            string dir = Temp();
            Release.WriteClient(dir, import);
            return dir;
        }

        /// <summary>
        /// Publishes the files that fill writes into a fresh folder, and returns its update URL.
        /// </summary>
        public static string Publish(Action<string> fill, params string[] seeds)
        {
            string source = Temp(), name = Guid.NewGuid().ToString("N");
            fill(source);
            Release.Publish(source, Path.Combine(Releases, name), "v-" + name.Substring(0, 8), seeds);
            return "https://updates.example/cloud-update/-/releases/download/" + name + "/";
        }

        static string basic;
        /// <summary>
        /// A release of the client stand-in alone, so a client made by Client() is already current.
        /// </summary>
        public static string Basic { get { return basic ?? (basic = Publish(dir => Release.WriteClient(dir, "FSHD.dll"))); } }

        public static RouteNode[] Relays()
        {
            return new[]
            {
                new RouteNode { Id = "relay-a", Name = "中转 A", Host = "127.0.0.2", UdpEnabled = true },
                new RouteNode { Id = "relay-b", Name = "中转 B", Host = "127.0.0.3" },
                new RouteNode { Id = "relay-dead", Name = "中转 停", Host = "127.0.0.4" }
            };
        }

        public static Configuration Config(string client, string updateUrl)
        {
            return new Configuration
            {
                Host = "127.0.0.1", Port = 31003, CertificateSHA256 = Pin, UpdateUrl = updateUrl, Nodes = Relays(),
                Clients = new[] { new Profile { Name = "怀旧服", Directory = client, Executable = "FreeStyle.exe", Handoff = true } }
            };
        }

        public static void WriteConfig(string dir, object config)
        {
            File.WriteAllText(Path.Combine(dir, "cloud-launcher.json"), new JavaScriptSerializer().Serialize(config), Encoding.UTF8);
        }

        /// <summary>
        /// Runs body with config as the cloud-launcher.json beside the launcher assembly, where
        /// Program.Main and ServerMigration look, and clears what it left there afterwards.
        /// </summary>
        public static void InBase(object config, Action body)
        {
            if (config != null) WriteConfig(Base, config);
            try { body(); }
            finally
            {
                foreach (string file in Directory.GetFiles(Base, "cloud-launcher.json*").Concat(new[] { "FreeStyle.exe", "FSHD.dll" }.Select(f => Path.Combine(Base, f))))
                    File.Delete(file);
                if (Directory.Exists(Path.Combine(Base, "_update"))) Directory.Delete(Path.Combine(Base, "_update"), true);
            }
        }

        /// <summary>
        /// Runs a built program as a user does, and returns its exit code, output and errors.
        /// </summary>
        public static Tuple<int, string, string> Run(string exe, string dir, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(exe); }
                return Tuple.Create(process.ExitCode, output.Result, error);
            }
        }

        /// <summary>
        /// A copy of the built launcher in dir, as the release side ships it.
        /// </summary>
        public static string Launcher(string dir)
        {
            foreach (string name in new[] { "FreeStyleCloudLauncher.exe", "FreeStyleCloudLauncher.exe.config" })
                File.Copy(Path.Combine(Root, "src/bin/Release", name), Path.Combine(dir, name), true);
            return Path.Combine(dir, "FreeStyleCloudLauncher.exe");
        }

        public static Dictionary<string, object> Post(string url, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.Encoding = Encoding.UTF8;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.UploadString(url, new JavaScriptSerializer().Serialize(body)));
            }
        }

        /// <summary>
        /// A new account, registered the way the register dialog does it.
        /// </summary>
        public static string Account(Api api, string password)
        {
            string qq = new Random(Guid.NewGuid().GetHashCode()).Next(10000000, 99999999).ToString();
            var code = Sync(() => RegistrationCodeClient.Apply(qq));
            Sync(() => api.Call("/v1/register", new { Account = qq, Password = password, QQ = qq, RegistrationCode = code.Code }));
            return qq;
        }

        /// <summary>
        /// Waits for the program's async code away from the forms' context, which only a pumping
        /// thread would serve.
        /// </summary>
        public static T Sync<T>(Func<System.Threading.Tasks.Task<T>> call)
        {
            return System.Threading.Tasks.Task.Run(call).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Drives forms on the test thread: pumps messages, closes message boxes and keeps their text,
    /// and lets a test act on each open dialog through Tick.
    /// </summary>
    static class Ui
    {
        public static readonly List<string> Messages = new List<string>();
        public static Action<Form> Tick;
        static readonly HashSet<Form> Pending = new HashSet<Form>();
        static readonly FieldInfo MessageText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        static System.Windows.Forms.Timer timer;

        /// <summary>
        /// Starts over on the current thread, with no synchronization context, as Program.Main
        /// starts; the first form made installs the Windows Forms one.
        /// </summary>
        public static void Reset(Action<Form> tick = null)
        {
            Messages.Clear();
            Pending.Clear();
            Tick = tick;
            if (timer != null) timer.Dispose();
            SynchronizationContext.SetSynchronizationContext(null);
            timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (MessageText.DeclaringType.IsInstanceOfType(form)) { Messages.Add((string)MessageText.GetValue(form)); form.Close(); }
                    // Run later, not inside this tick, so that a dialog the action opens still gets
                    // ticks of its own.
                    else if (Tick != null && Pending.Add(form)) form.BeginInvoke((Action)(() => { Pending.Remove(form); if (Tick != null && !form.IsDisposed) Tick(form); }));
                }
            };
            timer.Start();
        }

        public static void Until(Func<bool> done, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("界面未在限时内完成。消息：" + string.Join(" | ", Messages));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        public static void Click(Control root, string name)
        {
            Find<Button>(root, name).PerformClick();
        }

        /// <summary>
        /// Idle means the login button is enabled again: every operation ends with Busy(false).
        /// </summary>
        public static bool Idle(Form form)
        {
            return Find<Button>(form, "Login").Enabled;
        }
    }
}
