/*
 * Builds and drives part of the main window: the account section of settings (code or password
 * login, nickname, cloud push and restore, logout), the skin list, search, the track list and its
 * subtitle, queue seeding on click, online metadata and lyric lookup, starting playback, the card
 * and capsule small windows, shutdown, favorites and stepping back. Login handlers call
 * OnlineAccount and then judge success by whether Cloud.LoadAuth returns stored auth, after which
 * ReopenSettings rebuilds the section. Metadata writes go through Library, then ReloadKeepingView
 * and RefreshPlayingIf re-read them. The methods share the list state (_view, _queue, _listOrigin,
 * _searching) and the small-window fields, with _closed keeping a closing window hidden.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace Elteren {
    public sealed partial class MainWindow : Window {
        // 从「全部」点进来的那首之后，下一首从整个曲库随机挑一次
        private bool _randomNext;
        // 登录区下面那行结果
        private TextBlock _loginStatus = NewResultLine();
        // 小窗（卡片）和胶囊，开着时才有
        private MiniWindow? _mini;
        /// <summary>
        /// Null whenever the capsule is closed; its Closed handler clears it.
        /// </summary>
        private CapsuleWindow? _capsule;
        /// <summary>
        /// Set first thing in OnClosed so that when closing the main window also closes the card or
        /// capsule, their Closed handlers do not show the main window again.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Returns one of two layouts depending on whether Cloud.LoadAuth finds stored auth.
        /// Handlers close over the local controls, and after login or logout ReopenSettings
        /// rebuilds the block instead of changing it in place.
        /// </summary>
        private UIElement BuildAccountBlock() {
            // Local factory so every text input in this block has the same height, font and
            // padding; the PasswordBox below repeats these values by hand because it is not a
            // TextBox.
            TextBox Field(string tip, double width, Thickness margin) => new() {
                Width = width, Height = 34, FontSize = 12.5, Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center, Margin = margin, ToolTip = tip
            };

            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(Row("账号", "不周山工坊账号，一套身份跨应用；登录后可以把歌单和来源同步到云端。"));

            var auth = Cloud.LoadAuth();
            if (auth is null) {
                var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 12) };
                // The code-login body starts visible, which matches codeTab getting the active
                // background below.
                var codeBody = new StackPanel { Visibility = Visibility.Visible };
                var passBody = new StackPanel { Visibility = Visibility.Collapsed };

                var codeTab = AccountButton("验证码登录");
                var passTab = AccountButton("密码登录");
                codeTab.Background = (Brush)FindResource("SurfaceBrush");
                // Switching tabs only toggles visibility, so text typed in the hidden body stays.
                codeTab.Click += (_, _) => { SetTabActive(codeTab, true);  SetTabActive(passTab, false); codeBody.Visibility = Visibility.Visible; passBody.Visibility = Visibility.Collapsed; };
                passTab.Click += (_, _) => { SetTabActive(codeTab, false); SetTabActive(passTab, true);  codeBody.Visibility = Visibility.Collapsed; passBody.Visibility = Visibility.Visible; };
                tabBar.Children.Add(codeTab);
                tabBar.Children.Add(passTab);

                var codeRow = new StackPanel { Orientation = Orientation.Horizontal };
                var phone = Field("11 位手机号", 190, new Thickness(0));
                var code = Field("收到的验证码", 120, new Thickness(10, 0, 0, 0));
                var send = new Button { Content = "发送验证码", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
                var codeLogin = new Button { Content = "登录", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(10, 0, 0, 0) };
                // Counts the resend cooldown down once per second through the shared counter left.
                var cooldown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                var left = 0;
                cooldown.Tick += (_, _) => {
                    // Trace from left = 60: the first tick shows 59, the 59th shows 1, and the
                    // 60th reaches 0, stops the timer and re-enables the button as 重新发送.
                    if (--left <= 0) {
                        cooldown.Stop();
                        send.IsEnabled = true;
                        send.Content = "重新发送";
                    } else {
                        send.Content = $"{left} 秒后重发";
                    }
                };
                send.Click += async (_, _) => {
                    var phoneStr = phone.Text.Trim();
                    // Only a length check of at least 6 characters is made here; the number's
                    // format is not checked.
                    if (phoneStr.Length < 6) {
                        SetLoginStatus("请先输入至少 6 位的手机号。", true);
                        return;
                    }
                    BarMeta.Text = "正在发送验证码…";
                    try {
                        await OnlineAccount.GetCodeForLoginAsync(phoneStr);
                        BarMeta.Text = "验证码已发送，请留意收信。";
                        SetLoginStatus("验证码已发送。", isError: false);
                        code.Clear();
                        code.Focus();
                    } catch (Exception ex) {
                        ReportErrorSoft(ex);
                        BarMeta.Text = "发送失败";
                        SetLoginStatus($"发送失败：{ex.Message}", isError: true);
                    }
                    // This runs after the try/catch, so the 60-second lockout starts after a
                    // failed send as well as a successful one.
                    left = 60;
                    // Stopping before Start makes the next tick come a full second from now.
                    cooldown.Stop();
                    send.IsEnabled = false;
                    send.Content = "60 秒后重发";
                    cooldown.Start();
                };
                // Success is judged by reading stored auth after the call rather than from
                // anything the call returns; on failure the message comes from the
                // last_login_error setting.
                codeLogin.Click += async (_, _) => {
                    var phoneText = phone.Text.Trim();
                    if (phoneText.Length < 6) {
                        SetLoginStatus("请先输入手机号。", true);
                        return;
                    }
                    var verification = code.Text.Trim();
                    // Verification codes shorter than 4 characters are rejected before any network
                    // call.
                    if (verification.Length < 4) {
                        SetLoginStatus("请输入收到的验证码。", true);
                        return;
                    }
                    BarMeta.Text = "正在登录…";
                    await OnlineAccount.LoginWithCodeAsync(phoneText, verification);
                    if (Cloud.LoadAuth() is not null)
                    {
                        BarMeta.Text = "登录成功。";
                        SetLoginStatus("登录成功。", isError: false);
                        // Rebuilding settings switches this section to the logged-in layout; the
                        // push runs without being awaited and reports through a toast.
                        ReopenSettings();
                        _ = SyncNowAsync();
                    }
                    else
                    {
                        BarMeta.Text = "登录失败";
                        var msg = string.IsNullOrEmpty(Library.GetSetting("last_login_error")) ? "登录失败。" : Library.GetSetting("last_login_error");
                        SetLoginStatus(msg, isError: true);
                    }
                };
                codeRow.Children.Add(phone);
                codeRow.Children.Add(code);
                codeRow.Children.Add(send);
                codeRow.Children.Add(codeLogin);
                codeBody.Children.Add(codeRow);

                var passRow = new StackPanel { Orientation = Orientation.Horizontal };
                var account = Field("手机号或用户名", 200, new Thickness(0));
                var password = new PasswordBox { Width = 200, Height = 34, FontSize = 12.5, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                var passLogin = new Button { Content = "登录", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(10, 0, 0, 0) };
                passLogin.Click += async (_, _) => {
                    BarMeta.Text = "正在登录…";
                    // Snapshot of the stored error before this attempt. If the value after a
                    // failure is the same, it is treated as left over from an earlier attempt and
                    // the generic text is shown instead; for example a stored "密码错误" that this
                    // attempt did not rewrite becomes "登录失败。".
                    var before = Library.GetSetting("last_login_error");
                    var accountText = account.Text.Trim();
                    // BarMeta was already set to 正在登录…, so this early return resets it to 登录失败.
                    if (accountText.Length == 0) {
                        BarMeta.Text = "登录失败";
                        SetLoginStatus("请输入账号。", isError: true);
                        return;
                    }
                    await OnlineAccount.LoginWithPasswordAsync(accountText, password.Password);
                    if (Cloud.LoadAuth() is not null)
                    {
                        BarMeta.Text = "登录成功。";
                        SetLoginStatus("登录成功。", isError: false);
                        ReopenSettings();
                        _ = SyncNowAsync();
                    }
                    else
                    {
                        BarMeta.Text = "登录失败";
                        var msg = string.IsNullOrEmpty(Library.GetSetting("last_login_error")) ? "登录失败。" : Library.GetSetting("last_login_error");
                        if (before == msg)
                        {
                            msg = "登录失败。";
                        }
                        SetLoginStatus(msg, isError: true);
                    }
                };
                passRow.Children.Add(account);
                passRow.Children.Add(password);
                passRow.Children.Add(passLogin);
                passBody.Children.Add(passRow);

                panel.Children.Add(tabBar);
                panel.Children.Add(codeBody);
                panel.Children.Add(passBody);
                // Reassigning the field makes SetLoginStatus write into the line placed in this
                // layout.
                panel.Children.Add(_loginStatus = NewResultLine());
                panel.Children.Add(new TextBlock {
                    Text = "不登录也能一直用，只是歌单、来源和昵称不会跟别的设备同步。",
                    FontSize = 11.5, Foreground = (Brush)FindResource("Ink45Brush"), Margin = new Thickness(0, 10, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                return panel;
            }

            // The local nickname setting wins; the auth user name is the fallback, and if both are
            // blank the header shows the generic account name.
            var nick = Library.GetSetting("nickname");
            if (string.IsNullOrWhiteSpace(nick)) {
                nick = auth.Value.user;
            }

            panel.Children.Add(new TextBlock {
                Text = $"已登录：{(string.IsNullOrWhiteSpace(nick) ? "不周山工坊账号" : nick)}",
                FontSize = 13, Foreground = (Brush)FindResource("Ink70Brush"), Margin = new Thickness(0, 2, 0, 12)
            });

            var nickRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            nickRow.Children.Add(new TextBlock { Text = "昵称", FontSize = 12, Foreground = (Brush)FindResource("Ink45Brush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            var nickBox = Field("游山系列（含手机版）通用", 200, new Thickness(0));
            nickBox.Text = nick ?? "";
            var saveNick = new Button { Content = "保存昵称", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
            // Blank input is ignored; the status text is set once SetProfileAsync returns, without
            // checking a result.
            saveNick.Click += async (_, _) => {
                var nickText = nickBox.Text.Trim();
                if (string.IsNullOrEmpty(nickText)) {
                    return;
                }

                await OnlineAccount.SetProfileAsync(nickname: nickText);
                BarMeta.Text = "昵称已更新。";
            };
            nickRow.Children.Add(nickBox);
            nickRow.Children.Add(saveNick);
            panel.Children.Add(nickRow);

            var syncRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            var push = new Button { Content = "同步到云端", Style = (Style)FindResource("GhostButton") };
            push.Click += async (_, _) => await SyncNowAsync();
            var pull = new Button { Content = "从云端恢复", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
            // The button stays disabled for the whole restore, and finally re-enables it even when
            // the confirmation is cancelled or an exception is shown.
            pull.Click += async (_, _) => {
                pull.IsEnabled = false;

                try {
                    if (MessageBox.Show(
                            $"确定要从云端恢复单曲吗？\n\n这会把本地与 {auth.Value.user} 绑定的曲库、封面和资源覆盖成云端备份。",
                            "恢复确认", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) {
                        return;
                    }

                    BarMeta.Text = "正在恢复云端数据…";
                    // error is null on success; applied counts how many changes were applied, with
                    // 0 meaning the local data already matched.
                    var (applied, error) = await ElterenSync.RestoreAsync();

                    var now = CloudProfileContextStore.GetContextNowSeconds();
                    // The profile context's AccountUser replaces the auth user name when it is
                    // present and non-empty, and that name is used for storing the status and for
                    // the account line.
                    var effectiveUser = auth.Value.user;
                    var context = CloudProfileContextStore.Resolve(auth.Value.user);
                    if (context is not null && !string.IsNullOrEmpty(context.Value.AccountUser)) {
                        effectiveUser = context.Value.AccountUser;
                    }

                    var status = new SyncUiStatus(error is null, applied, error, now, effectiveUser);

                    // The status is stored under the effective user before being applied, so both
                    // use the same key.
                    CloudProfileContextStore.RememberSyncStatus(effectiveUser, status);
                    CloudProfileContextStore.ApplySyncStatus(status);

                    if (error is null) {
                        UiStatePublisher.Current.Publish(ui => {
                            ui.AccountStatus = effectiveUser is null
                                ? "尚未登录账号"
                                : $"当前账户：{effectiveUser}";
                        });
                        BarMeta.Text = applied > 0 ? $"云端数据恢复完成（{applied} 次应用）" : "云端数据已是最新";
                        // Reloads library, volume and playlists so the window reflects the
                        // restored data.
                        RestoreStateIntoApp();
                    } else {
                        BarMeta.Text = "恢复失败";
                        MessageBox.Show($"从云端恢复失败：{error}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                } catch (Exception ex) {
                    BarMeta.Text = "恢复失败";
                    MessageBox.Show($"从云端恢复出错：{ex.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                } finally {
                    pull.IsEnabled = true;
                }
            };
            var logout = new Button { Content = "退出登录", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
            // Rebuilding settings after logout brings back the login form.
            logout.Click += (_, _) => { OnlineAccount.Logout(); ReopenSettings(); };
            syncRow.Children.Add(push);
            syncRow.Children.Add(pull);
            syncRow.Children.Add(logout);
            panel.Children.Add(syncRow);

            return panel;
        }

        // 登录区下面那行结果：出错用朱砂色，成功用淡墨
        private void SetLoginStatus(string message, bool isError) {
            _loginStatus.Text = message;
            _loginStatus.Foreground = (Brush)FindResource(isError ? "AccentBrush" : "Ink45Brush");
        }

        private void SetTabActive(Button tab, bool active) {
            // Inactive tabs get a transparent background; the active one uses SurfaceBrush, the
            // same brush the code tab starts with.
            tab.Background = active ? (Brush)FindResource("SurfaceBrush") : Brushes.Transparent;
        }

        // 只记日志，不弹窗：界面上已经有那行结果了
        private void ReportErrorSoft(Exception ex) {
            Program.Log("[account] " + ex.Message);
        }

        /// <summary>把本机的歌单、来源和设置推到云端，结果从底栏报。</summary>
        private async Task SyncNowAsync() {
            // The toast shows the error text when the push fails, and a generic 同步失败 if there is
            // none.
            Cloud.Result r = await Cloud.PushAsync();
            Toast(r.Ok ? "已同步到云端" : r.Error ?? "同步失败");
        }

        /// <summary>云端恢复并进来之后：曲库、音量、歌单栏都按新的重读一遍。</summary>
        private void RestoreStateIntoApp() {
            // Reloads the library and current view first, then volume, and rereads playlists
            // before RebuildRail so the rail shows the restored playlists.
            ReloadKeepingView();
            ApplySavedVolume();
            _playlists = Library.Playlists();
            RebuildRail(_page);
        }

        private UIElement BuildSkins() {
            var stack = new StackPanel();
            // Each key is a (display name, skin key) pair; the current skin is matched by display
            // name while the click applies by key.
            foreach (var entry in SkinSets.Keys) {
                var (skinName, skinKey) = entry;
                var chosen = skinName == _skin;
                var button = new Button {
                    Content = chosen ? ("✓  " + skinName) : skinName,
                    Style = (Style)FindResource("GhostButton"),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10),
                    Tag = skinKey, FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = chosen ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("Ink70Brush"),
                    Background = chosen ? (Brush)FindResource("PaperDeepBrush") : Brushes.Transparent
                };
                // Reselecting the skins page redraws this list so the checkmark moves to the new
                // skin.
                button.Click += (_, _) => { ApplySkin(skinKey); SelectPage("skins"); };
                stack.Children.Add(button);
            }
            return stack;
        }

        /// <summary>
        /// An empty box leaves search mode only if it was active; any non-empty keyword shows the
        /// track page in Search mode with the rail deselected, and a zero count replaces the
        /// subtitle with a hint.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e) {
            var keyword = SearchBox.Text.Trim();
            SearchHint.Visibility = string.IsNullOrEmpty(keyword) ? Visibility.Visible : Visibility.Collapsed;
            if (string.IsNullOrEmpty(keyword)) {
                if (_searching) {
                    BackToRail();
                }
                return;
            }
            _searching = true;
            PageAlbums.Visibility = Visibility.Collapsed;
            PageNow.Visibility = Visibility.Collapsed;
            PagePlain.Visibility = Visibility.Collapsed;
            PageTracks.Visibility = Visibility.Visible;
            SelectRail(null);
            var hit = Library.CountSearch(keyword);
            ShowListPage(ListMode.Search, "搜索", hit, keyword);
            if (hit == 0) {
                SetTracksSub("0 首 · 没找到，换个词试试");
            }
        }

        private void BackToRail() {
            // _searching is cleared before the box is emptied, so the TextChanged that the
            // assignment raises returns without calling BackToRail again.
            _searching = false;
            if (SearchBox.Text.Length > 0) {
                SearchBox.Text = "";
            }
            // Falls back to the "all" page when no rail item is selected or its tag is not a
            // string.
            var tag = (((Rail.SelectedItem as ListBoxItem)?.Tag) as string) ?? "all";
            SelectPage(tag);
        }

        private void RefreshTracks(IEnumerable<Track> tracks, string title) {
            // Materialized once so the count and the rows passed to ShowListPage come from the
            // same list.
            var list = tracks.ToList();
            ShowListPage(ListMode.Fixed, title, list.Count, "", list);
        }

        private void SetTracksSub(string? overrideText = null) {
            // Up to 600 tracks only the total is shown; above that the loaded and total counts
            // show, e.g. 200 of 1500 gives "已显示 200 / 1500 首 · 往下滚继续加载".
            _subPlain = overrideText ?? (_listTotal <= 600
                ? $"{_listTotal} 首"
                : $"已显示 {_paged.Count} / {_listTotal} 首 · 往下滚继续加载");

            // With more than one track selected the selection hint replaces the plain text, which
            // is kept in _subPlain to restore later; the batch size is remembered in _lastBatch.
            var batch = BatchOf().Count;
            _lastBatch = batch;
            var text = batch > 1
                ? $"已选 {batch} 首 · 右键可批量加入队列 / 歌单 / 收藏"
                : _subPlain;
            // The TextBlock is only assigned when the text changes.
            if (text != TracksSub.Text) {
                TracksSub.Text = text;
            }
        }

        private void ShowRecent() {
            // Looks up the 80 most recent fingerprints and loads their tracks.
            var recentTracks = Library.TracksByFingerprint(Library.RecentFingerprints(80));
            PageTracks.Visibility = Visibility.Visible;
            RefreshTracks(recentTracks, "最近播放");
            if (recentTracks.Count == 0) {
                SetTracksSub("还没开始听 · 放过的歌会按时间倒序排在这里");
            }
        }

        private void OnTrackClick(object sender, MouseButtonEventArgs e) {
            // Rows carry their Track in Tag; anything else is ignored.
            if (sender is not FrameworkElement row || row.Tag is not Track track) {
                return;
            }

            // The queue is seeded before playback so it reflects the list the track was clicked
            // in.
            SeedQueue(track);
            PlayTrack(track);
        }

        /// <summary>
        /// A non-empty queue is left alone. From "all" only the random flag is set; from an album,
        /// artist, folder or playlist list every track after the clicked one in _view is appended.
        /// Example: clicking index 3 of 10 queues indices 4 to 9, six tracks; the last track, or
        /// one not found in _view, queues nothing.
        /// </summary>
        private void SeedQueue(Track t) {
            _randomNext = false;
            if (_queue.Count > 0) {
                return;
            }

            if (_listOrigin == "all") {
                _randomNext = true;
                return;
            }

            if (_listOrigin != "album" && _listOrigin != "artist" && _listOrigin != "folder" && _listOrigin != "playlist") {
                return;
            }

            var i = _view.FindIndex(x => x.Fingerprint == t.Fingerprint);
            if (i < 0 || i >= _view.Count - 1) {
                return;
            }

            for (var k = i + 1; k < _view.Count; k++) {
                _queue.Add(_view[k]);
            }

            // Anything other than album, artist or folder here can only be a playlist, given the
            // check above.
            var kind = _listOrigin switch {
                "album" => "本专辑",
                "artist" => "本歌手",
                "folder" => "这个文件夹",
                _ => "本歌单",
            };
            // The toast is skipped in ShotMode.
            if (!ShotMode) {
                Toast($"{kind}另外 {_queue.Count} 首已进队列");
            }

            // If the queue page is open, reselecting it shows the tracks just added.
            if (Rail.SelectedItem is ListBoxItem item && item.Tag as string == "queue") {
                SelectPage("queue");
            }
        }

        private void OnTrackRightClick(object sender, MouseButtonEventArgs e) {
            if (sender is not FrameworkElement row || row.Tag is not Track track) {
                return;
            }

            var menu = BuildTrackMenu(track);
            menu.PlacementTarget = (UIElement)sender;
            menu.IsOpen = true;
            // Marking the event handled stops the right-click from reaching the row's parents.
            e.Handled = true;
        }

        private async void OnAlbumClick(object sender, MouseButtonEventArgs e) {
            if (sender is not FrameworkElement card || card.Tag is not AlbumGroup album) {
                return;
            }

            // Track loading runs on the thread pool; the list is then shown with origin "album",
            // so clicking a track in it queues the rest of the album.
            var tracks = await Task.Run(album.EnsureTracks);
            SelectPage("all");
            SelectRail("all");
            ShowListPage(ListMode.Fixed, album.Name, tracks.Count, "", tracks, "album");
        }

        /// <summary>
        /// Search failure and zero hits each end with a message; otherwise the user picks a
        /// candidate, and cancelling or choosing nothing writes nothing.
        /// </summary>
        private async void EnrichTrack(Track t) {
            BarMeta.Text = "正在查询信息…";
            List<Candidate> hits;
            try {
                hits = await Online.SearchAsync(t);
            } catch (Exception ex) {
                BarMeta.Text = "查询失败";
                MessageBox.Show(this, $"联网查资料失败：{ex.Message}", "在线补资料", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resets the bar text once the search has returned.
            BarMeta.Text = "还没开始";
            if (hits.Count == 0) {
                MessageBox.Show(this, "「" + t.Title + "」没搜到像样的资料。\n\n曲名里多余的后缀（Live、伴奏这类）已经自动去掉再搜了，还是搜不到就多半是这首歌本身没被在线曲库收进去。", "在线补资料", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new CandidateDialog(t, hits) { Owner = this };
            if (picker.ShowDialog() != true || picker.Chosen is null) {
                return;
            }

            await ApplyChosenCandidateAsync(t, picker.Chosen, picker.CoverOnly);
        }

        private async Task ApplyChosenCandidateAsync(Track t, Candidate c, bool coverOnly) {
            // If the detail panel shows this track, its undo is dropped and hidden because the
            // stored fields are about to be replaced.
            if (_detail?.Fingerprint == t.Fingerprint) {
                _detailUndo = null;
                DfUndo.Visibility = Visibility.Collapsed;
            }

            try {
                var (cover, year) = await Online.FetchAlbumExtraAsync(c);
                if (coverOnly) {
                    // In cover-only mode a candidate without a cover is refused and nothing is
                    // saved.
                    if (cover is not { Length: > 0 }) {
                        MessageBox.Show(this, "这个候选没有封面，换一个试试。", "在线补资料", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    Library.SaveMetadata(t.Fingerprint, null, null, null, null, cover, false, true);
                    await Online.CacheCoverAsync(cover);
                    // Both branches run Covers.Forget, ReloadKeepingView and RefreshPlayingIf in
                    // this order so the list and the playing track pick up what was just saved.
                    Covers.Forget();
                    ReloadKeepingView();
                    RefreshPlayingIf(t.Fingerprint);
                    BarMeta.Text = "封面已换上";
                    return;
                }

                // For the year field, the year from the album lookup is used first, then the
                // candidate's year, then the track's existing year. The track number is always
                // kept from the local track.
                Library.SaveDetail(t.Fingerprint, c.Title, c.Artist, c.Album, year ?? c.Year ?? t.Year, t.TrackNo, c.Genre ?? t.Genre, cover, 1);
                // In the full path a missing cover does not stop the save; caching is just
                // skipped.
                if (cover is { Length: > 0 }) {
                    await Online.CacheCoverAsync(cover);
                }

                Covers.Forget();
                ReloadKeepingView();
                RefreshPlayingIf(t.Fingerprint);
                BarMeta.Text = "已补「" + c.Title + "」的资料";
            } catch (Exception ex) {
                MessageBox.Show(this, "写入失败：" + ex.Message, "在线补资料", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void DownloadLyric(Track t) {
            BarMeta.Text = "正在查询信息…";
            // A null result means no lyric was found, and nothing is saved.
            var hit = await Online.FetchLyricAsync(t);
            if (hit is null) {
                BarMeta.Text = "还没开始";
                MessageBox.Show(this, "「" + t.Title + "」没找到歌词。", "在线下歌词", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The last argument is true when the text contains a '[' character.
            Library.SaveLyricText(t.Fingerprint, hit.Text, hit.Source, hit.Text.Contains('['));
            // The line count shown in the bar comes from parsing the saved text with Lrc.Parse.
            var lines = Lrc.Parse(hit.Text).Count;
            // The menu can fetch for any track; only the playing one is reloaded into the lyric panel.
            RefreshPlayingIf(t.Fingerprint);
            BarMeta.Text = $"歌词已存（{lines} 行 · {Online.Code(hit.Source)}）";
        }

        private async void EnrichMissing() {
            // EnsureFull runs before AutoFill walks _all, and the callback writes "i/total ·
            // title" to the bar for each track.
            EnsureFull();
            var result = await AutoFill.RunAsync(_all, _all.Count, (i, total, track) => {
                BarMeta.Text = $"补资料 {i}/{total} · {track.Title}";
            });

            BarMeta.Text = "还没开始";
            // The view is reloaded only when at least one track was a target.
            if (result.Targets > 0) {
                ReloadKeepingView();
            }

            var summary = result.Targets == 0
                ? "每首的封面、艺人、专辑和歌词都齐了，没有要补的。"
                : $"扫了 {result.Targets} 首：{result.Applied} 首补上资料，{result.Lyriced} 首补上歌词。\n\n补错了可以在曲目右键里重新选。";
            MessageBox.Show(this, summary, "批量补全", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>补全之后把当前视图按原标题/原页重新读一遍：查询条件不变，只刷内容。</summary>
        private void ReloadKeepingView() {
            // Tag, title, mode, needle, search flag and the current rows are captured before
            // LoadLibrary so the view can be rebuilt from what was showing before the reload.
            var tag = ((Rail.SelectedItem as ListBoxItem)?.Tag as string) ?? "all";
            var title = _viewTitle;
            var mode = _listMode;
            var needle = _needle;
            var wasSearching = _searching;
            var before = _view.ToList();
            LoadLibrary();

            // A search is re-run with the same needle, so its count reflects the reloaded library.
            if (wasSearching && mode == ListMode.Search && needle.Length > 0) {
                ShowListPage(ListMode.Search, "搜索", Library.CountSearch(needle), needle);
                return;
            }

            // A non-fixed list on the "all" page is rebuilt by reselecting that page.
            if (mode != ListMode.Fixed && tag == "all") {
                SelectPage("all");
                return;
            }

            // A fixed list without a title cannot be redrawn, so the view is left as LoadLibrary
            // left it.
            if (title is not { Length: > 0 }) {
                return;
            }

            var fingerprints = before.Select(t => t.Fingerprint).ToList();
            // The same fingerprints are reloaded to get fresh metadata; if none come back, the old
            // Track objects are shown rather than an empty list.
            var reloaded = fingerprints.Count > 0 ? Library.TracksByFingerprint(fingerprints) : new List<Track>();
            RefreshTracks(reloaded.Count > 0 ? reloaded : before, title);
        }

        public void PlayTrack(Track t) {
            try {
                // Progress of the track being left is saved before the player opens the new one.
                SaveProgressNow(false);
                _player.Open(t);
                _player.Play();
                ShowTrackInfo(t);
                LoadLyric(t);
                Library.RecordPlay(t.Fingerprint);
                PublishSync(TimeSpan.Zero, true);
                // Progress tracking restarts at 0 for the new fingerprint. Any exception in these
                // steps is reported in the bar instead of being thrown.
                _savedAt = 0;
                _savedFp = t.Fingerprint;
                RefreshPlayingMarks();
                FollowDetail(t);
            } catch (Exception ex) {
                BarMeta.Text = ex.Message;
            }
        }

        private void OnOpenNow(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
            SelectPage("now");
        }

        private void PlayRandom() {
            // An empty library and a null random pick each get their own message.
            if (_total == 0) {
                BarMeta.Text = "库里还没有歌，先加一个目录。";
                return;
            }
            var random = Library.RandomTrack();
            if (random is null) {
                BarMeta.Text = "没挑到歌，稍后再试。";
                return;
            }
            PlayTrack(random);
        }

        public void Prev() => OnPrev();

        public void SeekToPublic(TimeSpan at) {
            // No-op without a loaded track; the displayed position is read back from the player
            // after the seek.
            if (!_player.HasTrack) return;
            _player.Position = at;
            UpdatePosition(_player.Position);
        }

        /// <summary>卡片小窗：置顶跟设置走，开着时主窗先收起来。</summary>
        private void ShowMini() {
            // The card is created once and reused; Topmost and the pin menu follow _pinned, and
            // its Closed handler clears the field and may bring the main window back.
            if (_mini is null) {
                _mini = new MiniWindow(this) { Topmost = _pinned };
                _mini.PinMenu.IsChecked = _pinned;
                _mini.Closed += (_, _) => { _mini = null; ShowIfNoSmallWindow(); };
            }
            _mini.Show();
            _mini.Refresh();
            // The card is shown and stored before the capsule closes, so the capsule's Closed
            // handler sees a small window still open and leaves the main window hidden.
            _capsule?.Close();
            Hide();
        }

        /// <summary>胶囊：比卡片更小；从卡片点过来时卡片关掉，主窗也收起来。</summary>
        private void ShowCapsule() {
            // Same pattern as the card: created once, Topmost from _pinned, the field cleared on
            // close.
            if (_capsule is null) {
                _capsule = new CapsuleWindow(this) { Topmost = _pinned };
                _capsule.Closed += (_, _) => { _capsule = null; ShowIfNoSmallWindow(); };
            }
            _capsule.Show();
            _capsule.Refresh();
            // The capsule is already set when the card closes, so the main window stays hidden.
            _mini?.Close();
            Hide();
        }

        // 小窗都关了、主窗又收着：把主窗放出来，免得整个程序看不见
        private void ShowIfNoSmallWindow() {
            if (_mini is null && _capsule is null && !IsVisible && !_closed) Show();
        }

        /// <summary>小窗跟着刷；每个进度 tick 都调，只刷开着的那个。</summary>
        private void UpdateMini() {
            // Hidden small windows are not refreshed.
            if (_mini is { IsVisible: true }) _mini.Refresh();
            if (_capsule is { IsVisible: true }) _capsule.Refresh();
        }

        /// <summary>回主窗：小窗、胶囊收掉，主窗放出来、还原、拿到前台。</summary>
        public void BackToMain() {
            // Closing the small windows can already re-show the main window through their
            // handlers; the explicit Show covers the case where none was open.
            _mini?.Close();
            _capsule?.Close();
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>真退出（歌词窗菜单「关闭」、换新版）：关主窗，收尾在 OnClosed，再让程序退。</summary>
        internal void CloseApp() {
            Close();
            // Application.Current is null-checked before Shutdown.
            Application.Current?.Shutdown();
        }

        /// <summary>
        /// Closing the main window ends the program: progress is saved, the desktop lyric, card and
        /// capsule windows close with it, and the tray icon and the LAN server go away. A staged
        /// update is swapped in after the exit (probe windows leave it alone).
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            // Set before the small windows are closed below, so their Closed handlers find _closed
            // true and do not show this window.
            _closed = true;
            SaveProgressNow(finished: false);
            _deskLyric?.Close();
            _mini?.Close();
            _capsule?.Close();
            _tray?.Dispose();
            // Errors while disposing the LAN server are swallowed so the rest of the shutdown
            // still runs.
            try { _lan?.Dispose(); } catch { }
            _lan = null;
            _player.Dispose();
            // Skipped in ShotMode.
            if (!ShotMode) Update.LaunchAndExit(25);
            base.OnClosed(e);
        }

        public void ShowCapsulePublic() => ShowCapsule();
        public void PlayRandomPublic() => PlayRandom();
        public void ToggleMutePublic() => OnVolumeMute(VolumeSlider, new RoutedEventArgs());
        /// <summary>
        /// Slider values at or below 0.001 count as muted.
        /// </summary>
        public bool IsMuted => VolumeSlider.Value <= 0.001;

        public async Task FetchMetaForCurrentAsync() {
            var track = _player.Current;
            // Nothing is fetched when no track is loaded or when it already has both Cover and
            // RawMime.
            if (track is null || (track.Cover is not null && track.RawMime is not null)) {
                return;
            }

            try {
                var hits = await Online.SearchAsync(track);
                var best = Online.Score(hits, track).best;
                // The best match is written only when the app trusts it, by the rule 批量补资料 uses.
                if (best is not null && Library.ApplyCandidateDetail(track, best)) {
                    if (best.CoverUrl is { Length: > 0 } cover) await Online.CacheCoverAsync(cover);
                    // The result may arrive after the track changed. Info is refreshed only if the
                    // same track is still playing.
                    Dispatcher.Invoke(() => {
                        Covers.Forget();
                        RefreshPlayingIf(track.Fingerprint);
                    });
                }
            } catch { }
        }

        private void SetFavorite(Track t, bool on) {
            try {
                // Mode=ReadWrite opens the existing database file without creating it.
                using var conn = new SqliteConnection($"Data Source={Library.DbPath};Mode=ReadWrite");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // INSERT OR IGNORE makes favoriting an already favorited track a no-op; $t is
                // bound only for the insert, the only statement that uses it.
                cmd.CommandText = on
                    ? "INSERT OR IGNORE INTO favorite(fingerprint, added_at) VALUES($f, $t)"
                    : "DELETE FROM favorite WHERE fingerprint = $f";
                cmd.Parameters.AddWithValue("$f", t.Fingerprint);
                if (on) {
                    cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                }

                cmd.ExecuteNonQuery();
                // The in-memory flag changes only after the statement runs; on an exception it
                // keeps its old value and the error goes to standard error.
                t.Favorite = on;
            } catch (Exception ex) {
                Console.Error.WriteLine("[fav] " + ex.Message);
            }
        }

        private void OnPrev() {
            var track = _player.Current;
            // With an empty view the library's neighbor of the current track is used; with no
            // current track nothing happens.
            if (_view.Count == 0) {
                if (track is not null) {
                    var previous = Library.NeighborTrack(track.Fingerprint, false);
                    if (previous is not null) {
                        PlayTrack(previous);
                    }
                }
                return;
            }
            var at = track is null ? -1 : _view.FindIndex(x => x.Fingerprint == track.Fingerprint);
            // Index 0 or -1 (not found, or no current track) wraps to the last row; e.g. in a view
            // of 5 with the current track at index 0, index 4 plays.
            var prev = at > 0 ? _view[at - 1] : _view[^1];
            PlayTrack(prev);
        }
    }
}
