/*
 * Points a game directory's cloud-launcher.json at a server endpoint read from the embedded
 * ServerEndpoint resource. Endpoint loads and validates that resource. Apply refuses while the
 * game runs from the directory and only changes configs already set to the previous or current
 * host and fingerprint pair. It writes a temporary file and swaps it in with a backup.
 * ApplyIfRecognized returns false rather than throwing for an absent resource or an unrecognized
 * config. Main drives Apply from /check and /apply switches, or interactively with a folder
 * prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;

public static class ServerMigration {
 static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
 public static bool ApplyIfRecognized(string directory) {
  // Only probes for the resource, returning false when it is absent, where Endpoint would throw
  // instead.
  using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("ServerEndpoint"))if(resource==null)return false;
  var endpoint=Endpoint();var configPath=Path.Combine(directory,"cloud-launcher.json");if(!File.Exists(configPath))return false;
  var existing=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath,Encoding.UTF8));if(existing==null||!existing.ContainsKey("Host")||!existing.ContainsKey("CertificateSHA256"))return false;
  string host=Convert.ToString(existing["Host"]);string fingerprint=Convert.ToString(existing["CertificateSHA256"]);
  // Host must match exactly, while the fingerprint comparison ignores case; either the previous
  // pair or the current pair counts.
  bool recognized=(host==(string)endpoint["PreviousHost"]&&string.Equals(fingerprint,(string)endpoint["PreviousCertificateSHA256"],StringComparison.OrdinalIgnoreCase))||(host==(string)endpoint["Host"]&&string.Equals(fingerprint,(string)endpoint["CertificateSHA256"],StringComparison.OrdinalIgnoreCase));if(!recognized)return false;
  // A config that already carries the embedded discovery URL is treated as migrated and skipped.
  // Without a DiscoveryUrl in the endpoint, Apply decides on its own whether anything is out of
  // date.
  object oldDiscovery;if(endpoint.ContainsKey("DiscoveryUrl")&&existing.TryGetValue("DiscoveryUrl",out oldDiscovery)&&Convert.ToString(oldDiscovery)==Convert.ToString(endpoint["DiscoveryUrl"]))return false;
  return Apply(directory);
 }
 static Dictionary<string,object> Endpoint(){
  using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("ServerEndpoint")){
   if(resource==null)throw new InvalidOperationException("Missing migration endpoint.");
   using(var reader=new StreamReader(resource,Encoding.UTF8)){var endpoint=Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
    // Schema must be 1, Host an IPv4 literal, Port exactly 31003, and both fingerprints 64
    // lowercase hex digits. A missing key throws KeyNotFoundException from the dictionary indexer.
    IPAddress parsed;if(Convert.ToInt32(endpoint["Schema"])!=1||!IPAddress.TryParse((string)endpoint["Host"],out parsed)||parsed.AddressFamily!=AddressFamily.InterNetwork||Convert.ToInt32(endpoint["Port"])!=31003||!Regex.IsMatch((string)endpoint["CertificateSHA256"],"^[0-9a-f]{64}$")||!Regex.IsMatch((string)endpoint["PreviousCertificateSHA256"],"^[0-9a-f]{64}$"))throw new InvalidOperationException("Invalid migration endpoint.");
    return endpoint;}}
 }
 public static bool Apply(string directory) {
  // The endpoint is validated before any file is touched, so a bad resource aborts with nothing
  // changed.
  var endpoint=Endpoint();directory=Path.GetFullPath(directory);if(!File.Exists(Path.Combine(directory,"FreeStyle.exe")))throw new InvalidOperationException("请选择包含 FreeStyle.exe 的游戏目录。");
  // Processes whose MainModule cannot be read raise Win32Exception and are skipped. The
  // running-game exception is not a Win32Exception, so it propagates.
  string executable=Path.Combine(directory,"FreeStyle.exe");foreach(Process process in Process.GetProcessesByName("FreeStyle"))using(process){try{if(String.Equals(process.MainModule.FileName,executable,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("请先关闭这个目录的游戏，再更新连接设置。");}catch(Win32Exception){}}
  // These bytes are the snapshot compared against just before the swap, to detect edits made
  // meanwhile.
  string configPath=Path.Combine(directory,"cloud-launcher.json");bool exists=File.Exists(configPath);byte[] original=exists?File.ReadAllBytes(configPath):null;
  Dictionary<string,object> config;
  if(exists){config=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath,Encoding.UTF8));if(config==null||!config.ContainsKey("Host")||!config.ContainsKey("CertificateSHA256"))throw new InvalidOperationException("现有登录器配置不完整，未作修改。");
   string currentHost=Convert.ToString(config["Host"]);string currentFingerprint=Convert.ToString(config["CertificateSHA256"]);bool previous=currentHost==(string)endpoint["PreviousHost"]&&string.Equals(currentFingerprint,(string)endpoint["PreviousCertificateSHA256"],StringComparison.OrdinalIgnoreCase);bool recommended=currentHost==(string)endpoint["Host"]&&string.Equals(currentFingerprint,(string)endpoint["CertificateSHA256"],StringComparison.OrdinalIgnoreCase);if(!previous&&!recommended)throw new InvalidOperationException("此目录指向其他服务器，未修改连接设置。");
   // Already current means the recommended pair, port 31003 (an absent Port is the launcher's
   // default 31003) and a matching or absent discovery URL; in that case nothing is written and
   // the method returns false.
   object oldDiscovery,port;bool discoveryUnchanged=!endpoint.ContainsKey("DiscoveryUrl")||(config.TryGetValue("DiscoveryUrl",out oldDiscovery)&&Convert.ToString(oldDiscovery)==Convert.ToString(endpoint["DiscoveryUrl"]));if(recommended&&(!config.TryGetValue("Port",out port)||Convert.ToInt32(port)==31003)&&discoveryUnchanged)return false;}
  else{config=new Dictionary<string,object>();config["Clients"]=new object[]{new{Name="怀旧服",Directory=".",Executable="FreeStyle.exe",Handoff=true}};}
  // Only these keys are overwritten; Clients and any other existing entries are kept.
  config["Host"]=endpoint["Host"];config["Port"]=endpoint["Port"];config["CertificateSHA256"]=endpoint["CertificateSHA256"];
  // The discovery URL must equal the single hard-coded origin, or nothing is written.
  if(endpoint.ContainsKey("DiscoveryUrl")){if(Convert.ToString(endpoint["DiscoveryUrl"])!="https://launch.example/FreeStyleRetro/server.json")throw new InvalidOperationException("Invalid fixed discovery origin.");config["DiscoveryUrl"]=endpoint["DiscoveryUrl"];}
  // The file sits beside the config so Replace or Move stays on one volume, and the GUID keeps
  // concurrent runs from colliding.
  string temporaryPath=configPath+".migration-"+Guid.NewGuid().ToString("N")+".tmp";
  // CreateNew fails if the name already exists, and Flush(true) forces the data to disk before the
  // swap.
  try{using(var stream=new FileStream(temporaryPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] bytes=new UTF8Encoding(true).GetBytes(Json.Serialize(config));stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
   // File.Replace keeps the previous config as a .bak named with local time down to milliseconds.
   // The temporary file is consumed on success, so the finally clause only removes it after a
   // failure.
   if(exists){if(Convert.ToBase64String(File.ReadAllBytes(configPath))!=Convert.ToBase64String(original))throw new IOException("登录器配置刚刚发生变化，请重试。");File.Replace(temporaryPath,configPath,configPath+".before-server-migration-"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".bak");}
   else File.Move(temporaryPath,configPath);
   return true;
  }finally{if(File.Exists(temporaryPath))File.Delete(temporaryPath);}
 }
 /// <summary>
 /// Search order: this program's own folder, then InstallPath under HKCU Software\FreeStyleRetro,
 /// then FreeStyleRetro under LocalApplicationData. Returns null when none holds FreeStyle.exe.
 /// </summary>
 static string FindDirectory(){
  string local=AppDomain.CurrentDomain.BaseDirectory;
  if(File.Exists(Path.Combine(local,"FreeStyle.exe")))return local;
  using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\FreeStyleRetro")){string registered=key==null?null:key.GetValue("InstallPath") as string;if(registered!=null&&File.Exists(Path.Combine(registered,"FreeStyle.exe")))return registered;}
  string appData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FreeStyleRetro");if(File.Exists(Path.Combine(appData,"FreeStyle.exe")))return appData;return null;
 }
 [STAThread]
 public static int Main(string[] args) {
  // With any arguments, error dialogs are suppressed and only the exit code reports failure.
  bool quiet=args.Length!=0;
  try{
   // /check only loads and validates the embedded endpoint: exit 0 when valid, 1 through the catch
   // otherwise.
   if(args.Length==1&&args[0]=="/check"){Endpoint();return 0;}
   // Exit code 0 covers both a write and Apply returning false because the config was already
   // current.
   if(args.Length==2&&args[0]=="/apply"){Apply(args[1]);return 0;}
   // Unknown argument shapes exit 2 without touching anything.
   if(args.Length!=0)return 2;
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   string directory=FindDirectory();
   // Cancelling the folder prompt exits 1 without a message.
   if(directory==null){using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="选择怀旧服游戏目录（包含 FreeStyle.exe）"}){
    if(dialog.ShowDialog()!=DialogResult.OK)return 1;directory=dialog.SelectedPath;}}
   Apply(directory);
   // Apply's result is ignored, so this message also appears when nothing needed changing.
   MessageBox.Show("已更新服务器连接设置。\n请打开云服登录器，等待客户端自动更新后登录。","FreeStyle Retro 服务器迁移",MessageBoxButtons.OK,MessageBoxIcon.Information);
   return 0;
  }catch(Exception error){if(!quiet)MessageBox.Show(error.Message,"服务器迁移未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
 }
}
