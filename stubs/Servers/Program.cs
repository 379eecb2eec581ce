// Stand-in for the game server, the registration-code service, the web-launch service and the web
// hosts that serve the discovery file and the update releases. They listen on 127.0.0.x only, keep
// their accounts, codes and tickets in memory, and serve files from <out>/www.
// Usage: dotnet Servers.dll <out folder> (which holds tls/server.crt, tls/server.key and www/).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/out");
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(root, "tls/server.crt"), Path.Combine(root, "tls/server.key"));
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // The game server answers on its own address and on the two relay addresses of the demo
    // configuration; the web services share 443 of 127.0.0.1, told apart by path.
    foreach (var address in new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" })
        kestrel.Listen(IPAddress.Parse(address), 31003, listen => { listen.Protocols = HttpProtocols.Http1; listen.UseHttps(certificate); });
    kestrel.Listen(IPAddress.Loopback, 443, listen => { listen.Protocols = HttpProtocols.Http1; listen.UseHttps(certificate); });
});
var app = builder.Build();
var state = new State();

// Static files answer Range requests with 206 and the exact bytes, as DeltaUpdater requires.
Directory.CreateDirectory(Path.Combine(root, "www"));
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(root, "www")),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});

app.MapGet("/v1/status", () => Reply(new { Ok = true }));
app.MapPost("/v1/register", (Form f) => Reply(state.Register(f)));
app.MapPost("/v1/login", (Form f) => Reply(state.Login(f.Account, f.Password)));
app.MapPost("/v1/password", (Form f) => Reply(state.ChangePassword(f)));
app.MapPost("/v1/profile", (Form f) => Reply(state.Profile(f)));
app.MapPost("/api/launcher-code", (Form f) => Reply(state.IssueRegistrationCode(f.QQ)));
app.MapPost("/fsRetro/api/launch/redeem", (Form f) => Reply(state.Redeem(f.Code)));
app.MapPost("/fsRetro/api/launch/issue", (Form f) => Reply(state.IssueLaunchCode(f)));
app.Run();

// Replies keep the launcher's field names and carry a Content-Length, never chunked encoding.
static IResult Reply(object value)
{
    byte[] body = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType());
    return Results.Bytes(body, "application/json; charset=utf-8");
}

sealed record Form(string? Account, string? Password, string? NewPassword, string? QQ, string? RegistrationCode, string? Transport, string? Ticket, string? Code);

sealed class State
{
    const string LoginIp = "127.0.0.1";
    const int LoginPort = 31003;
    readonly object gate = new();
    readonly Dictionary<string, (string Password, int Index)> accounts = new();
    readonly Dictionary<string, string> registrationCodes = new(), tickets = new(), launchCodes = new();

    static object Refuse(string message) => new { Ok = false, Message = message };
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static bool Qq(string? value) => Regex.IsMatch(value ?? "", @"\A[1-9][0-9]{4,11}\z");
    static bool PasswordLength(string? value) => value != null && value.Length >= 8 && value.Length <= 72;
    bool Checks(string? account, string? password) => account != null && accounts.TryGetValue(account, out var row) && row.Password == password;

    public object IssueRegistrationCode(string? qq)
    {
        if (!Qq(qq)) return Refuse("请填写 5 至 12 位 QQ 号码。");
        lock (gate) return new { Ok = true, QQ = qq, Code = registrationCodes[qq!] = Hex(16) };
    }

    /// The account is the QQ number, and the code must have been issued for it and not used before.
    public object Register(Form f)
    {
        lock (gate)
        {
            if (!Qq(f.QQ) || f.Account != f.QQ) return Refuse("账号直接使用 QQ 号码。");
            if (!PasswordLength(f.Password)) return Refuse("密码长度为 8 至 72 位。");
            if (!registrationCodes.TryGetValue(f.QQ!, out var code) || !string.Equals(code, f.RegistrationCode, StringComparison.OrdinalIgnoreCase)) return Refuse("注册码无效或已使用。");
            if (accounts.ContainsKey(f.QQ!)) return Refuse("该 QQ 号已注册。");
            registrationCodes.Remove(f.QQ!);
            accounts[f.QQ!] = (f.Password!, accounts.Count + 1);
            return new { Ok = true, Message = "注册成功，账号为 " + f.QQ + "。" };
        }
    }

    public object Login(string? account, string? password)
    {
        lock (gate) return Checks(account, password) ? Ticket(account!) : Refuse("账号或密码错误。");
    }

    /// A fresh ticket for the account, with the address of the configured server that Api.Start checks.
    object Ticket(string account)
    {
        string ticket = Hex(16);
        tickets[ticket] = account;
        return new { Ok = true, Account = account, UserIdIndex = accounts[account].Index, LoginIp, LoginPort, Ticket = ticket };
    }

    public object ChangePassword(Form f)
    {
        lock (gate)
        {
            if (!Checks(f.Account, f.Password)) return Refuse("账号或当前密码错误。");
            if (!PasswordLength(f.NewPassword)) return Refuse("新密码长度为 8 至 72 位。");
            accounts[f.Account!] = (f.NewPassword!, accounts[f.Account!].Index);
            return new { Ok = true, Message = "密码已修改。" };
        }
    }

    public object Profile(Form f)
    {
        lock (gate)
            return f.Ticket != null && tickets.TryGetValue(f.Ticket, out var owner) && owner == f.Account
                ? new { Ok = true, Account = f.Account, UserIdIndex = accounts[owner].Index } : Refuse("登录票据无效。");
    }

    /// The web site's part: a 64-hex code for an account whose password checks.
    public object IssueLaunchCode(Form f)
    {
        lock (gate)
        {
            if (!Checks(f.Account, f.Password)) return Refuse("账号或密码错误。");
            string code = Hex(32);
            launchCodes[code] = f.Account!;
            return new { Ok = true, Code = code, Link = "freestyleretro://launch?code=" + code };
        }
    }

    /// Each code logs its account in once.
    public object Redeem(string? code)
    {
        lock (gate) return code != null && launchCodes.Remove(code, out var account) ? Ticket(account) : Refuse("启动码无效或已使用，请回到官网重新点击开始游戏。");
    }
}
