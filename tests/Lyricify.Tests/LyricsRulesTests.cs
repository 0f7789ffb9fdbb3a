using System.Globalization;
using System.Reflection;
using Lyricify_for_Spotify;
using Lyricify_for_Spotify.LyricsHelpers;
using Lyricify_Mobile.Helpers;
using Xunit;

namespace Lyricify.Tests;

using Lyrics = Lyricify_for_Spotify.Lyrics;

/// <summary>
/// The rule tests share one run of the server stand-ins, since the URL settings are process-wide environment variables.
/// </summary>
[CollectionDefinition(Name)]
public sealed class RulesCollection : ICollectionFixture<RulesServers>
{
    /// <summary>
    /// This name ties the collection definition to the Collection attribute on the test class;
    /// xUnit builds the fixture once for the collection and runs its tests one after another.
    /// </summary>
    public const string Name = "Rules";
}

/// <summary>
/// One <see cref="Servers"/>, with the app's URL settings (process-wide) pointed at it.
/// </summary>
public sealed class RulesServers : IDisposable
{
    public Servers Servers { get; } = new();

    public RulesServers()
    {
        // These variables apply to the whole process, so they are set here once, before any test
        // in the collection calls a helper that reads them.
        foreach (var (name, value) in Servers.Environment) Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose() => Servers.Dispose();
}

/// <summary>
/// The lyrics rules of Lyricify_for_Spotify and the app's line parsing, called as MainPage.GetLyrics calls them.
/// </summary>
[Collection(RulesCollection.Name)]
public class LyricsRulesTests
{
    private const string CopperKites = "001CopperKites";

    /// <summary>
    /// An end of 0 is an open end, which the helpers below either fill or keep; the side stays null
    /// unless one is given.
    /// </summary>
    private static Lyrics Line(int start, int end, string text, bool? left = null) => new() { StartTime = start, EndTime = end, Text = text, AlignmentLeft = left };

    /// <summary>
    /// Value tuples compare field by field, so one Assert.Equal can check a whole sequence and
    /// print readable values when it fails.
    /// </summary>
    private static (int, int, string)[] Timed(IEnumerable<Lyrics> lyrics) => lyrics.Select(l => (l.StartTime, l.EndTime, l.Text)).ToArray();

    private static (bool?, string)[] Sided(IEnumerable<Lyrics> lyrics) => lyrics.Select(l => (l.AlignmentLeft, l.Text)).ToArray();

    [Fact]
    public void LyricifyLinesGiveTimedLinesAndNoTextGivesNone()
    {
        // Each line is a [start,end] pair, in the same units as StartTime, followed by its text.
        var lyrics = LyricifyLineHelper.GetLyricsFromRaw("[0,3000]Lanterns on the Quay\n[3000,7400]The tide comes in with paper boats");

        Assert.Equal(new[] { (0, 3000, "Lanterns on the Quay"), (3000, 7400, "The tide comes in with paper boats") }, Timed(lyrics));
        // Both null and empty input give an empty sequence, not null.
        Assert.Empty(LyricifyLineHelper.GetLyricsFromRaw(null));
        Assert.Empty(LyricifyLineHelper.GetLyricsFromRaw(""));
    }

    [Fact]
    public async Task QQMusicLrcGivesTimesAndTheTranslationOfTheSameStart()
    {
        var lyrics = await LyricsHelper.GetQQMusicLyrics(CopperKites);

        // Index 0 is a credit line with no translation; translated lines carry the Chinese line
        // that has the same timestamp, as at 10200 and 41000.
        Assert.Equal(10, lyrics.Length);
        Assert.Equal((0, "作词 : Ilsa Marrowby", null), (lyrics[0].StartTime, lyrics[0].Text, lyrics[0].Trans));
        Assert.Equal((10200, "Copper kites above the rooftops", "铜色的风筝飞过屋顶"), (lyrics[2].StartTime, lyrics[2].Text, lyrics[2].Trans));
        Assert.Equal((41000, "Far above the telephone wire", "远远高过电话线"), (lyrics[9].StartTime, lyrics[9].Text, lyrics[9].Trans));
        Assert.Null(await LyricsHelper.GetQQMusicLyrics("000NoSuchSong"));
    }

    [Fact]
    public async Task NeteaseAndMusixmatchLrcComeFromTheirOwnProvider()
    {
        var netease = await LyricsHelper.GetNeteaseLyrics("4100300");
        var musixmatch = await LyricsHelper.GetMusixmatchLyrics("70450004");

        Assert.Equal((8000, "Hush now, the carts are rolling", null), (netease[0].StartTime, netease[0].Text, netease[0].Trans));
        Assert.Equal(6, netease.Length);
        Assert.Equal((5500, "Apples made of window glass"), (musixmatch[0].StartTime, musixmatch[0].Text));
        Assert.Equal((27500, "Summer knows which ones are best"), (musixmatch[^1].StartTime, musixmatch[^1].Text));
    }

