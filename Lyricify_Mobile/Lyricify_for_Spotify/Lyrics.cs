namespace Lyricify_for_Spotify
{
    /// <summary>
    /// 歌词类
    /// </summary>
    public class Lyrics
    {
        /// <summary>
        /// 歌词行开始时间（毫秒）
        /// </summary>
        public int StartTime { get; set; }
        /// <summary>
        /// 歌词行结束时间（毫秒）
        /// </summary>
        public int EndTime { get; set; }
        /// <summary>
        /// 是否左对齐
        /// </summary>
        public bool? AlignmentLeft { get; set; }
        /// <summary>
        /// 歌词文本
        /// </summary>
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// 原文
        /// </summary>
        public string Origin { get; set; } = string.Empty;
        /// <summary>
        /// 翻译文本
        /// </summary>
        public string Trans { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to empty like the other text fields, so it is never null unless set to null.
        /// </summary>
        public string TransOrigin { get; set; } = string.Empty;
    }
}
