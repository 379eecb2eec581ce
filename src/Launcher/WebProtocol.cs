/*
 * Turns a browser launch link into a login result. Code takes the one-time code out of the
 * custom-scheme URL, and Redeem sends it to the web launch service and returns the parsed Login.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace FreeStyle.Launcher{
 public static class WebProtocol{
  public static string Code(string value){Match m=Regex.Match(value??"","\\Afreestyleretro://launch/?\\?code=([0-9a-f]{64})\\z",RegexOptions.CultureInvariant);if(!m.Success)throw new InvalidOperationException("网页启动链接无效，请回到官网重新点击开始游戏。");return m.Groups[1].Value;}
  /// <summary>
  /// The code is checked again so Redeem can be called without Code. On an HTTP error status the
  /// WebException's response is read instead of rethrown, so the server's JSON message still
  /// reaches the user; only a missing response becomes the connection error.
  /// </summary>
  public static async Task<Login> Redeem(string code){if(!Regex.IsMatch(code??"","\\A[0-9a-f]{64}\\z"))throw new InvalidOperationException("启动码无效。");var r=(HttpWebRequest)WebRequest.Create("https://launch.example/fsRetro/api/launch/redeem");r.Proxy=null;r.Method="POST";r.ContentType="application/json; charset=utf-8";r.Timeout=30000;r.ReadWriteTimeout=30000;r.KeepAlive=false;r.ServicePoint.Expect100Continue=false;var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{Code=code}));r.ContentLength=bytes.Length;using(var s=await r.GetRequestStreamAsync())await s.WriteAsync(bytes,0,bytes.Length);HttpWebResponse response;try{response=(HttpWebResponse)await r.GetResponseAsync();}catch(WebException e){response=e.Response as HttpWebResponse;if(response==null)throw new InvalidOperationException("无法连接网页登录服务，请回到官网重试。");}
// The length cap applies after the whole body has been read. A reply with Ok false throws with its
// own Message text.
using(response){using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){var json=await reader.ReadToEndAsync();if(json.Length>8192)throw new InvalidOperationException("启动服务回复异常。");var result=new JavaScriptSerializer().Deserialize<Login>(json);if(result==null||!result.Ok)throw new InvalidOperationException(result==null?"启动验证失败。":result.Message);return result;}}}
}}
