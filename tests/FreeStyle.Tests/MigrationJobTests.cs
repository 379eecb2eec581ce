/*
 * Runs the server-migration tool on throwaway client folders and checks what it leaves behind.
 * Each test first writes the older endpoint (Previous) as cloud-launcher.json. It then runs the
 * tool, either as a separate process through Stand.Run or in-process through ServerMigration.Main.
 * Finally it reads the migrated Host back with the Host helper. The expected new host and the
 * backup-file pattern tie these tests to the tool's embedded endpoint and its backup naming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace FreeStyle.Tests
{
    /// <summary>
    /// One test a migration-tool job, through the built FreeStyleServerMigration.exe or, where it
    /// shows a dialog, through the same ServerMigration.Main compiled into the launcher.
    /// </summary>
    public class MigrationJobTests
    {
        /// <summary>
        /// Config the tool must treat as the old server; tests write it with Stand.WriteConfig, and
        /// M3 also passes it to Stand.InBase.
        /// </summary>
        internal static readonly object Previous = new { Host = "198.51.100.7", Port = 31003, CertificateSHA256 = "f7db012fac5894be6b3cf39d7370a6a2d040b4a6c5a8c788c9560a3ef322f2b6" };
        static readonly string Tool = Path.Combine(Stand.Root, "migration/bin/Release/FreeStyleServerMigration.exe");

        internal static string Host(string dir)
        {
            // Only the Host key is read: a missing key throws KeyNotFoundException and a
            // non-string value fails the cast.
            return (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "cloud-launcher.json")))["Host"];
        }

        [Fact]
        public void M1_CheckValidatesTheEmbeddedEndpoint()
        {
            // The working folder is an empty temp directory, so a zero result depends only on what
            // the tool carries itself.
            Assert.Equal(0, Stand.Run(Tool, Stand.Temp(), "/check").Item1);
        }

        [Fact]
        public void M2_ApplyMigratesThatFolder()
        {
            string client = Stand.Client();
            Stand.WriteConfig(client, Previous);
            Assert.Equal(0, Stand.Run(Tool, client, "/apply", client).Item1);
            Assert.Equal("203.0.113.10", Host(client));
            // Exactly one backup shows the old config was copied aside once before being
            // rewritten.
            Assert.Single(Directory.GetFiles(client, "cloud-launcher.json.before-server-migration-*.bak"));
            // A folder with no cloud-launcher.json must give 1, not 0.
            Assert.Equal(1, Stand.Run(Tool, client, "/apply", Stand.Temp()).Item1);

            // A current config without Port takes the launcher's default 31003 and is left alone.
            var current = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(client, "cloud-launcher.json")));
            current.Remove("Port");
            Stand.WriteConfig(client, current);
            // A config already on the new host, even without Port, must still give 0.
            Assert.Equal(0, Stand.Run(Tool, client, "/apply", client).Item1);
            // The backup count staying at one shows this second run wrote nothing.
            Assert.Single(Directory.GetFiles(client, "cloud-launcher.json.before-server-migration-*.bak"));
        }

        [Fact]
        public void M3_NoArgumentFindsTheClientFolderAndConfirms()
        {
            Stand.InBase(Previous, () =>
            {
                Release.WriteClient(Stand.Base, "FSHD.dll");
                Ui.Reset();
                Assert.Equal(0, ServerMigration.Main(new string[0]));
                Assert.Equal("203.0.113.10", Host(Stand.Base));
                Assert.StartsWith("已更新服务器连接设置。", Ui.Messages[0]);
            });

            // With no client beside the tool, the registered install path is next.
            string client = Stand.Client();
            Stand.WriteConfig(client, Previous);
            // DeleteSubKeyTree in the finally block removes the whole key, so later tests never
            // find this install path.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\FreeStyleRetro")) key.SetValue("InstallPath", client);
            try
            {
                Ui.Reset();
                Assert.Equal(0, ServerMigration.Main(new string[0]));
                Assert.Equal("203.0.113.10", Host(client));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\FreeStyleRetro"); }
        }
    }
}
