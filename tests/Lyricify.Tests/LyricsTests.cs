using System.Text.RegularExpressions;

namespace Lyricify.Tests;

/// <summary>
/// Now playing, the lyrics of each source, the synced display, seeking by tap and manual scrolling.
/// </summary>
public class LyricsTests
{
    /// <summary>
    /// Puts a track on for premium_user, already playing, at the given position in milliseconds;
    /// the app only learns of it by polling.
    /// </summary>
    private static void Play(Servers servers, string track, int position = 0) =>
        servers.Post($"/admin/play?user=premium_user&track={track}&position_ms={position}&playing=true");

    /// <summary>
    /// If progress_ms is missing from the state JSON, the group is empty and int.Parse throws a
    /// FormatException.
    /// </summary>
    private static int Progress(Servers servers) =>
        int.Parse(Regex.Match(servers.Get("/admin/state?user=premium_user"), "\"progress_ms\"\\s*:\\s*(\\d+)").Groups[1].Value);

    [Fact]
    public void ANewTrackIsPickedUpByPollingAndReloadsTheLyrics()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(StartAndSignInTests.PremiumToken);

        Play(servers, "2QQMusicMediumCredits2");

        var screen = phone.WaitForScreen("LabelTrackName \"Copper Kites\"");
        Assert.Contains("LabelTrackArtist \"Ilsa Marrowby\"", screen);
        Assert.Contains("images/", screen);
        Assert.DoesNotContain("borrowed light", phone.WaitForScreen("Copper kites above the rooftops"));

        // A rate-limited poll waits the whole Retry-After (5 s) before polling again: the next track shows 8-10 s on.
        servers.Post("/admin/rate-limit?count=1&retry_after=5");
        Play(servers, "1ServerWriterTitleGap1");
        // 6.5 s is past the 5 s Retry-After but short of the 8 s at which the track is expected,
        // so it must not show yet; the wait that follows gives the later poll time to arrive.
        Thread.Sleep(6500);
        Assert.DoesNotContain("Lanterns on the Quay", phone.Screen());
        phone.WaitForScreen("LabelTrackName \"Lanterns on the Quay\"");
    }

    [Fact]
    public void EachSourceIsTriedInTurn()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(StartAndSignInTests.PremiumToken);
        // The app's server: its title line and its ending credit line are cut, its writer is shown.
        var screen = phone.WaitForScreen("Written By: Maren Quillfeather, Tobias Wrenfield");
        Assert.DoesNotContain("Lanterns on the Quay - ", screen);
        Assert.DoesNotContain("Words and music", screen);

        // QQ Music at a medium match, with its translation; its credit lines give the writer.
        Play(servers, "2QQMusicMediumCredits2");
        screen = phone.WaitForScreen("\"Copper kites above the rooftops / 铜色的风筝飞过屋顶\"");
        Assert.Contains("Written By: Ilsa Marrowby", screen);
        Assert.DoesNotContain("作词", screen);

        // Netease, found only at a low match.
        Play(servers, "3NeteaseLowMatchLive03");
        phone.WaitForScreen("Hush now, the carts are rolling");

        // Musixmatch last, with its token kept.
        Play(servers, "4MusixmatchOnly0000004");
        phone.WaitForScreen("Apples made of window glass");
        // The token is checked in the app's saved properties file in its data folder.
        Assert.Contains("musixmatch_token", File.ReadAllText(Path.Combine(phone.DataDir, "PropertyStore.forms")));

        Play(servers, "5ServerInstrumental005");
        phone.WaitForScreen("\"Instrumental, please enjoy\"");

        Play(servers, "6NoLyricsAnywhere00006");
        phone.WaitForScreen("\"Failed to get lyrics\"");

        // A duet: each singer on a side, the names taken off.
        Play(servers, "7ServerDuetAnnBen00007");
        screen = phone.WaitForScreen("\"I left a light on by the door\"");
        // Left-side lines have a right margin of 40 and right-side lines a left margin of 40;
        // Ben's two lines show as one joined line.
        Assert.Matches("\"I left a light on by the door\".* margin=0,0,40,0", screen);
        Assert.Matches("\"I saw it from across the street\".* margin=40,0,0,0", screen);
    }

    [Fact]
    public void LyricsAreShownInTraditionalChineseForATaiwaneseUi()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers, culture: "zh-TW");
        // This track is set playing before sign-in, so the first poll after sign-in already finds
        // it.
        servers.Post("/admin/play?user=premium_user&track=8NeteaseChineseSC00008&playing=true");
        phone.SignIn(StartAndSignInTests.PremiumToken);

        var screen = phone.WaitForScreen("這裡的風吹過長長的街道");
        // The track name is converted as well as the lyrics.
        Assert.Contains("LabelTrackName \"紙船寄往燈塔灣\"", screen);
    }

    [Fact]
    public void TheCurrentLineIsHighlightedScrolledToAndTheOthersBlurred()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        Play(servers, "1ServerWriterTitleGap1", 12000);
        phone.SignIn(StartAndSignInTests.PremiumToken);

        phone.WaitForScreen(new Regex("\"I count them from the harbor wall\".* state=Playing"));
        // Lets 800 ms pass so the screen settles before it is read.
        phone.Do("wait 800");
        var screen = phone.Screen();
        var blur = Regex.Matches(screen, "MainLyricsLine .*?blurradius=([\\d.]+)").Select(m => double.Parse(m.Groups[1].Value)).ToList();
        // More than four lines must carry a blur, and the last line must be blurred more than the
        // second, so the blur differs from line to line.
        Assert.True(blur.Count > 4 && blur[^1] > blur[1], screen);
        // A scroll-y value that starts with a nonzero digit shows the view has moved away from the
        // top.
        Assert.Matches("ScrollView ScrollViewLyrics scroll-y=[1-9]", screen);
        Assert.Contains("MainLyricsWrittenBy", screen);

        // After the last line the written-by footer is the current one.
        Play(servers, "1ServerWriterTitleGap1", 68600);
        phone.WaitForScreen(new Regex("\"Written By: Maren Quillfeather, Tobias Wrenfield\".* state=Playing"));
    }

    [Fact]
    public void BreathingDotsFillALongGapUntilTheUserScrolls()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        Play(servers, "1ServerWriterTitleGap1", 31000);
        phone.SignIn(StartAndSignInTests.PremiumToken);

        phone.WaitForScreen("AppleMusicBreathingDots BreathingDots", 15000);

        phone.Do("scroll ScrollViewLyrics 200");
        var screen = phone.Screen();
        // A manual scroll removes the dots and the blur from every line.
        Assert.DoesNotContain("BreathingDots", screen);
        Assert.DoesNotMatch("MainLyricsLine .*blurradius", screen);

        // Printed(mark) returns only what was printed after this point.
        var mark = phone.Mark;
        for (var i = 0; i < 4; i++) phone.Do("swipe ScrollViewLyrics left");
        Thread.Sleep(500);
        // Four swipes must give exactly three toasts; the sleep lets the last one print before
        // they are counted.
        Assert.Equal(3, phone.Printed(mark).Count(line => line.StartsWith("toast: Swipe inside the lyrics")));
    }

    [Fact]
    public void TappingALineSeeksThere()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(StartAndSignInTests.PremiumToken);

        phone.Do("tap " + phone.NameOf("\"Hold the flame until it's learning\""));

        Thread.Sleep(1000);
        // The range leaves room for playback to go on during the one-second wait after the seek.
        Assert.InRange(Progress(servers), 25000, 28000);
    }
}
