/*
 * Entry point that loads the launcher configuration, resolves servers, picks a start mode from the
 * command line and returns 0 on success or 1 on any exception. Configuration comes from
 * cloud-launcher.json beside the executable when present, falling back to defaults for a null
 * result or an empty client list. Argument forms are checked in order: resume after update,
 * /check, /update-only, /web, then /account and /client switches for a normal interactive start.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FreeStyle.Update;

namespace FreeStyle.Launcher
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms windows and message boxes need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Runs before the configuration file is read; an exception here ends startup
                // through the catch below.
                ServerMigration.ApplyIfRecognized(AppDomain.CurrentDomain.BaseDirectory);
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-launcher.json");
                Configuration configuration;
                if (File.Exists(path))
                {
                    configuration = new JavaScriptSerializer().Deserialize<Configuration>(File.ReadAllText(path, Encoding.UTF8));
                    if (configuration == null) configuration = ServerDiscovery.CreateDefaultConfiguration();
                    // A file that parses but lists no clients gets the default client list while
                    // keeping its other settings.
                    if (configuration.Clients == null || configuration.Clients.Length == 0) configuration.Clients = ServerDiscovery.CreateDefaultConfiguration().Clients;
                }
                else configuration = ServerDiscovery.CreateDefaultConfiguration();
                ServerDiscovery.Resolve(configuration);
                Api api = new Api(configuration);
                if (args.Length == 1 && args[0].StartsWith("/resume-update:", StringComparison.Ordinal))
                {
                    // Substring(15) strips the 15-character "/resume-update:" prefix; Main is
                    // synchronous, so the task is waited on directly.
                    LauncherResume resume = LauncherRestart.Receive(args[0].Substring(15)).GetAwaiter().GetResult();
                    // The catch shows a message box only for no arguments or /web, so this failure
                    // is reported only by exit code 1.
                    if (resume == null) throw new InvalidOperationException("登录器重启资料无效。");
                    LauncherForm form = new LauncherForm(api, resume.Account, resume.Client, resume.WebCode);
                    form.RestoreAfterUpdate(resume);
                    Application.Run(form);
                    return 0;
                }
                // Only probes the status endpoint; a failure prints to standard error and returns
                // 1.
                if (args.Length == 1 && args[0] == "/check") { api.Call("/v1/status", null).GetAwaiter().GetResult(); return 0; }
                if (args.Length == 1 && args[0] == "/update-only")
                {
                    // Selects a profile with no preferred client and writes the update stats to
                    // standard output as JSON.
                    Profile profile = LauncherForm.SelectProfile(configuration, null);
                    UpdateStats stats = api.Prepare(profile, null, CancellationToken.None).GetAwaiter().GetResult();
                    Console.WriteLine(new JavaScriptSerializer().Serialize(stats));
                    return 0;
                }
                if (args.Length == 2 && args[0] == "/web")
                {
                    string webCode = WebProtocol.Code(args[1]);
                    if (configuration.Clients == null || configuration.Clients.Length == 0) throw new InvalidOperationException("请把网页启动支持安装到客户端目录。");
                    Application.Run(new LauncherForm(api, null, null, webCode));
                    return 0;
                }
                string account = null;
                string client = null;
                // Later switches overwrite earlier ones, and any unrecognised argument aborts
                // startup.
                foreach (string argument in args)
                {
                    // Accepts a 5 to 12 digit number without a leading zero, or a letter followed
                    // by 2 to 13 letters or digits; e.g. /account:abc is kept while /account:ab
                    // throws.
                    if (argument.StartsWith("/account:", StringComparison.Ordinal) && Regex.IsMatch(argument.Substring(9), @"\A(?:[1-9][0-9]{4,11}|[a-zA-Z][a-zA-Z0-9]{2,13})\z")) account = argument.Substring(9);
                    else if (argument == "/client:tw") client = "tw";
                    else if (argument == "/client:original") client = "original";
                    else throw new InvalidOperationException("登录器启动参数无效。");
                }
                Application.Run(new LauncherForm(api, account, client));
                return 0;
            }
            catch (Exception error)
            {
                if (args.Length == 1 && (args[0] == "/check" || args[0] == "/update-only")) Console.Error.WriteLine(error.Message);
                else if (args.Length == 0 || (args.Length > 0 && args[0] == "/web")) MessageBox.Show(error.Message, "FreeStyleRetro 启动未完成");
                return 1;
            }
        }
    }
}
