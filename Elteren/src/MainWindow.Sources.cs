/*
 * Builds the Sources page, the LAN cast block and the playlists page as WPF element trees, and
 * runs the actions their buttons start. Each action sets the shared _flash message and calls
 * SelectPage, and BuildSources shows that message when it builds the page. Slow work (folder
 * scans, remote list imports, cover downloads) runs off the UI thread through Task.Run. Only after
 * it returns on the UI thread does the code call LoadLibrary and then SelectPage again, so the
 * page shows the new data and the result message. _lan and _lanUrls hold the cast server and its
 * addresses; ToggleLan fills them and BuildLanBlock renders them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using Renci.SshNet;
using TagLib;
using FileAttributes = System.IO.FileAttributes;

namespace Elteren;

/// <summary>
/// 「来源」页——加歌和管理来源。
/// 「添加音乐目录」打开文件夹对话框，选好就扫。「重新扫描」把全部本地来源再过一遍；
/// 「移除」只删库里的记录，来源目录里的文件不动。设置里「换一个」切换封面缓存所在的目录，
/// 换目录后封面会重新下载一份。
/// </summary>
public sealed partial class MainWindow
{
    // 局域网投送开着时的服务；null = 没开
    LanServer? _lan;

    /// <summary>来源页的副标题。</summary>
    string SourcesSubtitle => $"{RealSources().Count} 个来源 · 加歌和管理来源";

    /// <summary>来源页：加来源 / 重扫 / 远程源 / 移除。</summary>
    UIElement BuildSources()
    {
        // Children are added top to bottom in display order: button bar, help text, optional flash
        // line, one row per source (or an empty hint), the remote folder header with its rows,
        // then the cast hint.
        StackPanel panel = new StackPanel();
        StackPanel bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 20)
        };
        Button add = new Button
        {
            Content = "添加音乐目录",
            Style = (Style)FindResource("GhostButton")
        };
        Button rescan = new Button
        {
            Content = "重新扫描",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(10, 0, 0, 0)
        };
        // RescanAll only starts the background scan and returns, so the click handler never blocks
        // the window.
        rescan.Click += delegate
        {
            RescanAll();
        };
        Button addRemote = new Button
        {
            Content = "添加远程源…",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The async handler lets the import be awaited without freezing the UI; the page is
        // rebuilt with progress and result messages from inside AddRemoteSource.
        addRemote.Click += async delegate
        {
            await AddRemoteSource();
        };
        add.Click += delegate
        {
            AddSource();
        };
        bar.Children.Add(add);
        bar.Children.Add(rescan);
        bar.Children.Add(addRemote);
        panel.Children.Add(bar);
        panel.Children.Add(new TextBlock
        {
            Text = "远程源支持什么",
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Ink45Brush"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "远程的东西有两种接法：\n一、远程音乐文件夹（下面这一段，推荐）——直接指一个放歌的目录就行。共享文件夹填 \\\\nas\\音乐 或者映射好的盘，用你登录 Windows 的那套凭据；SFTP 用密码或私钥，整条通道是加密的；WebDAV、FTP 和普通 HTTP 目录（浏览器打开就能看到文件列表的那种）用账号密码，走加密或不加密都可以。共享文件夹直接原地扫，不占本地空间；其余三种先把歌拉到本机缓存一份再入库，之后断网也能播、能拖进度、能整理。远端一律只读，不写不删；账号和密码只存在本机资料库里。\n\n二、曲目清单——填对方给你的一个清单地址，或者本机上一份写好的清单文件。另一台游山开着「局域网投送」时，把那边显示的地址原样填进来就能收到。清单里每首要能给出一个直接可播的地址；歌名、歌手、专辑这些没写就按文件本身认。一首歌在你库里的身份由本机自己算，清单里写的不作数。最多两万首。\n\n还不支持：在线音乐平台的歌单与会员曲库、局域网媒体服务器、别人自建的音乐库服务、手机投屏音频。这些都不是「一个能直接读的文件夹」，要接得另做导入器。\n\n远程源是只读的：能搜、能进队列、能收藏，但「重新扫描」和「整理文件」都不会碰清单型远程源；移除只删本机记录，不动对方文件。",
            FontSize = 12.0,
            LineHeight = 20.0,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Ink45Brush"),
            Margin = new Thickness(0, 0, 0, 18)
        });
        // The flash line appears only when an action has left a non-empty message in _flash before
        // rebuilding the page.
        if (_flash.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = _flash,
                FontSize = 12.0,
                Margin = new Thickness(0, 0, 0, 16),
                Foreground = (Brush)FindResource("AccentBrush")
            });
        }
        // RealSources drops "mirror" entries, so those never get a row or a remove button, and a
        // library holding only mirrors shows the empty hint.
        List<SourceInfo> sources = RealSources();
        foreach (SourceInfo source in sources)
        {
            panel.Children.Add(SourceRow(source));
        }
        if (sources.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "还没有来源。点上面「添加音乐目录」选一个放歌的文件夹。",
                FontSize = 13.0,
                Foreground = (Brush)FindResource("Ink45Brush")
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = "远程音乐文件夹",
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Ink45Brush"),
            Margin = new Thickness(0, 22, 0, 6)
        });
        panel.Children.Add(BuildStoreRows());
        panel.Children.Add(new TextBlock
        {
            Text = "要让手机用浏览器听这个库，去左栏「多端」。",
            FontSize = 12.0,
            Margin = new Thickness(0, 22, 0, 0),
            Foreground = (Brush)FindResource("Ink45Brush")
        });
        return panel;
    }

    /// <summary>局域网投送区块。</summary>
    UIElement BuildLanBlock()
    {
        // The block shows the state at build time and does not update itself, which is why
        // ToggleLan calls ShowCastPage after every start or stop.
        StackPanel panel = new StackPanel
        {
            Margin = new Thickness(0, 28, 0, 0)
        };
        panel.Children.Add(Row("局域网投送", "同一个 Wi-Fi 下，手机浏览器打开地址就能听这个库。"));
        TextBlock status = new TextBlock
        {
            Text = ((_lan == null) ? "未开启" : $"正在投送 · 端口 {_lan.Port}"),
            FontSize = 12.0,
            Margin = new Thickness(0, 2, 0, 10),
            Foreground = (Brush)((_lan == null) ? FindResource("Ink45Brush") : FindResource("AccentBrush"))
        };
        panel.Children.Add(status);
        StackPanel buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        Button toggle = new Button
        {
            Content = ((_lan == null) ? "开启投送" : "停止投送"),
            Style = (Style)FindResource("GhostButton")
        };
        toggle.Click += delegate
        {
            ToggleLan();
        };
        buttons.Children.Add(toggle);
        // The button is disabled while no address exists, and the click handler checks the count
        // again before indexing.
        Button copyFirst = new Button
        {
            Content = "复制地址",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(10, 0, 0, 0),
            IsEnabled = (_lanUrls.Count > 0)
        };
        copyFirst.Click += delegate
        {
            if (_lanUrls.Count != 0)
            {
                // Index 0 is always the loopback address, because ToggleLan adds it before any
                // network address.
                Clipboard.SetText(_lanUrls[0]);
                Toast("地址已复制");
            }
        };
        buttons.Children.Add(copyFirst);
        panel.Children.Add(buttons);
        if (_lanUrls.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "开启时可选择只在本机测试，或让同一 Wi-Fi 的手机连进来（Windows 可能弹一次防火墙授权）。",
                FontSize = 11.5,
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = (Brush)FindResource("Ink45Brush")
            });
        }
        // Each address gets its own row with its own Copy button; the foreach variable is fresh on
        // every pass, so each handler copies its own url.
        foreach (string url in _lanUrls)
        {
            DockPanel line = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Button copy = new Button
            {
                Content = "复制",
                Style = (Style)FindResource("GhostButton"),
                VerticalAlignment = VerticalAlignment.Center
            };
            copy.Click += delegate
            {
                Clipboard.SetText(url);
                Toast("地址已复制");
            };
            DockPanel.SetDock(copy, Dock.Right);
            line.Children.Add(copy);
            line.Children.Add(new TextBlock
            {
                Text = url,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.0,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            panel.Children.Add(line);
        }
        return panel;
    }

    void ToggleLan()
    {
        // When stopping, exceptions from Dispose are swallowed so the fields are still reset and
        // the page falls back to "未开启".
        if (_lan != null)
        {
            try
            {
                _lan.Dispose();
            }
            catch
            {
            }
            _lan = null;
            _lanUrls.Clear();
            ShowCastPage();
            Toast("投送已停止");
            return;
        }
        // Yes means all network interfaces, No means this machine only, and No is the default
        // button; Cancel leaves everything as it was.
        MessageBoxResult ans = MessageBox.Show("要不要让同一个 Wi-Fi 下的手机也能连？\n\n选「是」会绑定所有网卡，Windows 可能弹一次防火墙授权；\n选「否」只在本机测试。", "局域网投送", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
        if (ans == MessageBoxResult.Cancel)
        {
            return;
        }
        // The same token is put into every address as the ?t= query, so a copied link already
        // carries it.
        string token = LanServer.EnsureToken();
        LanServer lan = new LanServer(7788, token, ans == MessageBoxResult.Yes);
        // If Start throws (for example, port 7788 is already in use), the server is disposed and
        // _lan stays null, so no half-started server is kept.
        try
        {
            lan.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show("端口 7788 起不来：" + ex.Message, "局域网投送");
            lan.Dispose();
            return;
        }
        // _lan is assigned only after Start succeeds, which keeps the "running" state consistent
        // with a live server.
        _lan = lan;
        _lanUrls.Clear();
        _lanUrls.Add($"http://127.0.0.1:{lan.Port}/?t={token}");
        if (ans == MessageBoxResult.Yes)
        {
            IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            for (int i = 0; i < hostAddresses.Length; i++)
            {
                IPAddress address = hostAddresses[i];
                if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                {
                    _lanUrls.Add($"http://{address}:{lan.Port}/?t={token}");
                }
            }
        }
        ShowCastPage();
        Toast("投送已开启");
    }

    /// <summary>来源页里一个来源的那行：标签 / 路径 / 种类，右边是移除。</summary>
    UIElement SourceRow(SourceInfo s)
    {
        // Three columns: label and path take the spare width, while the kind badge and the remove
        // button size to their content.
        Grid grid = new Grid();
        grid.Margin = new Thickness(0, 0, 0, 4);
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        StackPanel texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        texts.Children.Add(new TextBlock
        {
            Text = s.Label,
            FontSize = 14.0,
            FontFamily = (FontFamily)FindResource("SerifFont")
        });
        texts.Children.Add(new TextBlock
        {
            Text = s.Root,
            FontSize = 11.5,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = (Brush)FindResource("Ink45Brush")
        });
        Grid.SetColumn(texts, 0);
        grid.Children.Add(texts);
        Border kindBadge = new Border
        {
            Background = (Brush)FindResource("PaperDeepBrush"),
            CornerRadius = new CornerRadius(9.0),
            Padding = new Thickness(9, 2, 9, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
            Child = new TextBlock
            {
                Text = s.Kind,
                FontSize = 10.5,
                Foreground = (Brush)FindResource("Ink45Brush")
            }
        };
        Grid.SetColumn(kindBadge, 1);
        grid.Children.Add(kindBadge);
        Button remove = new Button
        {
            Content = "移除",
            Style = (Style)FindResource("GhostButton"),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = s.Id
        };
        remove.Click += delegate
        {
            // The handler uses the captured SourceInfo, not the button's Tag, so RemoveSource gets
            // the label and root for its confirmation text.
            RemoveSource(s);
        };
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);
        return new Border
        {
            Child = grid,
            Padding = new Thickness(0, 12, 0, 12),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }

    async Task AddRemoteSource()
    {
        string address = Prompt("添加远程源", "把对方「局域网投送」页显示的地址原样贴进来，也可以填本机上一份清单文件的路径：", "");
        // Empty, whitespace-only or cancelled input ends here without changing anything.
        if (string.IsNullOrWhiteSpace(address))
        {
            return;
        }
        string token = "";
        if (address.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !address.Contains("?t=", StringComparison.Ordinal))
        {
            token = Prompt("添加远程源", "这份清单要令牌吗？没设就留空：", "");
        }
        // The progress message is shown before the await, so the page says the list is being read
        // while the import runs.
        _flash = "正在读清单 …";
        SelectPage("sources");
        // Task.Run moves the import off the UI thread; the await resumes on the UI thread, so the
        // page calls after it are allowed.
        RemoteSource.Result result = await Task.Run(() => RemoteSource.ImportAsync(address.Trim(), token));
        // On failure, LoadLibrary is not called and only the error text is shown.
        if (!result.Ok)
        {
            _flash = "导入失败：" + result.Error;
            SelectPage("sources");
            return;
        }
        // The library is reloaded before the success message, so the new tracks are visible when
        // the page is rebuilt.
        LoadLibrary();
        _flash = $"已接上「{result.Label}」，{result.Tracks} 首。";
        SelectPage("sources");
    }

    /// <summary>来源里除了 mirror 之外的那些。</summary>
    List<SourceInfo> RealSources()
    {
        // The comparison is ordinal and exact, so only Kind values spelled exactly "mirror" are
        // dropped.
        return (from s in _data.Sources
                where s.Kind != "mirror"
                select s).ToList();
    }

    void ChooseCacheDir()
    {
        // PickFolder returns null when the dialog is cancelled, and that case just returns.
        string cacheDir = Ui.PickFolder(this, "选一个放封面和歌手头像的目录", Library.CacheDir);
        if (cacheDir == null)
        {
            return;
        }
        // A non-null conflict names the library source that contains the chosen folder; such a
        // folder is refused so the cache does not sit inside a scanned source.
        string conflict = Library.CacheDirConflict(cacheDir);
        if (conflict != null)
        {
            MessageBox.Show("这个目录在曲库来源里（" + conflict + "），不能拿来做缓存目录。\n换个不在曲库里的目录。", "换个目录", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The change counts only if the write reports success and reading the setting back gives
        // the same string, compared ordinally. If the write fails, the read-back is skipped by
        // short-circuiting, and either failure keeps the old directory.
        if (!Library.SetSetting("cacheDir", cacheDir) || !StringComparer.Ordinal.Equals(Library.GetSetting("cacheDir"), cacheDir))
        {
            MessageBox.Show("设置没写进资料库（可能是资料库只读或被占用）。缓存目录没变。", "没改成", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Forget runs before the reload. RecacheCovers comes last and is async void, so this
        // method returns while the downloads are still going.
        Covers.Forget();
        _flash = "缓存目录已改成「" + cacheDir + "」，封面会重新下载一份。";
        LoadLibrary();
        SelectPage("settings");
        Toast("缓存目录已更新");
        RecacheCovers();
    }

    void ClearCache()
    {
        // Any result other than OK, including closing the dialog, aborts without deleting.
        if (MessageBox.Show("清空封面与歌手头像缓存？\n只删缓存目录里的 .img 文件，曲库里的音频一个不动。\n\n缓存目录：" + Library.CacheDir, "清空缓存", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        // The same deleted count goes into both the page message and the toast; the re-download
        // then starts right away.
        int deleted = Library.ClearCache();
        _flash = $"已清掉 {deleted} 个缓存文件。";
        LoadLibrary();
        SelectPage("settings");
        Toast($"已清掉 {deleted} 个缓存文件");
        RecacheCovers();
    }

    // 网上来的封面（http 的 cover_url）重新下到现在的缓存目录；下到了就把列表和正在听的封面刷一遍
    async void RecacheCovers()
    {
        EnsureFull();
        // Collects distinct http(s) cover URLs and drops nulls. For example, ten tracks of one
        // album that share a cover URL lead to a single download.
        var urls = _all.Select(t => t.CoverUrl).Where(u => u != null && u.StartsWith("http", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
        int got = 0;
        // Downloads run one after another, and got counts only those reported as cached.
        foreach (var url in urls) if (await Online.CacheCoverAsync(url!)) got++;
        // If nothing was downloaded, the views are left alone and not rebuilt.
        if (got == 0) return;
        Covers.Forget();
        ReloadKeepingView();
        // The pattern binds only a non-null current track, so the playing cover is refreshed only
        // while something is playing.
        if (_player.Current is { } playing) RefreshPlayingIf(playing.Fingerprint);
    }

    void AddSource()
    {
        // A null result means the dialog was cancelled.
        string folder = Ui.PickFolder(this, "选一个放音乐的目录（包括文件夹多层级所有歌曲）", null);
        if (folder == null)
        {
            return;
        }
        _flash = "正在扫描 " + folder + " …（大目录要等一会儿，窗口不会卡）";
        SelectPage("sources");
        // The scan runs on a pool thread. FromCurrentSynchronizationContext is captured here on
        // the UI thread, so the continuation may set _flash and rebuild the page.
        Task.Run(() => Scanner.Scan(folder, null, "local", null)).ContinueWith(delegate (Task<ScanResult> t)
        {
            if (t.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException to the innermost error, whose
                // message is shown.
                _flash = "扫描失败：" + ((t.Exception != null) ? t.Exception.GetBaseException().Message : "未知错误");
                SelectPage("sources");
            }
            else
            {
                // The scan result's own text becomes the page message.
                _flash = t.Result.ToString();
                LoadLibrary();
                SelectPage("sources");
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    void RescanAll()
    {
        // The snapshot is taken on the UI thread before the background work starts, so the worker
        // never reads _data.Sources. Kinds remote and mirror, and any root starting with http, are
        // left out.
        List<(string Label, string Root)> roots = (from s in _data.Sources
                                        where s.Kind is not ("remote" or "mirror") && !s.Root.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                        select (s.Label, s.Root)).ToList();
        if (roots.Count == 0)
        {
            _flash = "没有本地来源可以重扫。";
            SelectPage("sources");
            return;
        }
        _flash = $"正在重扫 {roots.Count} 个来源…（窗口不会卡）";
        SelectPage("sources");
        // A single background task scans the roots one after another and adds up the Added and
        // Missing counts.
        Task.Run(delegate
        {
            int added = 0;
            int missing = 0;
            List<string> skipped = new List<string>();
            foreach (var (label, root) in roots)
            {
                try
                {
                    ScanResult scanResult = Scanner.Scan(root, null, "local", null);
                    added += scanResult.Added;
                    missing += scanResult.Missing;
                }
                catch (Exception ex)
                {
                    // 某个来源的目录拿不到（拔掉的盘 / 改名了）：记下来接着扫别的，别让一个坏来源拖死整批
                    Program.Log("[rescan] " + root + " " + ex.Message);
                    skipped.Add(label);
                }
            }

            // Only skipped sources carry labels. For example, 3 roots with one failing and the
            // others adding 40 and 12 give "2 个来源，52 首" plus one skipped name.
            return (added, missing, skipped);
        }).ContinueWith(delegate (Task<(int Added, int Missing, List<string> Skipped)> t)
        {
            // This branch runs only if something outside the per-source try fails, because errors
            // from each source are caught inside the loop.
            if (t.IsFaulted)
            {
                _flash = "重扫失败：" + ((t.Exception != null) ? t.Exception.GetBaseException().Message : "未知错误");
                SelectPage("sources");
            }
            else
            {
                var (added, missing, skipped) = t.Result;
                string skippedNote = skipped.Count == 0 ? "" : $"跳过 {skipped.Count} 个（{string.Join("、", skipped)}）";
                _flash = $"重扫完成：{roots.Count - skipped.Count} 个来源，{added} 首，失联 {missing} 条。{skippedNote}";
                LoadLibrary();
                SelectPage("sources");
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    void RemoveSource(SourceInfo s)
    {
        // Any result other than OK cancels; the text states that files under the root stay where
        // they are.
        if (MessageBox.Show($"移除来源「{s.Label}」？\n\n只删库里的记录，{s.Root} 里的文件不动。", "移除来源", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        try
        {
            // Errors from removing the record are shown as a page message, and LoadLibrary is
            // skipped in that case.
            Scanner.RemoveSource(s.Id);
            _flash = "已移除「" + s.Label + "」。";
            LoadLibrary();
            SelectPage("sources");
        }
        catch (Exception ex)
        {
            _flash = "移除失败：" + ex.Message;
            SelectPage("sources");
        }
    }

    UIElement BuildPlaylists()
    {
        StackPanel panel = new StackPanel();
        Button create = new Button
        {
            Content = "新建歌单",
            Style = (Style)FindResource("GhostButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 18)
        };
        create.Click += delegate
        {
            CreatePlaylist();
        };
        panel.Children.Add(create);
        // With no playlists, only the create button and a hint are shown, and the method returns
        // early.
        if (_playlists.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "还没有歌单。新建一张，再从曲目右键里「加入歌单」。",
                FontSize = 13.0,
                Foreground = (Brush)FindResource("Ink45Brush")
            });
            return panel;
        }
        foreach (Library.PlaylistInfo playlist in _playlists)
        {
            Grid grid = new Grid();
            // A transparent background, unlike a null one, makes the empty parts of the row
            // hit-testable, so clicks anywhere on the row reach the border's MouseLeftButtonDown.
            grid.Background = Brushes.Transparent;
            grid.Cursor = Cursors.Hand;
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            StackPanel texts = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            texts.Children.Add(new TextBlock
            {
                Text = playlist.Name,
                FontSize = 14.0,
                FontFamily = (FontFamily)FindResource("SerifFont")
            });
            texts.Children.Add(new TextBlock
            {
                Text = $"{playlist.Count} 首",
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = (Brush)FindResource("Ink45Brush")
            });
            Grid.SetColumn(texts, 0);
            grid.Children.Add(texts);
            Button play = new Button
            {
                Content = "播放",
                Style = (Style)FindResource("GhostButton"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 8, 0)
            };
            play.Click += delegate
            {
                // The captured playlist is the one for this row, because each pass of the foreach
                // has its own variable.
                PlayPlaylist(playlist);
            };
            Grid.SetColumn(play, 1);
            grid.Children.Add(play);
            Button delete = new Button
            {
                Content = "删除",
                Style = (Style)FindResource("GhostButton"),
                VerticalAlignment = VerticalAlignment.Center
            };
            delete.Click += delegate (object _, RoutedEventArgs e)
            {
                // The delete Click is marked handled before the playlist is deleted; the play
                // button does not do this.
                e.Handled = true;
                DeletePlaylist(playlist);
            };
            Grid.SetColumn(delete, 2);
            grid.Children.Add(delete);
            Border border = new Border
            {
                Child = grid,
                Padding = new Thickness(0, 12, 0, 12),
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Clicking the row outside the buttons opens the playlist view.
            border.MouseLeftButtonDown += delegate
            {
                ShowPlaylist(playlist);
            };
            panel.Children.Add(border);
        }
        return panel;
    }
}
