/*
 * Builds entries for a screenshot demo manifest. Each track is copied to a numbered file, and its
 * metadata and file URI go into an anonymous object. ImportDemo hands the manifest path to
 * RemoteSource.ImportAsync.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Elteren;

public sealed partial class MainWindow
{
    // 演示截图：把曲子拷成 shot-demo-N，拷不动就直接引用原文件
    private static object DemoEntry(string demoDir, Track t, int i)
    {
        // i is zero-based, so the first track (i = 0) with path "a.flac" becomes shot-demo-1.flac.
        // Existing copies are overwritten.
        string path = Path.Combine(demoDir, $"shot-demo-{i + 1}{Path.GetExtension(t.Path)}");
        try
        {
            File.Copy(t.Path, path, true);
        }
        catch
        {
            // If the copy fails for any reason, the entry points at the original file.
            path = t.Path;
        }
        // The duration is converted from milliseconds to seconds with one decimal, so 215432 gives
        // 215.4.
        return new
        {
            title = t.Title,
            artist = t.Artist,
            album = t.Album,
            duration = Math.Round(t.DurationMs / 1000d, 1),
            url = new Uri(path).AbsoluteUri,
        };
    }

    private static async Task<RemoteSource.Result> ImportDemo(string demoManifest)
        => await RemoteSource.ImportAsync(demoManifest, null);
}
