/*
 * Tests detail filling on one track. It picks the track, searches online and writes the top
 * candidate only if Online.CanAutoApply allows it, then caches the cover, reloads the track and
 * prints before and after. Every path, including errors, ends by shutting the app down.
 */
using System;
using System.Windows;

namespace Elteren;

/// <summary>详情补全自检：挑一首缺艺人/专辑（或标题含关键字）的曲目，搜最佳候选，按规则写入详情和封面，打印前后对比，然后退出。</summary>
public partial class App : Application
{
    async Task RunDetailFillAsync(string keyword)
    {
        try
        {
            var tracks = Library.Load().Tracks;
            // An empty or null keyword picks the first track missing an artist or album; otherwise
            // it picks the first track whose title contains the keyword, ignoring case.
            var t = string.IsNullOrEmpty(keyword)
                ? tracks.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Artist) || string.IsNullOrWhiteSpace(x.Album))
                : tracks.FirstOrDefault(x => x.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            if (t == null) { Console.WriteLine("[detailfill] 没有合适的曲目"); return; }

            Console.WriteLine($"before = {t.Title} / artist={t.Artist ?? "-"} / album={t.Album ?? "-"} / cover_url={t.CoverUrl ?? "-"}");
            var found = await Online.SearchAsync(t);
            var best = found.FirstOrDefault();
            Console.WriteLine($"found  = {found.Count} best={(best != null ? $"{best.Title} | {best.Artist} | {best.Album} | {best.Year} | score={best.Score} | src={Online.Code(best.Source)} | albumId={best.AlbumId ?? "-"} | cover={(best.CoverUrl != null ? "yes" : "no")}" : "-")}");
            // With no candidate nothing is written, and the finally block still shuts the app
            // down.
            if (best == null) return;

            Console.WriteLine($"rule   = score={best.Score:0} autoApply={Online.CanAutoApply(t, best)}");
            // The same rule gates both writing the details and caching the cover, so a rejected
            // candidate leaves the library untouched.
            if (!Online.CanAutoApply(t, best))
            {
                Console.WriteLine("write  = skipped (按规则不该自动落库，只提供预填)");
                Console.WriteLine($"prefill= {best.Title} | {best.Artist} | {best.Album}");
                return;
            }

            var (url, year) = await Online.FetchAlbumExtraAsync(best);
            // The year falls back from the album extra to the candidate and then to the track's
            // own year; the genre falls back to the track's, and the track number is kept.
            Library.SaveDetail(t.Fingerprint, best.Title, best.Artist, best.Album, year ?? best.Year ?? t.Year, t.TrackNo, best.Genre ?? t.Genre, url, 0);

            if (url != null && url.Length > 0)
            {
                var ok = await Online.CacheCoverAsync(url);
                Console.WriteLine($"cover  = url={url} cached={ok}");
            }
            else Console.WriteLine("cover  = 三家都没给封面地址");
            Covers.Forget();

            // The track is reloaded from Library so the printout shows stored values; First throws
            // if the fingerprint is gone, and the catch below logs that.
            var now = Library.Load().Tracks.First(x => x.Fingerprint == t.Fingerprint);
            Console.WriteLine($"after  = {now.Title} / artist={now.Artist ?? "-"} / album={now.Album ?? "-"} / year={now.Year?.ToString() ?? "-"}");
            Console.WriteLine($"read   = cover_url={(now.CoverUrl == null ? "null" : "set")} image={(Covers.For(now) == null ? "null" : "loaded")}");
        }
        catch (Exception ex) { Console.Error.WriteLine("[detailfill] " + ex); }
        finally
        {
            // This runs after early returns and exceptions alike, and Shutdown is invoked through
            // the Dispatcher.
            await Task.Delay(80);
            Dispatcher.Invoke(Shutdown);
        }
    }
}
