/*
 * Wraps Cloud's code, password and profile calls for the settings page. Both login paths pass
 * their result through AfterLogin, which records the error text in last_login_error and copies the
 * account nickname into a blank local one.
 */
namespace Elteren;

/// <summary>
/// 设置页的账号操作，请求都走 Cloud。登录失败不抛异常，原因留在设置 last_login_error 里，
/// 登没登上以 Cloud.LoadAuth() 为准。
/// </summary>
public static class OnlineAccount
{
    /// <summary>发登录验证码；没发出去就抛异常，Message 是给人看的原因。</summary>
    public static async Task GetCodeForLoginAsync(string phone)
    {
        var r = await Cloud.SendCodeAsync(phone);
        if (!r.Ok) throw new InvalidOperationException(r.Error ?? "验证码没发出去");
    }

    public static async Task<Cloud.Result> LoginWithCodeAsync(string phone, string code) =>
        AfterLogin(await Cloud.LoginByCodeAsync(phone, code));

    public static async Task<Cloud.Result> LoginWithPasswordAsync(string account, string password) =>
        AfterLogin(await Cloud.LoginAsync(account, password));

    // 本机还没起昵称就沿用账号上的
    static Cloud.Result AfterLogin(Cloud.Result r)
    {
        // This runs on every attempt, and a success writes an empty string, so the previous
        // failure text never lingers.
        Library.SetSetting("last_login_error", r.Error ?? "");
        // An existing local nickname is never overwritten by the account's.
        if (r.Ok && string.IsNullOrWhiteSpace(Library.GetSetting("nickname")) && !string.IsNullOrWhiteSpace(r.Nick))
            Library.SetSetting("nickname", r.Nick.Trim());
        return r;
    }

    /// <summary>昵称随快照同步到云端。</summary>
    public static async Task<Cloud.Result> SetProfileAsync(string nickname)
    {
        // The name is saved locally before the push, so the uploaded settings already carry it.
        Library.SetSetting("nickname", nickname);
        return await Cloud.PushAsync();
    }

    public static void Logout() => Cloud.Logout();
}
