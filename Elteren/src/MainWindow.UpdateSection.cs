/*
 * Builds the update rows of the settings page and handles their buttons: saving a channel address,
 * checking for a new version, downloading and staging a package, applying only a hotfix, and
 * opening the update folder. The three async handlers share the _updating flag, so a click while
 * one is running does nothing. The release last fetched is kept in _updateInfo; it decides whether
 * the download button is enabled and lets a hotfix skip a second fetch. CheckUpdate and HotfixOnly
 * reselect the settings page when they finish and copy their message onto the rebuilt result line.
 * Choosing to close after staging is what starts the swap.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace Elteren;

public sealed partial class MainWindow
{
    private static readonly string[] BrandWords =
    {
        "QQ", "网易", "NetEase", "163.com", "Spotify", "iTunes", "Apple", "LRCLIB", "腾讯", "阿里", "酷狗", "gtimg",
    };

    /// <summary>
    /// Container of the update rows, kept so UpdateBlockState can find it; null until
    /// BuildUpdateSection has run.
    /// </summary>
    private StackPanel? _updateBlock;
    /// <summary>
    /// Release returned by the last successful fetch in CheckUpdate; a failed check sets it back to
    /// null.
    /// </summary>
    private Update.Info? _updateInfo;
    // 检查、下载、热更同一时间只跑一个
    private bool _updating;

    private static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

    private static readonly (char, string)[] HanAnchors =
    {
        ('A', "啊"), ('B', "芭"), ('C', "擦"), ('D', "搭"), ('E', "蛾"), ('F', "发"), ('G', "噶"), ('H', "哈"),
        ('J', "击"), ('K', "喀"), ('L', "垃"), ('M', "妈"), ('N', "拿"), ('O', "哦"), ('P', "爬"), ('Q', "期"),
        ('R', "然"), ('S', "撒"), ('T', "塌"), ('W', "挖"), ('X', "昔"), ('Y', "压"), ('Z', "芝"),
    };

    /// <summary>
    /// The rows get their own panel so the whole block can later be measured and searched as one
    /// element.
    /// </summary>
    private void BuildUpdateSection(StackPanel panel)
    {
        StackPanel body = new StackPanel();
        _updateBlock = body;
        panel.Children.Add(body);
        AddUpdateRows(body);
    }

    private void AddUpdateRows(StackPanel panel)
    {
        panel.Children.Add(Row("更新", Update.StatusLine()));
        // A new result line is created on every build, so handlers write through the field and
        // always reach the line that is on screen.
        _updateResult = NewResultLine();
        _updateResult.Foreground = (Brush)FindResource("Ink45Brush");
        panel.Children.Add(_updateResult);

        // 渠道地址
        var channelBox = new TextBox
        {
            Text = Update.Channel ?? "",
            FontSize = 12.5,
            MinWidth = 420,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 4, 6, 4),
        };
        var saveChannel = new Button
        {
            Content = "存下地址",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(10, 0, 0, 0),
        };
        saveChannel.Click += (_, _) =>
        {
            string text = channelBox.Text.Trim();
            // Empty text skips this check and is stored as is. Text starting with http in any
            // letter case passes without further testing. Any other text must be an existing file
            // or directory.
            if (text.Length > 0 &&
                !text.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(text) && !Directory.Exists(text))
            {
                MessageBox.Show(
                    "这个地址既不是 http 开头，也不是本机存在的文件。要么填一份 update.json 的网址，要么填它在本机的完整路径。",
                    "地址看不清", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Library.SetSetting("updateChannel", text);
            // After saving, the result line shows the status line again so the new channel is
            // visible at once.
            _updateResult.Text = Update.StatusLine();
            Toast("更新渠道已存下");
        };
        var channelRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        channelRow.Children.Add(channelBox);
        channelRow.Children.Add(saveChannel);
        panel.Children.Add(channelRow);

        // 动作按钮
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var check = new Button
        {
            Content = "检查更新",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 0, 10, 0),
        };
        check.Click += (_, _) => CheckUpdate();

        // Enabled only when a fetched release is newer than the running version. Because this is
        // worked out at build time, the rebuild after a check is what turns it on.
        var grab = new Button
        {
            Content = "下载并换上",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 0, 10, 0),
            IsEnabled = _updateInfo != null && Update.IsNewer(_updateInfo.Version),
        };
        grab.Click += (_, _) => DownloadAndStage(grab);

        var hot = new Button
        {
            Content = "只换皮肤/文案",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 0, 10, 0),
        };
        hot.Click += (_, _) => HotfixOnly();

        var folder = new Button { Content = "打开更新文件夹", Style = (Style)FindResource("GhostButton") };
        folder.Click += (_, _) =>
        {
            try
            {
                // Creating the folder first means explorer still has a folder to open before any
                // update has been downloaded.
                Directory.CreateDirectory(Update.WorkDir);
                // The path is wrapped in quotes so a folder name with spaces stays one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Update.WorkDir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Toast("打不开：" + ex.Message); }
        };

        actions.Children.Add(check);
        actions.Children.Add(grab);
        actions.Children.Add(hot);
        actions.Children.Add(folder);
        panel.Children.Add(actions);

        panel.Children.Add(new TextBlock
        {
            Text = "「下载并换上」只在本机退出时替换文件；新版要是起不来会自己退回现在这一版。" +
                   "「只换皮肤/文案」不动程序本体，换完当场生效。",
            FontSize = 11.5, Foreground = (Brush)FindResource("Ink45Brush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });
    }

    /// <summary>更新区在滚动视口里的位置，以及其中实际挂着的按钮和输入框数。</summary>
    internal string UpdateBlockState()
    {
        if (_updateBlock == null) return "没有更新区";
        ScrollViewer sv = PagePlain;
        var gt = _updateBlock.TransformToVisual(sv);
        double y = gt.Transform(new Point(0, 0)).Y;
        // y is the block's top edge relative to the viewport. The block counts as visible if any
        // part overlaps: with a height of 300, y = -250 leaves 50px showing (true), while y = -300
        // gives false.
        bool inView = y > -_updateBlock.ActualHeight && y < sv.ViewportHeight;
        int buttons = Alive<Button>(_updateBlock);
        int boxes = Alive<TextBox>(_updateBlock);
        return $"在视野里={inView}（顶边 {y:F0}px / 视口 {sv.ViewportHeight:F0}px）按钮={buttons} 输入框={boxes}";

        // Counts every element of type T in the visual tree below root, including root itself.
        static int Alive<T>(DependencyObject root) where T : DependencyObject
        {
            int n = root is T ? 1 : 0;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                n += Alive<T>(VisualTreeHelper.GetChild(root, i));
            return n;
        }
    }

    private async void CheckUpdate()
    {
        if (_updating) return;
        _updating = true;
        _updateResult.Text = "正在问渠道有没有新版…";
        try
        {
            (Update.Info? info, string message) = await Update.FetchAsync();
            // A failed fetch clears the old release, so after the rebuild the download button is
            // disabled.
            if (info == null) { _updateInfo = null; _updateResult.Text = message; return; }
            bool newer = Update.IsNewer(info.Version);
            _updateInfo = info;
            _updateResult.Text = newer
                ? $"有新版 v{info.Version}（{info.PublishedAt}）：{(info.Notes.Length > 0 ? info.Notes : "没写更新说明")}"
                : $"已经是最新版 v{Update.Version}（渠道说 {info.Version}）";
            // A package.zip left from an earlier download means the staging step can be skipped.
            if (newer && File.Exists(Path.Combine(Update.StagingDir, "package.zip")))
                _updateResult.Text += "；新版已经下载好了，点「下载并换上」就能退出换上。";
        }
        catch (Exception ex) { _updateResult.Text = "检查失败：" + ex.Message; }
        // The rebuild replaces _updateResult with an empty line, so the message moves onto the new one.
        finally { _updating = false; var shown = _updateResult.Text; SelectPage("settings"); _updateResult.Text = shown; }
    }

    private async void DownloadAndStage(Button button)
    {
        if (_updating) return;
        // The release is read once, so the version check and the download both use the same one.
        var info = _updateInfo;
        if (info == null || !Update.IsNewer(info.Version))
        {
            _updateResult.Text = "先检查一次更新；现在没有要比对的新版本。";
            return;
        }
        _updating = true;
        // The button stays disabled while this runs. In finally it is re-enabled only if the
        // current _updateInfo is still newer.
        button.IsEnabled = false;
        try
        {
            // The download is skipped when a package is already staged. After a download, if
            // HasPending reports nothing pending, the method returns with the download's own
            // message still shown.
            if (!File.Exists(Path.Combine(Update.StagingDir, "package.zip")))
            {
                _updateResult.Text = "正在下载新版…";
                _updateResult.Text = await Update.DownloadPackageAsync(info,
                    progress => Dispatcher.Invoke(() => _updateResult.Text = progress));
                if (!Update.HasPending()) return;
            }
            // The default is No, so pressing Enter keeps the app running and the package waits for
            // the next exit.
            var choice = MessageBox.Show(
                "新版已经暂存好了。\n\n「是」= 现在就退出并换上（好了会自动重新打开，换不上会退回这一版）\n" +
                "「否」= 先继续听，下次退出程序时自己换上。",
                "换上新版", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            // Closing starts the swap (OnClosed), so 是 only closes the app.
            if (choice == MessageBoxResult.Yes) CloseApp();
            else _updateResult.Text = "已暂存，下次退出程序时换上。";
        }
        catch (Exception ex) { _updateResult.Text = "没换成：" + ex.Message; }
        finally { _updating = false; button.IsEnabled = _updateInfo != null && Update.IsNewer(_updateInfo.Version); }
    }

    /// <summary>
    /// Uses the cached release when there is one, otherwise fetches. A fetched release is used only
    /// here and is not saved to _updateInfo.
    /// </summary>
    private async void HotfixOnly()
    {
        if (_updating) return;
        _updating = true;
        try
        {
            Update.Info? info = _updateInfo;
            if (info == null)
            {
                (Update.Info? fetched, string message) = await Update.FetchAsync();
                if (fetched == null) { _updateResult.Text = message; return; }
                info = fetched;
            }
            _updateResult.Text = "正在取热更包…";
            // ApplyHotfixAsync returns the message to show, whether it succeeded or not, unless it
            // throws.
            _updateResult.Text = await Update.ApplyHotfixAsync(info);
        }
        catch (Exception ex) { _updateResult.Text = "热更没成：" + ex.Message; }
        // The rebuild replaces _updateResult with an empty line, so the message moves onto the new one.
        finally { _updating = false; var shown = _updateResult.Text; SelectPage("settings"); _updateResult.Text = shown; }
    }
}
