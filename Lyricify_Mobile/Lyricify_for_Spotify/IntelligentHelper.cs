using System.Linq;
using System.Text.RegularExpressions;
using Lyricify_for_Spotify.LyricsHelpers;

namespace Lyricify_for_Spotify
{
    public static class IntelligentHelper
    {
        /// <summary>
        /// 演唱者前缀，如 "Name: text"、"Name：text"
        /// </summary>
        private static readonly Regex SingerPrefix = new(@"^\s*([^:：\[\]\d][^:：\[\]]{0,23}?)\s*[:：]\s*(.*)$");

        /// <summary>
        /// 对唱视图：去掉开头 titleLines 行与结尾 endingLines 行；歌词带有两位及以上演唱者前缀时，按演唱者分左右并去掉前缀
        /// </summary>
        /// <remarks>
        /// The first singer is on the left, the second on the right, and so on alternately; a line without a prefix keeps
        /// the side of the singer before it. Credit lines ("作词 : A") are not singers.
        /// </remarks>
        public static Lyrics[] GetDuetViewLyrics(Lyrics[] lyrics, int? titleLines, int? endingLines)
        {
            if (lyrics == null) return null;
            int skip = titleLines ?? 0, take = lyrics.Length - skip - (endingLines ?? 0);
            var result = lyrics.Skip(skip).Take(take).ToArray();

            var prefixes = result
                .Select(line => LyricsHelper.IsCreditLine(line.Text) ? Match.Empty : SingerPrefix.Match(line.Text ?? string.Empty))
                .ToArray();
            var singers = prefixes.Where(m => m.Success).Select(m => m.Groups[1].Value).Distinct().ToList();
            if (singers.Count < 2) return result;

            bool? left = null;
            for (int i = 0; i < result.Length; i++)
            {
                if (prefixes[i].Success)
                {
                    left = singers.IndexOf(prefixes[i].Groups[1].Value) % 2 == 0;
                    result[i].Text = prefixes[i].Groups[2].Value;
                }
                if (left.HasValue) result[i].AlignmentLeft = left;
            }
            return result;
        }
    }
}
