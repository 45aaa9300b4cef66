/*
 * Serves FTP passive-mode data connections for the nested MiniFtp class, and adds two console
 * self-checks to App that pick a library track, run the online lookups and print the results.
 * AcceptLoop waits for one client on a data listener, pairs it with the request queued in _pending
 * under the same control stream, optionally wraps it in TLS, sends, and reports 226 on the control
 * stream. Each probe reloads the library, picks a track by keyword, calls the Online helpers in
 * sequence and always shuts the application down when finished.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Shapes;
using System.Windows.Interop;
using NAudio.Wave;

namespace Elteren
{
    public partial class App : System.Windows.Application
    {
        private sealed partial class MiniFtp : IDisposable
        {
            // 被动模式数据连接：接入后等控制通道挂上待发请求（最多约 1 秒），发一次就收摊。
            private async System.Threading.Tasks.Task AcceptLoop(TcpListener data, Stream control)
            {
                // Any failure is recorded in LastError rather than thrown, and the listener is
                // stopped in finally, so each passive listener accepts at most one connection.
                try
                {
                    using TcpClient c = await data.AcceptTcpClientAsync();
                    // The client can connect before the command that uses this connection is
                    // queued, so this polls 40 times at 25 ms, about 1 second, before giving up.
                    for (int i = 0; i < 40 && !_pending.ContainsKey(control); i++)
                        await System.Threading.Tasks.Task.Delay(25);
                    // Taking the request out before sending means each queued request is served by
                    // one data connection only.
                    if (!_pending.TryRemove(control, out var cur)) return;
                    Stream s = c.GetStream();
                    if (_tls && _cert is not null)
                    {
                        // Passing false for leaveInnerStreamOpen means disposing the SslStream
                        // also closes the underlying network stream.
                        var ssl = new SslStream(s, false);
                        // SslProtocols.None lets the operating system pick the protocol version;
                        // no client certificate is requested.
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _cert, ClientCertificateRequired = false, EnabledSslProtocols = System.Security.Authentication.SslProtocols.None });
                        s = ssl;
                    }
                    // Disposing the data stream closes the connection, which marks the end of the
                    // transfer for the client, so 226 is written only after the send succeeds and
                    // the stream is closed.
                    try { await SendOver(s, cur.Arg, cur.Retr); } finally { s.Dispose(); }
                    await Write(control, "226 Transfer complete");
                }
                catch (Exception ex) { LastError = ex.Message; }
                finally { data.Stop(); }
            }
        }

        // 自检：按关键字挑一首，把在线搜索、歌词、甲站专辑/封面、歌手照片都走一遍并打印，结束后退出。
        private async System.Threading.Tasks.Task ProbeOnlineAsync(string keyword)
        {
            try
            {
                var data = Library.Load();
                // A case-insensitive match on title or artist, with a null artist treated as
                // empty; no match or a blank keyword falls back to the first track.
                Track? track = !string.IsNullOrWhiteSpace(keyword)
                    ? data.Tracks.FirstOrDefault(t => t.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) || (t.Artist ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase)) ?? data.Tracks.FirstOrDefault()
                    : data.Tracks.FirstOrDefault();
                if (track is null)
                {
                    Console.WriteLine("no track");
                    return;
                }
                Console.WriteLine($"track = {track.Title} / {track.Artist} / {track.Album}");
                var candidates = await Online.SearchAsync(track, default);
                Console.WriteLine($"candidates = {candidates.Count}");
                foreach (var c in candidates.Take(5))
                    Console.WriteLine($"  [{c.Badge}] {c.Line}  score={c.Score:0}");
                // Auto-apply is judged only on the top candidate; with no candidates the printed
                // best score is 0.
                Console.WriteLine($"auto-apply = {(candidates.Count > 0 && Online.CanAutoApply(track, candidates[0]) ? "yes" : "no")} (best score={(candidates.FirstOrDefault()?.Score ?? 0d):0})");

                var lyric = await Online.FetchLyricAsync(track, default);
                int lines = lyric is null ? 0 : Lrc.Parse(lyric.Text).Count;
                // Synced is approximated by whether the text contains any '[', as LRC timestamps
                // do.
                Console.WriteLine("lyric = " + (lyric is not null ? $"{lines} lines, source={Online.Code(lyric.Source)}, synced={lyric.Text.Contains('[')}" : "none"));

                // The album and cover checks need a candidate whose Source is "qq", so they are
                // skipped when none survived the search.
                var qq = candidates.FirstOrDefault(c => c.Source == "qq");
                if (qq is null)
                {
                    Console.WriteLine("[s1] 这轮没出甲站候选（搜索没命中或被打分筛掉），下面两条改天再验");
                }
                else
                {
                    var (cover, year) = await Online.FetchAlbumExtraAsync(qq, default);
                    Console.WriteLine($"[s1-album] albummid={qq.AlbumId} singermid={qq.SingerId} " + $"搜索给的年份={qq.Year} 回查给的年份={year} 回查封面={cover}");
                    string? fallback = await Online.ResolveCoverAsync(qq, default);
                    Console.WriteLine("[s1-cover] 直接给的=" + qq.CoverUrl + " 兜底拼出来的=" + fallback);
                }

                string artist = track.Artist ?? "";
                string? url = await Online.FetchArtistImageAsync(artist, default);
                string key = "自检-" + (artist.Length > 0 ? artist : "无");
                // The site label is inferred from the URL: containing "gtimg" counts as QQ, any
                // other non-null URL as NetEase Cloud Music.
                bool fromQq = url?.Contains("gtimg", StringComparison.OrdinalIgnoreCase) ?? false;
                string site = url == null ? "没拿到" : fromQq ? "QQ" : "网易云";
                // Download and caching are attempted only when a URL came back; the key gets a
                // prefix so probe files are told apart.
                bool cached = url != null && await Online.CacheArtistImageAsync(url, key, default);
                Console.WriteLine($"[artist-photo] 「{artist}」→ {site} 下得下来={cached} " + $"文件={ArtistPhotos.FileOf(key)}");

                await QqExtraProbeAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns; Dispatcher.Invoke moves
                // Shutdown onto the UI thread because the code after an await may be on another
                // thread.
                Dispatcher.Invoke(() => Shutdown());
            }
        }

        // 自检：按关键字挑一首，把最佳候选和歌词直接写进库，再读回来打印前后对比，结束后退出。
        private async System.Threading.Tasks.Task ProbeApplyAsync(string keyword)
        {
            try
            {
                var data = Library.Load();
                // Unlike ProbeOnlineAsync, the keyword is matched against the title only.
                Track? track = !string.IsNullOrWhiteSpace(keyword)
                    ? data.Tracks.FirstOrDefault(t => t.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ?? data.Tracks.FirstOrDefault()
                    : data.Tracks.FirstOrDefault();
                if (track is null)
                {
                    Console.WriteLine("no track");
                    return;
                }
                Console.WriteLine("db = " + Library.DbPath);
                Console.WriteLine($"before = {track.Title} / {track.Artist} / {track.Album}");
                var best = (await Online.SearchAsync(track, default)).FirstOrDefault();
                if (best is null)
                {
                    Console.WriteLine("no candidate");
                    return;
                }
                Console.WriteLine($"apply  = [{best.Badge}] {best.Line} score={best.Score:0}");
                // The top candidate is written directly, with no CanAutoApply check.
                Library.SaveMetadata(track.Fingerprint, best.Title, best.Artist, best.Album, best.Year, best.CoverUrl, true, false);
                var lyric = await Online.FetchLyricAsync(track, default);
                if (lyric is not null)
                    Library.SaveLyricText(track.Fingerprint, lyric.Text, lyric.Source, lyric.Text.Contains('['));
                // The library is loaded again so the printout shows what was actually saved; after
                // is null if the fingerprint no longer matches any track.
                var after = Library.Load().Tracks.FirstOrDefault(t => t.Fingerprint == track.Fingerprint);
                string? text = Library.LoadLyric(track.Fingerprint);
                Console.WriteLine($"after  = {after?.Title} / {after?.Artist} / {after?.Album} / {after?.Year}");
                Console.WriteLine("lyric  = " + (!string.IsNullOrWhiteSpace(text) ? $"{Lrc.Parse(text).Count} lines" : "none"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                Dispatcher.Invoke(() => Shutdown());
            }
        }
    }
}
