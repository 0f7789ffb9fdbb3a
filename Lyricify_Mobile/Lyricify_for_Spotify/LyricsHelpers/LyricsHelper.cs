using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lyricify.Lyrics.Helpers;
using Lyricify.Lyrics.Helpers.ProviderHelper;
using Lyricify.Lyrics.Models;

namespace Lyricify_for_Spotify.LyricsHelpers
{
    public static class LyricsHelper
    {
        /// <summary>
        /// 创作者行，如 "作词 : A"、"曲：B"、"Lyrics by A"、"Composed by B"
        /// </summary>
        private static readonly Regex CreditLine = new(@"^\s*(?:(?:作词|作曲|词曲|词|曲)\s*[:：]|(?:Lyrics|Composed|Written)\s+by\b\s*[:：]?)\s*(?<names>.+?)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The lines fetched last, read by <see cref="GetWriters"/>.
        /// </summary>
        private static Lyrics[] lastLyrics;

        public static async Task<Lyrics[]> GetQQMusicLyrics(string mid)
        {
            return FromProvider(await QQMusicApi.GetLyrics(mid));
        }

        public static async Task<Lyrics[]> GetNeteaseLyrics(string id)
        {
            return FromProvider(await NeteaseApi.GetLyrics(id));
        }

        public static async Task<Lyrics[]> GetMusixmatchLyrics(string id)
        {
            return FromProvider(await MusixmatchApi.GetLyrics(id));
        }

        /// <summary>
        /// Each line gets the translation line with the same start time, null when there is none.
        /// </summary>
        private static Lyrics[] FromProvider(ProviderLyrics provider)
        {
            var trans = ParseHelper.ParseLyrics(provider?.Trans, LyricsRawTypes.Lrc)?.Lines;
            var lyrics = ParseHelper.ParseLyrics(provider?.Lyrics, LyricsRawTypes.Lrc)?.Lines
                .Select(line => new Lyrics
                {
                    StartTime = line.StartTime ?? 0,
                    EndTime = line.EndTime ?? 0,
                    Text = line.Text,
                    Trans = trans?.FirstOrDefault(t => t.StartTime == line.StartTime)?.Text
                })
                .ToArray();
            lastLyrics = lyrics;
            return lyrics;
        }

        /// <summary>
        /// 标准化歌词：去除首尾空白；无结束时间的行以下一行的开始时间结束（最后一行保持 0）
        /// </summary>
        public static Lyrics[] StandardizeLyricsAsync(Lyrics[] lyrics)
        {
            if (lyrics == null) return null;
            for (int i = 0; i < lyrics.Length; i++)
            {
                lyrics[i].Text = lyrics[i].Text?.Trim();
                lyrics[i].Trans = lyrics[i].Trans?.Trim();
                if (lyrics[i].EndTime == 0 && i + 1 < lyrics.Length)
                    lyrics[i].EndTime = lyrics[i + 1].StartTime;
            }
            return lyrics;
        }

        /// <summary>
        /// The writers named in the credit lines of the lyrics fetched since the last call, joined with ", "; empty when none,
        /// so lyrics from elsewhere never get an earlier track's writers.
        /// </summary>
        public static string GetWriters()
        {
            var fetched = lastLyrics;
            lastLyrics = null;
            var writers = (fetched ?? Array.Empty<Lyrics>())
                .Select(line => CreditLine.Match(line.Text ?? string.Empty))
                .Where(match => match.Success)
                .SelectMany(match => match.Groups["names"].Value.Split('/', '、', ',', '，'))
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .Distinct();
            return string.Join(", ", writers);
        }

        internal static bool IsCreditLine(string text)
        {
            return text != null && CreditLine.IsMatch(text);
        }

        /// <summary>
        /// 去除空行与开头的标题、创作者行，并按 offset 平移时间
        /// </summary>
        /// <param name="title">A first line equal to it is a title line; null for none.</param>
        public static Lyrics[] GetLyricsWithoutEmptyLinesAndTitleLines(Lyrics[] lyrics, bool removeEmptyLines, int offset, string title, bool removeTitleLines)
        {
            if (lyrics == null) return null;
            var list = lyrics.Where(line => !removeEmptyLines || !string.IsNullOrWhiteSpace(line.Text)).ToList();
            if (removeTitleLines)
            {
                int count = 0;
                while (count < list.Count &&
                       (IsCreditLine(list[count].Text) ||
                        (count == 0 && title != null && string.Equals(list[0].Text?.Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase))))
                    count++;
                // Lyrics made only of such lines are kept as they are.
                if (count < list.Count) list.RemoveRange(0, count);
            }
            if (offset != 0)
                foreach (var line in list)
                {
                    line.StartTime = Math.Max(0, line.StartTime + offset);
                    if (line.EndTime != 0) line.EndTime = Math.Max(0, line.EndTime + offset);
                }
            return list.ToArray();
        }
    }
}
