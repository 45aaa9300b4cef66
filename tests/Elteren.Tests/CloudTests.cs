/*
 * Starts the account-center Python script as a local server and drives login, logout, nickname
 * sync, push and restore through OnlineAccount, Cloud and ElterenSync. Each test gets its own temp
 * folder, library database and cloud URL through environment variables. Env records each
 * variable's earlier value once, so Dispose can restore it and kill every server started. The
 * server's first stdout line carries its port, and a later line carries a sent SMS code as its
 * third word.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Elteren;

namespace Elteren.Tests;

/// <summary>Account login and cloud sync through Cloud / OnlineAccount against stubs/account-center.py.</summary>
[Collection("Library")]
public sealed class CloudTests : IDisposable
{
    readonly string _dir = Repo.TempDir();
    readonly List<Process> _centers = new();
    readonly Dictionary<string, string?> _saved = new();
    Process _center;

    public CloudTests()
    {
        Env("XDG_CONFIG_HOME", _dir);   // %APPDATA% on Linux: account.bin goes here
        UseLibrary("a.db");
        _center = Start();
    }

    public void Dispose()
    {
        foreach (var p in _centers) if (!p.HasExited) p.Kill();
        foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
    }

    void Env(string k, string? v)
    {
        // TryAdd keeps only the first saved value, so setting a variable twice still restores the
        // value it had before the test.
        _saved.TryAdd(k, Environment.GetEnvironmentVariable(k));
        Environment.SetEnvironmentVariable(k, v);
    }

    void UseLibrary(string file)
    {
        Env("ELTEREN_LIBRARY", Path.Combine(_dir, file));
        // Putting _state back to 0 lets that one-time setup run again for the new database path.
        typeof(Schema).GetField("_state", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);   // Ensure runs once per process
    }

    Process Start(params string[] extra)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // --user registers one account as phone:name:password:nickname. Every login in these tests
        // uses that account.
        foreach (var a in new[] { Path.Combine(Repo.Root, "stubs", "account-center.py"), "--user", "13800138000:shan:pw123:山人" }.Concat(extra))
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        _centers.Add(p);
        // The second word of the first line is the port. Because this goes through Env, a later
        // Start repoints Cloud at the newer server for the rest of the test.
        Env("ELTEREN_CLOUD_URL", "http://127.0.0.1:" + p.StandardOutput.ReadLine()!.Split(' ')[1]);
        return p;
    }

    static async Task Login() => Assert.True((await OnlineAccount.LoginWithPasswordAsync("shan", "pw123")).Ok);

    [Fact]
    public async Task PasswordLogin_PhoneOrAccountName_WrongPasswordIsFriendly()
    {
        await OnlineAccount.LoginWithPasswordAsync("13800138000", "pw123");
        Assert.Equal("山人", Cloud.LoadAuth()?.user);
        Assert.Equal("山人", Library.GetSetting("nickname"));   // blank local nickname takes the account's
        OnlineAccount.Logout();
        // The test expects spaces around the account name to be ignored.
        await OnlineAccount.LoginWithPasswordAsync(" shan ", "pw123");
        Assert.True(Cloud.HasToken);
        OnlineAccount.Logout();
        await OnlineAccount.LoginWithPasswordAsync("shan", "nope");
        Assert.False(Cloud.HasToken);
        Assert.Equal("账号或密码不对", Library.GetSetting("last_login_error"));
        Assert.Equal("先填密码", (await Cloud.LoginAsync("shan", "")).Error);
    }

    [Fact]
    public async Task SmsCode_LogsIn_BadCodeRefused()
    {
        // The five-digit number must be refused with an exception. The hyphenated one is accepted,
        // and its code later logs in as 13900000000.
        await Assert.ThrowsAnyAsync<Exception>(() => OnlineAccount.GetCodeForLoginAsync("12345"));
        await OnlineAccount.GetCodeForLoginAsync("139-0000-0000");
        var code = _center.StandardOutput.ReadLine()!.Split(' ')[2];
        // Adding one modulo 1000000 gives a wrong code that still has six digits, for example
        // 999999 becomes 000000.
        await OnlineAccount.LoginWithCodeAsync("13900000000", ((int.Parse(code) + 1) % 1000000).ToString("D6"));
        Assert.False(Cloud.HasToken);
        Assert.Equal("验证码不对或已过期", Library.GetSetting("last_login_error"));
        await OnlineAccount.LoginWithCodeAsync("13900000000", code);
        Assert.True(Cloud.HasToken);
    }

    [Fact]
    public async Task Login_PersistsThroughVault_LogoutClears()
    {
        await Login();
        var file = Path.Combine(_dir, "Elteren", "account.bin");
        // The raw token must not appear anywhere in the file's bytes, which shows it was sealed
        // rather than stored as text.
        Assert.DoesNotContain(Cloud.LoadAuth()!.Value.Token, Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.True(Cloud.HasToken);
        OnlineAccount.Logout();
        Assert.False(File.Exists(file) || Cloud.HasToken);
        File.WriteAllText(file, "{\"token\":\"plain\"}");   // not sealed by Vault: reads as logged out
        Assert.False(Cloud.HasToken);
    }

    [Fact]
    public async Task SetNickname_StoredAndSynced()
    {
        await Login();
        Assert.True((await OnlineAccount.SetProfileAsync(nickname: "游山客")).Ok);
        Assert.Equal("游山客", Library.GetSetting("nickname"));
        var (_, payload) = await Cloud.PullAsync();
        Assert.Equal("游山客", JsonNode.Parse(payload!)!["settings"]!["nickname"]!.ToString());
    }

    [Fact]
    public async Task Push_ThenRestoreIntoEmptyLibrary()
    {
        await Login();
        var id = Library.CreatePlaylist("通勤");
        Library.AddToPlaylist(id, "fp1");
        Library.AddToPlaylist(id, "fp2");
        Library.SetSetting("volume", "0.3");
        Library.SetSetting("volumeAt", "200");
        var src = Directory.CreateDirectory(Path.Combine(_dir, "music") + "\\").FullName;   // the root as stored, trailing '\\'
        Scanner.Scan(src);
        Assert.True((await Cloud.PushAsync()).Ok);

        UseLibrary("b.db");
        Library.SetSetting("volume", "0.9");
        Library.SetSetting("volumeAt", "100");
        Assert.Equal((5, (string?)null), await ElterenSync.RestoreAsync());   // list, 2 tracks, source, volume
        Assert.Single(Library.Load().Sources);
        var list = Assert.Single(Library.Playlists());
        Assert.Equal(new[] { "fp1", "fp2" }, Library.PlaylistItems(list.Id));
        Assert.Equal("0.3", Library.GetSetting("volume"));
        Library.SetSetting("volume", "0.7");
        Library.SetSetting("volumeAt", "300");   // local newer: nothing more to apply, volume kept
        Assert.Equal((0, (string?)null), await ElterenSync.RestoreAsync());
        Assert.Equal("0.7", Library.GetSetting("volume"));
    }

    [Fact]
    public async Task StalePush_Gets409Message_PullThenPushPasses()
    {
        await Login();
        Assert.True((await Cloud.PushAsync()).Ok);
        Library.SetSetting("cloudRevision", "0");   // as on a device that has not pulled
        Assert.Equal("云端有更新的数据（版本 1），先「从云端恢复」看一眼再决定", (await Cloud.PushAsync()).Error);
        await Cloud.PullAsync();
        Assert.True((await Cloud.PushAsync()).Ok);
    }

    [Fact]
    public async Task ExpiredToken_LogsOut()
    {
        // A second server with zero token lifetime takes over the cloud URL, so the token from
        // this login is already expired on the first push.
        Start("--token-ttl", "0");
        await Login();
        Assert.Equal("登录已过期，重新登一次", (await Cloud.PushAsync()).Error);
        Assert.False(Cloud.HasToken);
    }

    [Fact]
    public async Task CloudSwitch_LoggedOut_NoRequest()
    {
        _center.Kill(); _center.WaitForExit();   // a request would now say 连不上账号中心
        Assert.False(Cloud.HasToken);
        Assert.Equal("还没登录", (await Cloud.PushAsync()).Error);
        var (r, payload) = await Cloud.PullAsync();
        Assert.Equal(("还没登录", (string?)null), (r.Error, payload));
    }
}
