/*
 * One match from an online metadata source, whose Score, DurationDelta and Agree are set after the
 * record is built.
 */
using System.Text.Json;

namespace Elteren;

/// <summary>在线元数据来源返回的一条候选；DurationDelta 小于 0 表示时长无法比较。</summary>
public sealed record Candidate(string Source, string Title, string Artist, string Album, int? Year, string CoverUrl, int DurationMs = 0)
{
    public double Score { get; set; }
    public double DurationDelta { get; set; } = -1;
    public int Agree { get; set; } = 1;
    public string AlbumId { get; init; }
    public string SingerId { get; init; }
    public string Genre { get; init; }
    /// <summary>
    /// Skips a blank artist or album and a null or non-positive year, so year 0 shows only the
    /// title.
    /// </summary>
    public string Line => Title + (string.IsNullOrWhiteSpace(Artist) ? "" : " · " + Artist) + (string.IsNullOrWhiteSpace(Album) ? "" : " · " + Album) + (Year is > 0 ? " · " + Year : "");
    public string Badge => Online.Code(Source);
}
