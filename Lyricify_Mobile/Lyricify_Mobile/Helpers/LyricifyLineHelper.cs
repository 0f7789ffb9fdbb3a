/*
 * Parses raw LyricifyLines text with ParseHelper and copies each parsed line's text, start time
 * and end time into a Lyrics array.
 */
using System.Collections.Generic;
using System.Linq;
using Lyricify.Lyrics.Helpers;
using Lyricify.Lyrics.Models;
using Lyricify_for_Spotify;

namespace Lyricify_Mobile.Helpers
{
    class LyricifyLineHelper
	{
        public static Lyrics[] GetLyricsFromRaw(string lyrics)
        {
			var tempLyricsData = ParseHelper.ParseLyrics(lyrics, LyricsRawTypes.LyricifyLines);
			var tempParsedLyrics = new List<Lyrics>();
			// A null parse result gives an empty array instead of throwing.
			foreach (var line in tempLyricsData?.Lines ?? Enumerable.Empty<ILineInfo>())
			{
				// A missing start or end time becomes 0.
				tempParsedLyrics.Add(new Lyrics() { EndTime = line.EndTime ?? 0, StartTime = line.StartTime ?? 0, Text = line.Text });
			}
			return tempParsedLyrics.ToArray();
		}
	}
}
