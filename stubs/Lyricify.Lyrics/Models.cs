// Stand-in for the Lyricify.Lyrics library: lyrics line models and the track metadata used for searching.
using System.Collections.Generic;

namespace Lyricify.Lyrics.Models
{
    /// <summary>
    /// Minimal lyrics and track models with only a handful of settable properties, where times are
    /// milliseconds that may be null.
    /// </summary>
    public enum LyricsRawTypes
    {
        LyricifyLines,
        Lrc
    }

    public interface ILineInfo
    {
        int? StartTime { get; }
        int? EndTime { get; }
        string Text { get; }
    }

    public class LineInfo : ILineInfo
    {
        public int? StartTime { get; set; }
        public int? EndTime { get; set; }
        public string Text { get; set; }
    }

    public class LyricsData
    {
        public List<ILineInfo> Lines { get; set; }
    }

    public class SpotifyTrackMetadata
    {
        public string Album { get; set; }
        public List<string> AlbumArtists { get; set; }
        public List<string> Artists { get; set; }
        public int? DurationMs { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
    }
}
