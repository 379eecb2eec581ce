/*
 * Launches a game client and hands it one tab-separated login line over a fresh named pipe, rather
 * than on its command line. StartAsync checks the line and transport mode, creates the pipe,
 * starts the process with the pipe name as its argument and routing values in its environment,
 * then awaits Transfer. Transfer races each pipe stage (connect, write, drain) against the process
 * exiting and one shared timeout, and maps the winner to a HandoffResult. Line builds that payload
 * and returns null when any field fails its check.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace FreeStyle.Launcher {
internal static class NativeHandoff {
 internal static byte[] Line(string account,int index,string host,int port,string ticket){
  IPAddress address;
  // Account must be 5–12 digits with no leading zero, or a letter plus 2–13 alphanumerics; index
  // positive; host a dotted IPv4 string that survives the ToString round-trip unchanged; port
  // 1–65535; ticket exactly 32 hex digits.
  if(!Regex.IsMatch(account??"",@"\A(?:[1-9][0-9]{4,11}|[a-zA-Z][a-zA-Z0-9]{2,13})\z")||index<=0||!IPAddress.TryParse(host,out address)||address.AddressFamily!=AddressFamily.InterNetwork||address.ToString()!=host||port<1||port>65535||!Regex.IsMatch(ticket??"",@"\A[0-9a-fA-F]{32}\z"))return null;
  return Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture,"v1\t{0}\t{1}\t{2}\t{3}\t{4}\n",account,index,host,port,ticket));
 }
 /// <summary>
 /// Sixteen random bytes become 32 lowercase hex characters after the prefix, giving each launch
 /// its own pipe name.
 /// </summary>
 internal static string NewPipeName(){byte[] b=new byte[16];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return "fs2026-"+BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
 internal static NamedPipeServerStream CreatePipe(string name) {
  var security=new PipeSecurity();
  using(var identity=WindowsIdentity.GetCurrent())security.AddAccessRule(new PipeAccessRule(identity.User,PipeAccessRights.ReadWrite,AccessControlType.Allow));
  // Grants the current user read/write and denies network logons, so remote clients cannot open
  // the pipe.
  security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));
  // One instance, outbound only, asynchronous so BeginWaitForConnection can be wrapped as a task
  // in Transfer.
  return new NamedPipeServerStream(name,PipeDirection.Out,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,0,0,security);
 }
 /// <summary>
 /// Reads the exception of a faulted task that lost a WhenAny race, so its failure counts as
 /// observed.
 /// </summary>
 static void Observe(Task task){task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously);}
 internal static async Task<HandoffResult> Transfer(NamedPipeServerStream pipe,byte[] line,Task exited,TimeSpan timeout){
  // One delay serves all three stages, so the timeout bounds the whole handoff, not each step.
  Task timeoutTask=Task.Delay(timeout);
  var connectResult=Task.Factory.FromAsync(pipe.BeginWaitForConnection,pipe.EndWaitForConnection,null);Observe(connectResult);
  Task first=await Task.WhenAny(connectResult,exited,timeoutTask).ConfigureAwait(false);
  if(first!=connectResult)return first==exited?HandoffResult.GameExited:HandoffResult.TimedOut;
  await connectResult.ConfigureAwait(false);
  var writeTask=pipe.WriteAsync(line,0,line.Length);Observe(writeTask);Task firstWrite=await Task.WhenAny(writeTask,exited,timeoutTask).ConfigureAwait(false);
  if(firstWrite!=writeTask)return firstWrite==exited?HandoffResult.GameExited:HandoffResult.TimedOut;
  await writeTask.ConfigureAwait(false);
  Task drain=Task.Run(pipe.WaitForPipeDrain);Observe(drain);Task firstDrain=await Task.WhenAny(drain,exited,timeoutTask).ConfigureAwait(false);
  if(firstDrain!=drain)return firstDrain==exited?HandoffResult.GameExited:HandoffResult.TimedOut;
  bool peerClosed=false;
  // An IOException while draining is taken as the client closing its end; a one-second wait then
  // tells a client that exited apart from one that simply closed.
  try{await drain.ConfigureAwait(false);}catch(IOException){peerClosed=true;}
  if(!peerClosed)return HandoffResult.Done;
  await Task.WhenAny(exited,Task.Delay(1000)).ConfigureAwait(false);
  return exited.IsCompleted?HandoffResult.GameExited:HandoffResult.Done;
 }
 static string ExtractHost(byte[] line){
  if(line==null)return null;
  string text=Encoding.ASCII.GetString(line).TrimEnd('\r','\n');
  string[] fields=text.Split('\t');IPAddress address;
  // Needs at least four fields and field 3 as a canonical, non-zero IPv4 address; otherwise null.
  return fields.Length>=4&&IPAddress.TryParse(fields[3],out address)&&address.AddressFamily==AddressFamily.InterNetwork&&address.ToString()==fields[3]&&fields[3]!="0.0.0.0"?fields[3]:null;
 }
 internal static void RouteEnvironment(ProcessStartInfo start,string origin,string node,string serverIp=null,bool routeUdp=false){
  // Clears inherited values first so the launcher's own environment cannot pass stale routing to
  // the child.
  start.EnvironmentVariables.Remove("FS_ROUTE_ORIGIN");start.EnvironmentVariables.Remove("FS_ROUTE_NODE");start.EnvironmentVariables.Remove("FS_ROUTE_UDP");start.EnvironmentVariables.Remove("FS_SERVER_IP");
  IPAddress address;
  if(!string.IsNullOrEmpty(serverIp)&&IPAddress.TryParse(serverIp,out address)&&address.AddressFamily==AddressFamily.InterNetwork&&address.ToString()==serverIp&&serverIp!="0.0.0.0")start.EnvironmentVariables["FS_SERVER_IP"]=serverIp;
  if(origin==null&&node==null)return;
  // Once either is given, origin must equal the official host and node must be a canonical
  // non-zero IPv4 address.
  if(origin!=ServerDiscovery.OfficialHost||!IPAddress.TryParse(node,out address)||address.AddressFamily!=AddressFamily.InterNetwork||address.ToString()!=node||node=="0.0.0.0")throw new InvalidDataException("客户端节点配置无效。");
  start.EnvironmentVariables["FS_ROUTE_ORIGIN"]=origin;start.EnvironmentVariables["FS_ROUTE_NODE"]=node;if(routeUdp)start.EnvironmentVariables["FS_ROUTE_UDP"]="1";
 }
 internal static async Task<HandoffResult> StartAsync(string executable,byte[] line,string roomTransport=null,string origin=null,string node=null,string serverIp=null,bool routeUdp=false) {
  // Accepts payloads of 1 to 256 bytes only.
  if(line==null||line.Length<1||line.Length>256)throw new InvalidDataException("客户端启动资料无效。");
  if(roomTransport!=null&&roomTransport!="udp"&&roomTransport!="tcp"&&roomTransport!="original")throw new InvalidDataException("客户端网络模式无效。");
  string pipeName=NewPipeName();using(NamedPipeServerStream pipe=CreatePipe(pipeName)){using(Process process=new Process()){var exited=new TaskCompletionSource<bool>();
  process.StartInfo=new ProcessStartInfo(executable,"/pipe:"+pipeName)
    {WorkingDirectory=Path.GetDirectoryName(executable),UseShellExecute=false};
  // The server address falls back from serverIp to origin to the host inside the line;
  // RouteEnvironment drops it unless it is canonical IPv4.
  RouteEnvironment(process.StartInfo,origin,node,serverIp??origin??ExtractHost(line),routeUdp);
  if(roomTransport!=null)process.StartInfo.EnvironmentVariables["FS_ROOM_TRANSPORT"]=roomTransport;
  // Subscribing before Start lets an immediate exit still complete the task.
  process.EnableRaisingEvents=true;process.Exited+=(s,e)=>exited.TrySetResult(true);
  if(!process.Start())throw new IOException("无法启动客户端。");
  try{return await Transfer(pipe,line,exited.Task,TimeSpan.FromSeconds(30)).ConfigureAwait(false);}
  catch(IOException){if(exited.Task.IsCompleted)return HandoffResult.GameExited;throw;}}}
 }
}
}