    [Fact]
    public async Task QQMusicLyricsAreShownFromTheirFirstSungLine()
    {
        // The steps MainPage.GetLyrics takes for a provider's lyrics (no server writer: no title or ending line counts).
        var lyrics = LyricsHelper.StandardizeLyricsAsync(await LyricsHelper.GetQQMusicLyrics(CopperKites));
        lyrics = LyricsHelper.GetLyricsWithoutEmptyLinesAndTitleLines(IntelligentHelper.GetDuetViewLyrics(lyrics, null, null), true, 0, null, true);

        // 10 − 2 = 8: only the two lines before the first sung line at 10200 are dropped, and the
        // last line keeps its open end of 0 because no later start follows it.
        Assert.Equal(8, lyrics.Length);
        Assert.Equal((10200, 14600, "Copper kites above the rooftops"), Timed(lyrics)[0]);
        Assert.Equal((41000, 0, "Far above the telephone wire"), Timed(lyrics)[^1]);
        Assert.All(lyrics, line => Assert.Null(line.AlignmentLeft));
    }

    [Fact]
    public void StandardizeTrimsAndEndsOpenLinesAtTheNextStart()
    {
        var lyrics = new[] { Line(0, 0, "  Copper kites "), Line(4400, 6000, "Tugging at a string\t"), Line(8800, 0, " We were small ") };
        lyrics[0].Trans = " 铜色的风筝 ";

        lyrics = LyricsHelper.StandardizeLyricsAsync(lyrics);

        // Traced: the first open end becomes 4400, the next line's start; 6000 is kept even though
        // the next start is 8800, so gaps survive; the last open end stays 0. Text and Trans are
        // both trimmed, tabs included.
        Assert.Equal(new[] { (0, 4400, "Copper kites"), (4400, 6000, "Tugging at a string"), (8800, 0, "We were small") }, Timed(lyrics));
        Assert.Equal("铜色的风筝", lyrics[0].Trans);
        Assert.Null(LyricsHelper.StandardizeLyricsAsync(null));
    }

    [Fact]
    public async Task WritersAreTheDistinctCreditNamesOfTheLyricsFetchedLast()
    {
        // The field is private and static, so the test writes it by reflection; if it were
        // renamed, GetField would return null and SetValue would throw.
        var lastLyrics = typeof(LyricsHelper).GetField("lastLyrics", BindingFlags.NonPublic | BindingFlags.Static);
        lastLyrics.SetValue(null, new[] { Line(0, 0, "作词 : Ann Lowry / Ben Castellan"), Line(1000, 0, "Composed by Ben Castellan"), Line(2000, 0, "Come in") });
        // The names from the 作词 line and the 'Composed by' line are deduplicated and joined with
        // ', ', so Ben Castellan appears once.
        Assert.Equal("Ann Lowry, Ben Castellan", LyricsHelper.GetWriters());

        // After the fetch only the QQ credit line's writer is left; the names set above are gone.
        await LyricsHelper.GetQQMusicLyrics(CopperKites);
        Assert.Equal("Ilsa Marrowby", LyricsHelper.GetWriters());
        // Lyrics that came from elsewhere (no fetch since) get no earlier writers.
        Assert.Equal("", LyricsHelper.GetWriters());

        await LyricsHelper.GetNeteaseLyrics("4100300");
        Assert.Equal("", LyricsHelper.GetWriters());
    }

    [Fact]
    public void EmptyLinesAndLeadingTitleAndCreditLinesAreDroppedAndTimesShifted()
    {
        // The arguments turn on both removals, add −300 to every time and give the title to match,
        // which is matched ignoring case.
        var lyrics = LyricsHelper.GetLyricsWithoutEmptyLinesAndTitleLines(new[]
        {
            Line(0, 100, "Copper Kites"), Line(100, 150, "作词 : Ilsa Marrowby"), Line(150, 200, "Lyrics by Ilsa Marrowby"), Line(200, 200, ""),
            Line(200, 4600, "Copper kites above the rooftops"), Line(4600, 9000, "  "), Line(9000, 0, "Composed by the weather")
        }, true, -300, "copper kites", true);

        // Traced: the title line, both credit lines and the two blank lines go. 200 − 300 = −100
        // is shown as 0, and 4600 − 300 = 4300. The 'Composed by' line after a sung line stays, at
        // 9000 − 300 = 8700, with its open end still 0.
        Assert.Equal(new[] { (0, 4300, "Copper kites above the rooftops"), (8700, 0, "Composed by the weather") }, Timed(lyrics));
        // 1000 + 300 = 1300; with no title given, a lone line that reads like a title is kept.
        Assert.Equal(new[] { (1300, 0, "Copper kites") }, Timed(LyricsHelper.GetLyricsWithoutEmptyLinesAndTitleLines(new[] { Line(1000, 0, "Copper kites") }, true, 300, null, true)));
    }

