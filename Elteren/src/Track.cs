/*
 * Defines the data model for a music library view. Track records hold per-file metadata and
 * playback state, AlbumGroup bundles tracks under one album with display strings, and LibraryData
 * carries a loaded snapshot with tracks, albums, sources and an optional error. Only the current
 * and playing flags raise PropertyChanged, so a bound UI can update highlight state without
 * replacing objects, while the other display strings are computed on each read. An AlbumGroup may
 * hold just a Total count and fetch its tracks later through EnsureTracks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Elteren;

public sealed record Track : INotifyPropertyChanged
{
    private bool _isCurrent;
    public bool IsCurrent
    {
        get => _isCurrent;
        // Returning early when the value is unchanged means bound views get an event only on a
        // real transition.
        set { if (_isCurrent == value) return; _isCurrent = value; PropertyChanged?.Invoke(this, new(nameof(IsCurrent))); }
    }
    public required string Fingerprint { get; init; }
    public required string Title { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public string? Genre { get; init; }
    public int DurationMs { get; init; }
    public int? Year { get; init; }
    public int? TrackNo { get; init; }
    public string? Codec { get; init; }
    public int? SampleRate { get; init; }
    public int? BitDepth { get; init; }
    public string? CoverUrl { get; init; }
    public string? Py { get; init; }
    public required string Path { get; init; }
    public string? SourceRoot { get; init; }
    public string? SourceLabel { get; init; }
    public int PositionMs { get; init; }
    public bool Finished { get; init; }
    public bool Favorite { get; set; }
    public long AddedAt { get; init; }
    public long Id { get; init; }
    /// <summary>内嵌封面的原始字节和 MIME（TagLib 读出）；库里不存，播放时才可能有。</summary>
    public byte[]? Cover { get; init; }
    public string? RawMime { get; init; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public string IndexText { get; set; } = "";
    /// <summary>
    /// Null, empty or whitespace-only artist values display as an em dash instead of a blank cell.
    /// </summary>
    public string ArtistOrDash => string.IsNullOrWhiteSpace(Artist) ? "—" : Artist!;
    public string AlbumOrDash => string.IsNullOrWhiteSpace(Album) ? "—" : Album!;
    public TimeSpan Duration => TimeSpan.FromMilliseconds(DurationMs);
    /// <summary>
    /// Minutes come from TotalMinutes, so long tracks stay in minutes: 3,725,000 ms gives "62:05",
    /// and zero or negative durations give "--:--".
    /// </summary>
    public string DurationText => DurationMs > 0 ? $"{(int)Duration.TotalMinutes}:{Duration.Seconds:00}" : "--:--";
    public string QualityText
    {
        get
        {
            var c = Codec ?? "";
            // Checks run in order and the first match wins, so MPEG maps to MP3 and AAC to M4A. A
            // blank codec falls back to the upper-cased file extension, so "song.ogg" gives "OGG",
            // and any other codec is shown unchanged.
            string fmt = c.Contains("MPEG", StringComparison.OrdinalIgnoreCase) ? "MP3"
                : c.Contains("FLAC", StringComparison.OrdinalIgnoreCase) ? "FLAC"
                : c.Contains("AAC", StringComparison.OrdinalIgnoreCase) ? "M4A"
                : string.IsNullOrWhiteSpace(c) ? System.IO.Path.GetExtension(this.Path).TrimStart('.').ToUpperInvariant() : c;
            // The sample rate is shown in kHz with at most one decimal, so 44100 gives " 44.1kHz"
            // and 48000 gives " 48kHz"; a null or non-positive rate adds nothing.
            string sr = SampleRate is > 0 ? $" {SampleRate / 1000.0:0.#}kHz" : "";
            return fmt + sr;
        }
    }
}

public sealed class AlbumGroup : INotifyPropertyChanged
{
    public required string Name { get; init; }
    public required string Artist { get; init; }
    public string Codec { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public int Total { get; set; }
    public List<Track> Tracks { get; set; } = new();
    /// <summary>
    /// Loaded tracks take precedence, and Total is used only while Tracks is still empty.
    /// </summary>
    public int Count => Tracks.Count > 0 ? Tracks.Count : Total;
    public string CountText
    {
        get
        {
            // Quality comes from the first loaded track, otherwise from the group's own Codec
            // string as stored.
            string quality = Tracks.Count > 0 ? Tracks[0].QualityText : Codec;
            return string.IsNullOrWhiteSpace(quality) ? $"{Count} 首" : $"{Count} 首 · {quality}";
        }
    }
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "未知专辑" : Name;
    public string Caption => $"{Count} 首 · {(string.IsNullOrWhiteSpace(Artist) ? "未知艺人" : Artist)}";

    /// <summary>展开曲目；若未持有则从库按专辑补查。</summary>
    public List<Track> EnsureTracks()
    {
        // An empty list triggers a library query by album name that replaces Tracks; if that query
        // also comes back empty, the next call queries again.
        if (Tracks.Count == 0) Tracks = Library.TracksOf("album", Name);
        return Tracks;
    }

    public System.Windows.Media.ImageSource? Cover { get; set; }
    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set { if (_isPlaying == value) return; _isPlaying = value; PropertyChanged?.Invoke(this, new(nameof(IsPlaying))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Takes the first two characters of the trimmed name, or of the placeholder when the name is
    /// blank.
    /// </summary>
    public string Initials { get { string t = string.IsNullOrWhiteSpace(Name) ? "未知" : Name.Trim(); return t.Length > 2 ? t[..2] : t; } }
}

public sealed class LibraryData
{
    public required string DbPath { get; init; }
    public required List<Track> Tracks { get; init; }
    public required List<AlbumGroup> Albums { get; init; }
    public required List<SourceInfo> Sources { get; init; }
    public int LyricCount { get; init; }
    public string? Error { get; init; }
}
/// <summary>一个音乐来源。</summary>
public sealed record SourceInfo(string Id, string Label, string Root, string Kind);
