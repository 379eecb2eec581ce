/*
 * Builds the route nodes a launcher can connect through, times each one with a certificate-pinned
 * TLS status request, picks a node from the user's selection, and stores that selection in a small
 * file. Nodes always starts with the automatic entry and the direct entry, then adds accelerator
 * nodes only for the official host on port 31003. Probe caps ProbeCore at 3.5 seconds. Measure
 * runs probes concurrently and writes Milliseconds and Tested onto the shared node objects, and
 * Choose ranks nodes by those values. Load and Save round-trip the chosen Id, and Load falls back
 * to Auto.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FreeStyle.Launcher
{
    public static class NodeRouting
    {
        /// <summary>
        /// Reserved Ids: ValidateNodes rejects configured nodes that reuse this or Auto, so the
        /// list from Nodes holds exactly one direct entry, which Choose's Single lookup needs.
        /// </summary>
        public const string Direct = "direct";
        public const string Auto = "auto";
        public static RouteNode[] Nodes(Configuration config)
        {
            var nodes = new List<RouteNode>();
            nodes.Add(new RouteNode { Id = Auto, Name = "自动选择（含直连）", Automatic = true });
            nodes.Add(new RouteNode { Id = Direct, Name = "广州直连", Host = config.Host });
            // Comparing with != false lets a null (unset) flag count as enabled, so only an
            // explicit false turns accelerators off.
            if (config.AccelerationEnabled != false && config.Host == ServerDiscovery.OfficialHost && config.Port == 31003)
            {
                // Configured nodes replace the built-in list entirely rather than extending it.
                RouteNode[] accelerators = config.Nodes ?? new[]
                {
                    new RouteNode { Id = "ga-beijing", Name = "北京加速", Host = "203.0.113.11", UdpEnabled = true },
                    new RouteNode { Id = "ga-shanghai", Name = "上海加速", Host = "203.0.113.12", UdpEnabled = true },
                    new RouteNode { Id = "ga-chengdu", Name = "成都加速", Host = "203.0.113.13", UdpEnabled = true },
                    new RouteNode { Id = "ga-guangzhou", Name = "广州加速", Host = "203.0.113.14", UdpEnabled = true }
                };
                ValidateNodes(accelerators);
                foreach (var node in accelerators)
                {
                    // An accelerator whose address equals the configured host would duplicate the
                    // direct route, so it is skipped.
                    if (node.Host == config.Host)
                    {
                        continue;
                    }
                    // Fresh copies mean Measure's writes to Milliseconds and Tested never touch
                    // the objects held in config.
                    nodes.Add(new RouteNode { Id = node.Id, Name = node.Name, Host = node.Host, UdpEnabled = node.UdpEnabled });
                }
            }
            return nodes.ToArray();
        }
        internal static bool IPv4(string host)
        {
            IPAddress parsed;
            return IPAddress.TryParse(host, out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork
                && parsed.ToString() == host && host != "0.0.0.0";
        }
        internal static void ValidateNodes(RouteNode[] nodes)
        {
            // Nodes never passes null here because it substitutes the built-in list first.
            if (nodes == null)
            {
                return;
            }
            if (nodes.Length > 12)
            {
                throw new InvalidDataException("节点列表过长。");
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in nodes)
            {
                // The Id must be 1 to 24 characters, start with a lowercase letter, contain only
                // lowercase letters, digits or hyphens, be unreserved and be unique (ordinal). The
                // Name must be non-blank, at most 24 characters and free of control characters.
                // The Host must pass IPv4. The first bad entry throws, so it rejects the whole
                // list.
                if (node == null || !Regex.IsMatch(node.Id ?? "", @"\A[a-z][a-z0-9-]{0,23}\z")
                    || node.Id == Auto || node.Id == Direct || !ids.Add(node.Id)
                    || string.IsNullOrWhiteSpace(node.Name) || node.Name.Length > 24
                    || node.Name.Any(char.IsControl) || !IPv4(node.Host))
                {
                    throw new InvalidDataException("节点配置无效。");
                }
            }
        }
        /// <summary>
        /// Headers are read one byte at a time so no body byte is consumed before Content-Length is
        /// known. Reading stops at the CRLFCRLF terminator or at 8192 bytes.
        /// </summary>
        private static async Task<byte[]> ReadResponse(SslStream stream, CancellationToken cancellation)
        {
            var headers = new List<byte>();
            var one = new byte[1];
            while (headers.Count < 8192 &&
                !(headers.Count >= 4 &&
                  headers[headers.Count - 4] == 13 && headers[headers.Count - 3] == 10 &&
                  headers[headers.Count - 2] == 13 && headers[headers.Count - 1] == 10))
            {
                if (await stream.ReadAsync(one, 0, 1, cancellation).ConfigureAwait(false) != 1)
                {
                    throw new IOException("节点回复中断。");
                }
                headers.Add(one[0]);
            }
            string[] lines = Encoding.ASCII.GetString(headers.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Reaching the 8192-byte cap means the terminator was never seen, so this also counts
            // as invalid. The status line must begin exactly "HTTP/1.1 200 ".
            if (headers.Count >= 8192 || !lines[0].StartsWith("HTTP/1.1 200 ", StringComparison.Ordinal))
            {
                throw new IOException("节点回复无效。");
            }
            // The response needs exactly one Content-Length from 1 to 8192, and chunked transfer
            // is refused. A missing header leaves -1, which fails at the check below.
            // Substring(15) skips the 15-character "Content-Length:" prefix.
            int length = -1;
            foreach (string line in lines.Skip(1))
            {
                if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("节点回复格式无效。");
                }
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    int parsed;
                    if (length != -1 || !int.TryParse(line.Substring(15).Trim(), out parsed) || parsed < 1 || parsed > 8192)
                    {
                        throw new IOException("节点回复过长。");
                    }
                    length = parsed;
                }
            }
            if (length < 1)
            {
                throw new IOException("节点回复无效。");
            }
            var body = new byte[length];
            // ReadAsync may return fewer bytes than requested, so this loops. A zero-byte read
            // means the peer closed early.
            for (int read = 0; read < length; )
            {
                int count = await stream.ReadAsync(body, read, length - read, cancellation).ConfigureAwait(false);
                if (count == 0)
                {
                    throw new IOException("节点回复中断。");
                }
                read += count;
            }
            return body;
        }
        /// <summary>
        /// Returns the round-trip milliseconds, or null for the automatic entry, a non-IPv4 host, a
        /// failed probe or a timeout. The linked source lets the timeout cancel ProbeCore without
        /// cancelling the caller's token.
        /// </summary>
        public static async Task<long?> Probe(Configuration config, RouteNode node, CancellationToken cancellation)
        {
            if (node.Automatic || !IPv4(node.Host))
            {
                return null;
            }
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (var tcp = new TcpClient())
            {
                var operation = ProbeCore(config, node, tcp, linked.Token);
                // The delay uses the caller's token, so caller cancellation also ends the wait.
                // The throw below then propagates it, while a plain timeout returns null.
                if (await Task.WhenAny(operation, Task.Delay(3500, cancellation)).ConfigureAwait(false) != operation)
                {
                    linked.Cancel();
                    // Closing the client also aborts ConnectAsync, which takes no token.
                    tcp.Close();
                    // The abandoned task may still fault later, so Observe reads its exception to
                    // keep it from going unobserved.
                    Observe(operation);
                    cancellation.ThrowIfCancellationRequested();
                    return null;
                }
                return await operation.ConfigureAwait(false);
            }
        }
        /// <summary>
        /// The continuation runs only when the task faults, and reading Exception marks it
        /// observed.
        /// </summary>
        private static void Observe(Task operation)
        {
            operation.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
        private static async Task<long?> ProbeCore(Configuration config, RouteNode node, TcpClient tcp, CancellationToken cancellation)
        {
            // Pins the certificate: the SHA-256 of its raw bytes, as hex without dashes, must
            // match config.CertificateSHA256 case-insensitively. The errors argument is not
            // consulted, so one certificate serves every node address.
            RemoteCertificateValidationCallback validate = (sender, certificate, chain, errors) =>
            {
                if (certificate == null)
                {
                    return false;
                }
                using (SHA256 sha = SHA256.Create())
                {
                    return string.Equals(BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""),
                        config.CertificateSHA256, StringComparison.OrdinalIgnoreCase);
                }
            };
            try
            {
                tcp.NoDelay = true;
                await tcp.ConnectAsync(node.Host, config.Port).ConfigureAwait(false);
                using (var tls = new SslStream(tcp.GetStream(), false, validate))
                {
                    // The server name and the Host header both use config.Host, not the node's IP,
                    // so every node is asked for the same server as the direct route.
                    await tls.AuthenticateAsClientAsync(config.Host, null, SslProtocols.Tls12, false).ConfigureAwait(false);
                    byte[] request = Encoding.ASCII.GetBytes("GET /v1/status HTTP/1.1\r\nHost: " + config.Host + "\r\nConnection: close\r\n\r\n");
                    // Timing starts after the handshake, so the figure covers one request and
                    // response, not connection or TLS setup.
                    var stopwatch = Stopwatch.StartNew();
                    await tls.WriteAsync(request, 0, request.Length, cancellation).ConfigureAwait(false);
                    byte[] response = await ReadResponse(tls, cancellation).ConfigureAwait(false);
                    stopwatch.Stop();
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 };
                    object value;
                    // The strict UTF-8 decoder throws on invalid bytes, and that exception is an
                    // ArgumentException, which is caught below. Success requires "Ok" to be the
                    // boolean true. Math.Max turns a 0 ms reading into 1.
                    var status = serializer.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(response));
                    return status != null && status.TryGetValue("Ok", out value) && value is bool && (bool)value
                        ? new long?(Math.Max(1, stopwatch.ElapsedMilliseconds)) : null;
                }
            }
            catch (Exception ex)
            {
                // Network, TLS and parsing failures become null, and any other exception is
                // rethrown. If the linked token was cancelled by the caller or the timeout, an
                // OperationCanceledException is raised instead.
                if (!(ex is IOException || ex is SocketException || ex is AuthenticationException ||
                      ex is ObjectDisposedException || ex is OperationCanceledException ||
                      ex is ArgumentException || ex is InvalidOperationException))
                {
                    throw;
                }
                cancellation.ThrowIfCancellationRequested();
                return null;
            }
        }
        public static Task Measure(Configuration config, RouteNode[] nodes, CancellationToken cancellation)
        {
            return Measure(nodes, n => Probe(config, n, cancellation));
        }
        /// <summary>
        /// Probes every non-automatic node at once and stores each result on its node. Tested is
        /// set even when the result is null, which separates unreachable nodes from untested ones.
        /// </summary>
        internal static async Task Measure(RouteNode[] nodes, Func<RouteNode, Task<long?>> probe)
        {
            await Task.WhenAll(nodes.Where(n => !n.Automatic).Select(async n =>
            {
                n.Milliseconds = await probe(n).ConfigureAwait(false);
                n.Tested = true;
            })).ConfigureAwait(false);
        }
        /// <summary>
        /// An unknown selected Id falls back to direct. Auto measures every node and picks the
        /// lowest latency, and ties go to direct, e.g. direct 40 and ga-beijing 40 gives direct. If
        /// no node answers, direct is used. Direct is returned without probing. Any other node is
        /// probed once, and a failure returns direct with FellBack set.
        /// </summary>
        internal static async Task<RouteChoice> Choose(RouteNode[] nodes, string selected, Func<RouteNode, Task<long?>> probe)
        {
            RouteNode direct = nodes.Single(n => n.Id == Direct);
            RouteNode node = nodes.FirstOrDefault(n => n.Id == selected) ?? direct;
            if (node.Automatic)
            {
                await Measure(nodes, probe).ConfigureAwait(false);
                return new RouteChoice
                {
                    Node = nodes.Where(n => !n.Automatic && n.Milliseconds.HasValue)
                        .OrderBy(n => n.Milliseconds.Value).ThenBy(n => n.Id == Direct ? 0 : 1).FirstOrDefault() ?? direct
                };
            }
            if (node.Id == Direct)
            {
                return new RouteChoice { Node = direct };
            }
            node.Milliseconds = await probe(node).ConfigureAwait(false);
            node.Tested = true;
            return !node.Milliseconds.HasValue ? new RouteChoice { Node = direct, FellBack = true }
                : new RouteChoice { Node = node };
        }
        public static Task<RouteChoice> Choose(Configuration config, RouteNode[] nodes, string selected, CancellationToken cancellation)
        {
            return Choose(nodes, selected, n => Probe(config, n, cancellation));
        }
        /// <summary>
        /// Returns the stored Id only if the file is at most 64 bytes and the Id matches a current
        /// node. Otherwise, including on IO or permission errors, it returns Auto, so a saved
        /// accelerator that is no longer offered reverts to Auto.
        /// </summary>
        internal static string Load(string path, RouteNode[] nodes)
        {
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length <= 64)
                {
                    string id = File.ReadAllText(path).Trim();
                    if (nodes.Any(n => n.Id == id))
                    {
                        return id;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return Auto;
        }
        /// <summary>
        /// Writes to a uniquely named temp file and then swaps it in, so the target is replaced
        /// whole rather than written in place. The finally block deletes the temp file when the
        /// swap did not consume it. Unlike Load, exceptions propagate to the caller.
        /// </summary>
        internal static void Save(string path, string id)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, id, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
    }
}
