// Stand-in for the Lyricify.Lyrics library: parsing of LyricifyLines ("[startMs,endMs]text") and LRC ("[mm:ss.xx]text") lyrics.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lyricify.Lyrics.Models;

namespace Lyricify.Lyrics.Helpers
{
    /// <summary>
    /// Reads only two raw formats, line by line with one regex each, dropping any line that lacks a
    /// leading time tag.
    /// </summary>
    public static class ParseHelper
    {
        private static readonly Regex LyricifyLine = new(@"^\[(\d+),(\d+)\](.*)$");
        private static readonly Regex LrcTag = new(@"^\[(\d+):(\d{1,2})(?:[.:](\d{1,3}))?\]");

        /// <summary>
        /// Returns null for null or empty input. Lines without a time tag are skipped.
        /// </summary>
        public static LyricsData ParseLyrics(string input, LyricsRawTypes type)
        {
            if (string.IsNullOrEmpty(input)) return null;
            var lines = input.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Every type other than Lrc goes to the LyricifyLines parser, whereas the library has
            // its own parser for each raw type.
            return new LyricsData { Lines = type == LyricsRawTypes.Lrc ? ParseLrc(lines) : ParseLyricifyLines(lines) };
        }

        private static List<ILineInfo> ParseLyricifyLines(string[] lines)
        {
            var result = new List<ILineInfo>();
            foreach (var line in lines)
            {
                var match = LyricifyLine.Match(line.Trim());
                if (!match.Success) continue;
                result.Add(new LineInfo
                {
                    StartTime = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                    EndTime = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                    Text = match.Groups[3].Value
                });
            }
            return result;
        }

        /// <summary>
        /// A line may carry several time tags ("[00:01.00][00:20.00]text"): one line per tag. Sorted by start time, end time null.
        /// </summary>
        private static List<ILineInfo> ParseLrc(string[] lines)
        {
            var result = new List<LineInfo>();
            foreach (var raw in lines)
            {
                var rest = raw.Trim();
                var starts = new List<int>();
                Match match;
                while ((match = LrcTag.Match(rest)).Success)
                {
                    var fraction = match.Groups[3].Value;
                    var ms = fraction.Length == 0 ? 0 : int.Parse(fraction, CultureInfo.InvariantCulture) * (fraction.Length == 1 ? 100 : fraction.Length == 2 ? 10 : 1);
                    starts.Add((int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 60 + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)) * 1000 + ms);
                    rest = rest.Substring(match.Length);
                }
                foreach (var start in starts)
                    result.Add(new LineInfo { StartTime = start, Text = rest });
            }
            return result.OrderBy(l => l.StartTime).Cast<ILineInfo>().ToList();
        }
    }
}
