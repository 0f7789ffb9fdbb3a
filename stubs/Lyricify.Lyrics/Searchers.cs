// Stand-in for the Lyricify.Lyrics library: search result types of the three lyrics providers and how a result is graded against the track.
using System;
using System.Linq;
using Lyricify.Lyrics.Models;
using Lyricify.Lyrics.Searchers.Helpers;

namespace Lyricify.Lyrics.Searchers
{
    public enum Searchers
    {
        QQMusic,
        Netease,
        Musixmatch
    }

    public interface ISearchResult
    {
        string Title { get; }
        string[] Artists { get; }
        string Album { get; }
        int? DurationMs { get; }
        CompareHelper.MatchType? MatchType { get; }
    }

    /// <summary>
    /// Lets SearchHelper record the grade of a result.
    /// </summary>
    internal interface IGradedResult : ISearchResult
    {
        new CompareHelper.MatchType? MatchType { get; set; }
    }

    public class QQMusicSearchResult : ISearchResult, IGradedResult
    {
        public string Mid { get; set; }
        public string Title { get; set; }
        public string[] Artists { get; set; }
        public string Album { get; set; }
        public int? DurationMs { get; set; }
        public CompareHelper.MatchType? MatchType { get; set; }
    }

    public class NeteaseSearchResult : ISearchResult, IGradedResult
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string[] Artists { get; set; }
        public string Album { get; set; }
        public int? DurationMs { get; set; }
        public CompareHelper.MatchType? MatchType { get; set; }
    }

    public class MusixmatchSearchResult : ISearchResult, IGradedResult
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string[] Artists { get; set; }
        public string Album { get; set; }
        public int? DurationMs { get; set; }
        public CompareHelper.MatchType? MatchType { get; set; }
    }
}

namespace Lyricify.Lyrics.Searchers.Helpers
{
    public static class CompareHelper
    {
        public enum MatchType
        {
            NoMatch,
            Low,
            Medium,
            High,
            Perfect
        }

        /// <summary>
        /// Title equal ignoring case and spaces is a strong match, one containing the other a weak one; durations within
        /// 2000 ms are close, within 8000 ms near. Medium: strong title, an artist in common, close duration. High: the
        /// same artists as well. Perfect: the same album as well. Low: a title match, and an artist in common or a near duration.
        /// </summary>
        internal static MatchType Compare(SpotifyTrackMetadata track, ISearchResult result)
        {
            var title = Normalize(track.Title);
            var candidate = Normalize(result.Title);
            var strongTitle = title.Length > 0 && title == candidate;
            var weakTitle = strongTitle || (title.Length > 0 && candidate.Length > 0 && (title.Contains(candidate) || candidate.Contains(title)));

            var artists = (track.Artists ?? new()).Select(Normalize).Where(a => a.Length > 0).Distinct().ToList();
            var candidateArtists = (result.Artists ?? Array.Empty<string>()).Select(Normalize).Where(a => a.Length > 0).Distinct().ToList();
            var commonArtist = artists.Intersect(candidateArtists).Any();
            var sameArtists = commonArtist && artists.Count == candidateArtists.Count && !artists.Except(candidateArtists).Any();

            var diff = track.DurationMs.HasValue && result.DurationMs.HasValue ? Math.Abs(track.DurationMs.Value - result.DurationMs.Value) : int.MaxValue;
            var close = diff <= 2000;
            var near = diff <= 8000;

            if (strongTitle && commonArtist && close)
            {
                if (!sameArtists) return MatchType.Medium;
                var album = Normalize(track.Album);
                return album.Length > 0 && album == Normalize(result.Album) ? MatchType.Perfect : MatchType.High;
            }
            return weakTitle && (commonArtist || near) ? MatchType.Low : MatchType.NoMatch;
        }

        private static string Normalize(string s)
            => new string((s ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }
}
