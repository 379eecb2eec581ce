using System; using System.IO.Pipes; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using Xunit;
public class Probe {
 [Fact] public void Pipes() {
  var name = "fs-launcher-" + Guid.NewGuid().ToString("N");
  using (var server = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
   var t = Task.Run(() => FreeStyle.Launcher.LauncherRestart.Receive(name).GetAwaiter().GetResult());
   server.WaitForConnection(); var b = System.Text.Encoding.UTF8.GetBytes("{\"Account\":\"10001\",\"Node\":\"direct\"}\n"); server.Write(b, 0, b.Length); server.Flush();
   Assert.Equal("10001", t.Result.Account);
  } }
 [Fact] public void Ctx() { var f = new Form(); Assert.NotNull(SynchronizationContext.Current); Assert.Equal("WindowsFormsSynchronizationContext", SynchronizationContext.Current.GetType().Name); f.Dispose(); }
}
