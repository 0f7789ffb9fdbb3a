namespace Lyricify_Server_API.Calls
{
    /// <summary>
    /// Lyric payload from the server; Offset and Locked default to 0 and false when absent, the
    /// nullable counts stay null.
    /// </summary>
    public class BasicLyrics
    {
        /// <summary>
        /// 原歌词
        /// </summary>
        public string? Text { get; set; }

        /// <summary>
        /// 翻译
        /// </summary>
        public string? Trans { get; set; }

        /// <summary>
        /// 时间轴偏移
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// 歌曲名行数
        /// </summary>
        public int? TitleLines { get; set; }

        /// <summary>
        /// 创作人员行数
        /// </summary>
        public int? EndingLines { get; set; }

        /// <summary>
        /// 对唱属性
        /// </summary>
        public string? DuetProperties { get; set; }

        /// <summary>
        /// 打轴是否锁定
        /// </summary>
        public bool Locked { get; set; }
    }
}
