using System;
using System.Collections.Generic;
using System.Linq;

namespace Lyricify_for_Spotify
{
    public static class SpotifyHelper
    {
        public enum RepeatState
        {
            Off,
            Context,
            Track
        }

        /// <summary>
        /// 播放状态
        /// </summary>
        public class SpotifyState
        {
            public bool IsPlaying { get; set; }
            public bool IsShuffle { get; set; }
            public RepeatState RepeatState { get; set; }
            /// <summary>
            /// The tick count at which the track would have been at position 0.
            /// </summary>
            public int StartTime { get; set; }
            public string Id { get; set; }
            public string Uri { get; set; }
            public string TrackName { get; set; }
            public int TrackLength { get; set; }
            public string[] Artists { get; set; }

            /// <summary>
            /// The artists joined as "A", "A &amp; B" or "A, B &amp; C".
            /// </summary>
            public string ArtistEndWithAnd
            {
                get
                {
                    if (Artists == null || Artists.Length == 0) return string.Empty;
                    if (Artists.Length == 1) return Artists[0];
                    return string.Join(", ", Artists.Take(Artists.Length - 1)) + " & " + Artists[^1];
                }
            }

            public int LyricsId { get; set; }
        }

        /// <summary>
        /// The url of the image whose width is nearest 300, null for an empty list.
        /// </summary>
        public static string GetMediumQualityImageFromImageList(List<SpotifyAPI.Web.Image> images)
        {
            return images?.OrderBy(image => Math.Abs(image.Width - 300)).FirstOrDefault()?.Url;
        }
    }
}
