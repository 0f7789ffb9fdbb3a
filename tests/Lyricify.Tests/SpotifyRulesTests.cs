/*
 * Unit tests that call the app's helpers in process: image choice, artist joining, the server
 * calls for lyrics and supporters, and date text. The class belongs to RulesCollection, so xUnit
 * runs it one after another with the other members of that collection. The date test changes the
 * thread's current culture and restores it in finally.
 */
using System.Globalization;
using Lyricify_for_Spotify;
using Lyricify_for_Spotify.Helpers.General;
using Lyricify_Mobile.Helpers.Server;
using SpotifyAPI.Web;
using Xunit;

namespace Lyricify.Tests;

/// <summary>
/// The playback display rules, the app's own server calls and the date text of the Thanks page.
/// </summary>
[Collection(RulesCollection.Name)]
public class SpotifyRulesTests
{
    /// <summary>
    /// User passed as the first argument to each GetLyrics call.
    /// </summary>
    private const string User = "premium_user";

    /// <summary>
    /// Square image whose URL carries its width, so the chosen URL shows which width won.
    /// </summary>
    private static Image Artwork(int width) => new() { Url = $"http://127.0.0.1/images/album-{width}.png", Width = width, Height = width };

    /// <summary>
    /// Builds a state with only Artists set and reads its joined text.
    /// </summary>
    private static string Artists(params string[] artists) => new SpotifyHelper.SpotifyState { Artists = artists }.ArtistEndWithAnd;

    [Fact]
    public void ArtworkIsTheImageNearest300Wide()
    {
        // From 640, 300 and 64, 300 wins. From 640 and 64, 64 wins, being 236 from 300 against
        // 340. A lone image wins at any width, and an empty list gives null.
        Assert.Equal(Artwork(300).Url, SpotifyHelper.GetMediumQualityImageFromImageList(new List<Image> { Artwork(640), Artwork(300), Artwork(64) }));
        Assert.Equal(Artwork(64).Url, SpotifyHelper.GetMediumQualityImageFromImageList(new List<Image> { Artwork(640), Artwork(64) }));
        Assert.Equal(Artwork(640).Url, SpotifyHelper.GetMediumQualityImageFromImageList(new List<Image> { Artwork(640) }));
        Assert.Null(SpotifyHelper.GetMediumQualityImageFromImageList(new List<Image>()));
    }

    [Fact]
    public void ArtistsAreJoinedWithCommasAndALastAmpersand()
    {
        Assert.Equal("Ann Lowry", Artists("Ann Lowry"));
        Assert.Equal("Ann Lowry & Ben Castellan", Artists("Ann Lowry", "Ben Castellan"));
        Assert.Equal("Ann Lowry, Ben Castellan & 白砚川", Artists("Ann Lowry", "Ben Castellan", "白砚川"));
        // No artists give an empty string, not null.
        Assert.Equal("", Artists());
    }

    [Fact]
    public async Task ServerCallsFindLyricsByIdIsrcOrUriAndReadTheSupporters()
    {
        // Positional arguments are id, ISRC and URI; each lookup leaves the others null.
        var byId = await Calls.GetLyrics(User, "1ServerWriterTitleGap1");
        var byIsrc = await Calls.GetLyrics(User, null, "ZZLYR2600007");
        var byUri = await Calls.GetLyrics(User, null, null, "spotify:track:7ServerDuetAnnBen00007");
        var instrumental = await Calls.GetLyrics(User, "5ServerInstrumental005", "ZZLYR2600005");

        Assert.StartsWith("[0,3000]Lanterns on the Quay - Maren Quillfeather\n[3000,7400]The tide comes in", byId.Text);
        Assert.Equal(("Maren Quillfeather, Tobias Wrenfield", 1, 1, false), (byId.Writer, byId.TitleLines, byId.EndingLines, byId.IsInstrumental));
        Assert.StartsWith("[2000,6400]Ann: I left a light on by the door\n", byIsrc.Text);
        Assert.Equal(("Ann Lowry, Ben Castellan", 0), (byIsrc.Writer, byIsrc.TitleLines));
        Assert.Equal(byIsrc.Text, byUri.Text);
        // An instrumental track returns an object with no text, while a track with no lyrics
        // returns null.
        Assert.Equal((true, null), (instrumental.IsInstrumental, instrumental.Text));
        Assert.Null(await Calls.GetLyrics(User, "6NoLyricsAnywhere00006", "ZZLYR2600006"));

        // Exactly one supporter list must come back; its supporters keep the server's order, and
        // both names and amounts are pinned.
        var donors = Assert.Single(await Calls.GetSupporterLists());
        Assert.Equal(("app-donation", new DateTime(2026, 11, 30)), (donors.SupportType, donors.UpdatedTime));
        Assert.Equal(new[] { ("Wren Alderbrook", (int?)10), ("Kestrel Moonvale", 25), ("Juniper Ashcombe", 5) }, donors.Supporters.Select(s => (s.Name, s.Amount)));
    }

    [Fact]
    public void DateTextIsTheCurrentCulturesShortDate()
    {
        var culture = CultureInfo.CurrentCulture;
        var updated = new DateTime(2026, 11, 30);
        var utc = new DateTime(2026, 11, 30, 23, 30, 0, DateTimeKind.Utc);
        // finally restores the culture, which later tests on this thread would otherwise inherit.
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("30.11.2026", updated.ToDateString(false, true, "day", true));
            // A UTC value is shown in local time, and 23:30 UTC can fall on the next day, so the
            // expected text comes from ToLocalTime.
            Assert.Equal(utc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), utc.ToDateString(false, true, "day", true));
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal("11/30/2026", updated.ToDateString(false, true, "day", true));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