    [Fact]
    public void LyricsOfOnlyCreditLinesOrWithBothRemovalsOffAreKept()
    {
        var credits = new[] { Line(0, 0, "作词 : Ilsa Marrowby"), Line(1000, 0, "作曲 : Ilsa Marrowby") };
        var withBlank = new[] { Line(0, 0, "作词 : Ilsa Marrowby"), Line(1000, 0, " "), Line(2000, 0, "Copper kites") };

        // When every line is a credit line, the input comes back whole rather than empty.
        Assert.Equal(Timed(credits), Timed(LyricsHelper.GetLyricsWithoutEmptyLinesAndTitleLines(credits, true, 0, null, true)));
        Assert.Equal(Timed(withBlank), Timed(LyricsHelper.GetLyricsWithoutEmptyLinesAndTitleLines(withBlank, false, 0, null, false)));
    }

    [Fact]
    public void TwoSingersGetSidesWithoutPrefixesAfterTitleAndEndingLinesAreCut()
    {
        var lyrics = IntelligentHelper.GetDuetViewLyrics(new[]
        {
            Line(0, 2000, "Across the Lamplit Street - Ann Lowry & Ben Castellan"), Line(2000, 0, "Ann: I left a light on by the door"),
            Line(6400, 0, "Ben：I saw it"), Line(8000, 0, "from across the street"), Line(10800, 0, "作词 : Ann Lowry"),
            Line(15200, 0, "Ann: Come in, come in"), Line(19600, 0, "Mixed by: Cole Harbor")
        }, 1, 1);

        // Expected: the ' - ' title line and the 'Mixed by' ending line are cut, and both the
        // 'Ann:' prefix and the full-width 'Ben：' prefix are removed. Ann's lines get true and
        // Ben's get false, while the unlabeled line and the credit line keep the side of the line
        // before them.
        Assert.Equal(new (bool?, string)[]
        {
            (true, "I left a light on by the door"), (false, "I saw it"), (false, "from across the street"),
            (false, "作词 : Ann Lowry"), (true, "Come in, come in")
        }, Sided(lyrics));
    }

    [Fact]
    public void OneSingerOrNoneLeavesTheLinesAsTheyAre()
    {
        var one = new[] { Line(0, 0, "Ann: I left a light on"), Line(4400, 0, "by the door", false) };
        var none = new[] { Line(0, 0, "Hush now, the carts are rolling", true), Line(4400, 0, "Down the long white road of salt") };

        // With only one named singer, the prefix and the given false side are both left as they
        // were.
        Assert.Equal(Sided(one), Sided(IntelligentHelper.GetDuetViewLyrics(one, null, null)));
        // With no names the sides passed in are kept, null included.
        Assert.Equal(new (bool?, string)[] { (true, "Hush now, the carts are rolling"), (null, "Down the long white road of salt") }, Sided(IntelligentHelper.GetDuetViewLyrics(none, 0, 0)));
    }

    [Fact]
    public void ToTCConvertsTheAppsSimplifiedText()
    {
        Assert.Equal("此歌曲為沒有填詞的純音樂，請您欣賞", ChineseConvertor.ToTC("此歌曲为没有填词的纯音乐，请您欣赏"));
        Assert.Equal("創作者：Ilsa Marrowby、白硯川", ChineseConvertor.ToTC("创作者：Ilsa Marrowby、白砚川"));
        Assert.Null(ChineseConvertor.ToTC(null));
    }

    [Fact]
    public void LocaleConvertsOnlyForATraditionalChineseUi()
    {
        var ui = CultureInfo.CurrentUICulture;
        // CurrentUICulture is set for the current thread, so the finally block restores it for
        // later tests that run on that thread.
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
            Assert.Equal("纸船寄往灯塔湾", ChineseConvertor.Locale("纸船寄往灯塔湾"));
            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Equal("紙船寄往燈塔灣", ChineseConvertor.Locale("纸船寄往灯塔湾"));
            CultureInfo.CurrentUICulture = new CultureInfo("zh-HK");
            Assert.Equal("遠岸來信", ChineseConvertor.Locale("远岸来信"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
        }
    }
}
