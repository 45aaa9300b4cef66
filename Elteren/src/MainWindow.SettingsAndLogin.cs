/*
 * Backs the settings page and the login panel. Each preference picker saves its choice with
 * Library.SetSetting and updates a field or control right away. Desktop-lyric picks are saved
 * through DesktopLyric.Save, applied to the open lyric window, and the settings page is redrawn.
 * Account actions await a cloud call, show the outcome as a toast and usually rebuild the page
 * through ReopenSettings. One LoginForm instance holds the controls of both login tabs plus the
 * resend countdown, which SendLoginCode starts and TickLoginCooldown advances. Buttons are
 * disabled across each await so a repeat click cannot start a second request.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Elteren;

public sealed partial class MainWindow
{
    // 左：这台机器上的偏好（不进账号）
    private void SetNowInfo(bool on)
    {
        // The flag is stored as the text "1" or "0", and the card follows it at once.
        Library.SetSetting("nowInfo", on ? "1" : "0");
        NowInfoCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // 一行：左边固定宽的标签，右边依次排开
    private UIElement SettingsLine(string label, params UIElement[] cells)
    {
        // A fixed label width of 52 lines up the first cell of every row; the bottom margin of 10
        // spaces the rows apart.
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Margin = new Thickness(0, 0, 0, 10);
        row.Children.Add(new TextBlock
        {
            Text = label, Width = 52, VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
            Foreground = (Brush)FindResource("Ink70Brush")
        });
        foreach (UIElement cell in cells) row.Children.Add(cell);
        return row;
    }

    // 改完当场整块重画，不必关开。
    private void RefreshDesktopLyricSettings()
    {
        // With no desktop lyric window open, only the saved setting changes. Reselecting
        // "settings" rebuilds the page so it shows the saved value.
        _deskLyric?.ApplyStyle(DesktopLyric.HexSetting(), DesktopLyric.SizeSetting());
        SelectPage("settings");
    }

    /// <summary>
    /// Colour and size go through the same Save call, and each pick passes null for the other
    /// argument.
    /// </summary>
    private void PickDesktopLyricColor(string hex)
    {
        DesktopLyric.Save(hex, null);
        RefreshDesktopLyricSettings();
    }

    private void PickDesktopLyricSize(double size)
    {
        DesktopLyric.Save(null, size);
        RefreshDesktopLyricSettings();
    }

    // 缓存 / 整理
    private void OnChooseCacheDir(object sender, RoutedEventArgs e) => ChooseCacheDir();
    private void OnClearCache(object sender, RoutedEventArgs e) => ClearCache();
    private void OnEnrichMissing(object sender, RoutedEventArgs e) => EnrichMissing();
    private void OnExportJson(object sender, RoutedEventArgs e) => ExportJson();
    private void OnPreviewOrganize(object sender, RoutedEventArgs e) => PreviewOrganize();
    private void OnApplyOrganize(object sender, RoutedEventArgs e) => ApplyOrganize();

    private void PickOrganizeRoot(TextBlock dirText)
    {
        // The current root is passed as the starting choice. A null result leaves the field, the
        // setting and the label as they were.
        string dir = Ui.PickFolder(this, "选一个整理后的落地目录（预演不会往里写）", _organizeRoot);
        if (dir == null) return;
        _organizeRoot = dir;
        Library.SetSetting("organizeRoot", _organizeRoot);
        dirText.Text = _organizeRoot;
        // The label switches to InkBrush once a real folder is shown.
        dirText.Foreground = (Brush)FindResource("InkBrush");
    }

    private void SetOrganizeLayout(ComboBox layoutBox)
    {
        // Index 1 maps to "artist" and 2 to "album"; any other index, including -1 when nothing is
        // selected, falls back to "none".
        _organizeLayout = layoutBox.SelectedIndex switch
        {
            1 => "artist",
            2 => "album",
            _ => "none",
        };
        Library.SetSetting("organizeLayout", _organizeLayout);
    }

    private void SetOrganizeNaming(ComboBox nameBox)
    {
        // Index 1 maps to "artist-title" and 2 to "track-title"; 0, -1 or any other index gives
        // "title".
        _organizeNaming = nameBox.SelectedIndex switch
        {
            1 => "artist-title",
            2 => "track-title",
            _ => "title",
        };
        Library.SetSetting("organizeNaming", _organizeNaming);
    }

    // 账号 / 云同步
    private void ReopenSettings() => ShowPlain("设置", "这台机器上的偏好", BuildSettings());

    private Button AccountButton(string text) => new()
    {
        Content = text,
        Style = (Style)FindResource("GhostButton"),
        Padding = new Thickness(14, 5, 14, 5),
        Margin = new Thickness(0, 0, 8, 0),
    };

    private async void SaveNickname(TextBox nickBox)
    {
        // The nickname is trimmed before saving. On failure the toast says it was kept locally,
        // followed by r.Error or a generic note.
        string nick = nickBox.Text.Trim();
        Cloud.Result r = await OnlineAccount.SetProfileAsync(nick);
        Toast(r.Ok ? "昵称已保存并同步到云端" : "昵称已存本机，" + (r.Error ?? "云端暂时没同步上"));
        // The page is rebuilt on both outcomes.
        ReopenSettings();
    }

    private async void PushToCloud(Button push)
    {
        push.IsEnabled = false;
        await SyncNowAsync();
        push.IsEnabled = true;
    }

    private async void PullFromCloud(Button pull)
    {
        pull.IsEnabled = false;
        (Cloud.Result r, string snapshot) = await Cloud.PullAsync();
        pull.IsEnabled = true;
        if (!r.Ok || snapshot == null)
        {
            Toast(r.Error ?? "没取到云端数据");
            return;
        }
        // Cancel is the default button, and any answer but OK stops before anything is merged.
        if (MessageBox.Show("会把云端的歌单、曲目、来源并进本地（只增不删，不会删你本地的）。继续吗？", "从云端恢复",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        pull.IsEnabled = false;
        Toast("正在合并云端数据…");
        // Cloud.Apply runs on a thread-pool thread so the window stays responsive. Any exception
        // is logged and turned into a message, so the toast always gets a string.
        string result = await Task.Run(() =>
        {
            try
            {
                return Cloud.Apply(snapshot);
            }
            catch (Exception ex)
            {
                Program.Log("[cloud] apply " + ex.Message);
                return "合并失败：" + ex.Message;
            }
        });
        Toast(result);
        // After the merge, the library view is reloaded and the saved volume is applied again.
        ReloadKeepingView();
        ApplySavedVolume();
    }

    private void ConfirmLogout()
    {
        if (MessageBox.Show("退出后本机不再同步，歌单和曲库都还在。", "退出登录",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        // The logout happens first, so the rebuilt page reflects the logged-out state before the
        // toast.
        Cloud.Logout();
        ReopenSettings();
        Toast("已退出登录");
    }

    // 登录面板：验证码 / 密码两页共用一份状态
    private sealed class LoginForm
    {
        public StackPanel CodeBody, PassBody;
        public Button CodeTab, PassTab, Send, CodeLogin, PassLogin;
        public TextBox Phone, Code, Account;
        public PasswordBox Password;
        public DispatcherTimer Cooldown;
        /// <summary>
        /// Left holds the seconds remaining before a code can be resent. SendLoginCode sets it to
        /// 60 and TickLoginCooldown counts it down.
        /// </summary>
        public int Left;
    }

    private void ShowLoginTab(LoginForm form, bool code)
    {
        // Only one body is visible at a time, and the active tab gets SurfaceBrush while the other
        // turns transparent.
        form.CodeBody.Visibility = code ? Visibility.Visible : Visibility.Collapsed;
        form.PassBody.Visibility = code ? Visibility.Collapsed : Visibility.Visible;
        form.CodeTab.Background = code ? (Brush)FindResource("SurfaceBrush") : Brushes.Transparent;
        form.PassTab.Background = code ? Brushes.Transparent : (Brush)FindResource("SurfaceBrush");
    }

    private static void TickLoginCooldown(LoginForm form)
    {
        // The value is decremented before the check. Starting from 60, the first tick shows "59s
        // 后重发", and the tick that reaches 0 stops the timer and restores the Send button.
        form.Left--;
        if (form.Left <= 0)
        {
            form.Cooldown.Stop();
            form.Send.Content = "发送验证码";
            form.Send.IsEnabled = true;
            return;
        }
        form.Send.Content = $"{form.Left}s 后重发";
    }

    private async void SendLoginCode(LoginForm form)
    {
        // On failure the button is re-enabled right away. On success it stays disabled until the
        // countdown ends.
        form.Send.IsEnabled = false;
        form.Send.Content = "正在发…";
        Cloud.Result r = await Cloud.SendCodeAsync(form.Phone.Text);
        if (!r.Ok)
        {
            form.Send.IsEnabled = true;
            form.Send.Content = "发送验证码";
            Toast(r.Error ?? "验证码没发出去");
            return;
        }
        Toast("验证码已发出，看看手机");
        // The label is set to 60s by hand because the first tick only arrives after the timer
        // fires once.
        form.Left = 60;
        form.Send.Content = "60s 后重发";
        form.Cooldown.Start();
    }

    private async void LoginByCode(LoginForm form)
    {
        // The button is re-enabled before AfterLogin whatever the result.
        form.CodeLogin.IsEnabled = false;
        Cloud.Result r = await OnlineAccount.LoginWithCodeAsync(form.Phone.Text, form.Code.Text);
        form.CodeLogin.IsEnabled = true;
        AfterLogin(r);
    }

    private async void LoginByPassword(LoginForm form)
    {
        form.PassLogin.IsEnabled = false;
        Cloud.Result r = await OnlineAccount.LoginWithPasswordAsync(form.Account.Text, form.Password.Password);
        form.PassLogin.IsEnabled = true;
        AfterLogin(r);
    }

    private void AfterLogin(Cloud.Result r)
    {
        // Only a successful login rebuilds the page, so after a failure the typed phone, code or
        // password stays in place.
        Toast(r.Ok ? "登录成功" : r.Error ?? "登录失败");
        if (!r.Ok) return;
        ReopenSettings();
    }
}
