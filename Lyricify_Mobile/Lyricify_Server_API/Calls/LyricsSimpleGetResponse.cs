namespace Lyricify_Server_API.Calls
{
    /// <summary>
    /// Adds the writer and instrumental flag to the shared lyric fields; null IsInstrumental means
    /// the flag was not given.
    /// </summary>
    public class LyricsSimpleGetResponse : BasicLyrics
    {
        /// <summary>
        /// 原歌词作者
        /// </summary>
        public string Writer { get; set; }

        /// <summary>
        /// 是否纯音乐
        /// </summary>
        public bool? IsInstrumental { get; set; }
    }
}
