/*
 * Posts a QQ number as JSON to a fixed HTTPS endpoint and returns the parsed reply only when it
 * succeeded, echoes the same QQ and carries a 32-character hex code. Every other outcome becomes
 * an exception whose message the dialog shows as its status. Request builds a fresh uncached,
 * non-redirecting request for each call. Apply adds the body, a 15-second cancellation that aborts
 * the request, a size cap on the reply and the checks on its content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FreeStyle.Launcher
{
    /// <summary>
    /// 创建新账号时用于自动向官方注册码服务申请取码。
    /// 它只申请和返回注册码，绝不自动创建账号，也不会替用户输入密码。
    /// </summary>
    public static class RegistrationCodeClient
    {
        public const string Endpoint = "https://register.example/api/launcher-code";

        internal static HttpWebRequest Request()
        {
            // Proxy null connects directly instead of through the system proxy; both timeouts are
            // 15000 ms.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.ServicePoint.Expect100Continue = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        public static async Task<RegistrationCodeReply> Apply(string qq)
        {
            // Null becomes empty, so a null input fails the pattern with ArgumentException.
            qq = (qq ?? "").Trim();
            if (!Regex.IsMatch(qq, @"\A[1-9][0-9]{4,11}\z")) throw new ArgumentException("请填写 5 至 12 位 QQ 号码。");

            // Sets a process-wide value, so later connections anywhere in the process are also
            // limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = Request();
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { QQ = qq }));
            request.ContentLength = body.Length;
            // After 15 seconds the registration aborts the request, making pending calls fail with
            // WebException; the outer catch then reports it as a timeout through
            // IsCancellationRequested.
            using (CancellationTokenSource cancel = new CancellationTokenSource(15000))
            using (CancellationTokenRegistration registration = cancel.Token.Register(request.Abort))
            {
                try
                {
                    using (Stream writer = await request.GetRequestStreamAsync())
                        await writer.WriteAsync(body, 0, body.Length, cancel.Token);

                    HttpWebResponse response;
                    try { response = (HttpWebResponse)await request.GetResponseAsync(); }
                    catch (WebException error)
                    {
                        // Non-success status codes raise WebException yet still carry a response,
                        // whose body may hold the service's message; only failures with no
                        // response are rethrown.
                        response = error.Response as HttpWebResponse;
                        if (response == null) throw;
                    }

                    using (response)
                    using (Stream read = response.GetResponseStream())
                    using (MemoryStream stream = new MemoryStream())
                    {
                        byte[] buffer = new byte[1024];
                        int count;
                        while ((count = await read.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                        {
                            // Checked before each write, e.g. 8000 bytes held plus a 1024-byte
                            // chunk exceeds 8192 and is rejected.
                            if (stream.Length + count > 8192) throw new IOException("注册码服务回复过长。");
                            stream.Write(buffer, 0, count);
                        }
                        RegistrationCodeReply reply;
                        // The throwing UTF8Encoding turns malformed bytes into an
                        // ArgumentException subclass, so they produce the same invalid-reply error
                        // as bad JSON.
                        try { reply = new JavaScriptSerializer().Deserialize<RegistrationCodeReply>(new UTF8Encoding(false, true).GetString(stream.ToArray())); }
                        catch (ArgumentException error) { throw new IOException("注册码服务回复无效，请重新申请。", error); }
                        // When the reply parsed, its Message is preferred, e.g. a non-200 reply
                        // with Ok false and a Message shows that text.
                        if (response.StatusCode != HttpStatusCode.OK || reply == null || !reply.Ok) throw new InvalidOperationException(reply == null || string.IsNullOrEmpty(reply.Message) ? "申请失败，请稍后重试。" : reply.Message);
                        // Rejects a reply issued for a different QQ than the one sent.
                        if (reply.QQ != qq || !Regex.IsMatch(reply.Code ?? "", @"\A[0-9a-fA-F]{32}\z")) throw new IOException("注册码服务回复不匹配，请重新申请。");
                        return reply;
                    }
                }
                catch (WebException error) { throw new IOException(cancel.IsCancellationRequested ? "申请超时，请重新申请。" : "无法连接注册码服务，请稍后重试。", error); }
            }
        }
    }
}
