/*
 * End-to-end checks that start the server stubs and a phone process in each test, sign in, then
 * drive the UI with Phone commands. They read back the screen dump, printed lines, saved settings
 * and the servers' admin state. Each test holds its Servers and Phone in using declarations, so
 * both processes stop when it ends. The settings test passes its own data directory so two starts
 * share it, and deletes it itself. Assertions match substrings of the screen text, so element
 * names and attribute spellings in them must match what the phone prints.
 */
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Lyricify.Tests;

/// <summary>
/// Playback controls, the About, Thanks and Settings pages, settings across starts and the
/// Android services.
/// </summary>
public class PagesTests
{
    /// <summary>
    /// Refresh token of the account the premium-required test expects to be refused; other tests
    /// use it where no playback control is needed.
    /// </summary>
    private const string FreeToken = "rt-free-user-0002-9d41e7";

    /// <summary>
    /// Waits until what the premium user plays holds the text.
    /// </summary>
    private static void WaitForState(Servers servers, string text)
    {
        // Polls for up to 50 × 100 ms, about five seconds, and stops early once the text appears;
        // spaces are stripped so expected JSON fragments need no spacing.
        for (var i = 0; i < 50 && !servers.Get("/admin/state?user=premium_user").Replace(" ", "").Contains(text); i++) Thread.Sleep(100);
        // Reads the state again after the loop, so a timeout fails with the whole state text in
        // the message.
        Assert.Contains(text, servers.Get("/admin/state?user=premium_user").Replace(" ", ""));
    }

    [Fact]
    public void ControlsPlayPauseAndChangeTracksByTapAndSwipe()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(StartAndSignInTests.PremiumToken);

        // Each control is checked twice: the toast shows the app reacted, and the admin state
        // shows the request reached the server stub.
        phone.Do("tap LabelControlPlayPause");
        phone.WaitFor("toast: Pause");
        WaitForState(servers, "\"is_playing\":false");

        phone.Do("tap LabelControlNext");
        phone.WaitFor("toast: Next track");
        // The state is matched on the track id text the server moved to.
        WaitForState(servers, "2QQMusicMediumCredits2");

        // Swiping the first lyrics line right goes back a track.
        phone.Do("swipe GridLyricsInside/0 right");
        phone.WaitFor("toast: Previous track");
        WaitForState(servers, "1ServerWriterTitleGap1");

        // The mark is taken before the limit is armed, so WaitFor ignores toasts printed earlier.
        var mark = phone.Mark;
        // Arms the stub to refuse requests with 429 (count 5, retry after 1 second), so the left
        // swipe that follows meets the limit.
        servers.Post("/admin/rate-limit?count=5&retry_after=1");
        phone.Do("swipe GridLyricsInside/0 left");
        phone.WaitFor("toast: Too many requests to Spotify (429 error)", mark);
    }

    [Fact]
    public void AFreeAccountIsToldThatPremiumIsRequired()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(FreeToken);

        phone.Do("tap LabelControlPrevious");

        phone.WaitFor("toast: Spotify Premium is required to control playback");
    }

    [Fact]
    public void TheAboutPageShowsTheVersionTheOfferAndOpensItsLinks()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(FreeToken);
        // Waits for the start-up version toast, so the About page can show
        // LabelNewVersionAvailable.
        phone.WaitFor("toast: New version");

        phone.Do("tap LabelThreeDot");
        var screen = phone.WaitForScreen("page PageAbout");
        Assert.Contains("LabelVersion \"1.0.0-Release\"", screen);
        Assert.Contains("LabelNewVersionAvailable", screen);
        // StackLayout429 shows under the default client; the custom-client sign-in test checks it
        // is absent.
        Assert.Contains("StackLayout StackLayout429", screen);
        Assert.Contains("navigation-contrast=on", screen);

        phone.Do("tap LabelPremiumAd");
        phone.WaitFor("open: https://offer.example/premium");
        // NameOf returns the name or child path of the element whose screen line holds the text,
        // so unnamed links can be tapped; the trailing quote ties the match to a label ending in
        // that word.
        phone.Do("tap " + phone.NameOf("GitHub\""));
        phone.WaitFor("open: https://code.example/Lyricify-App");
        phone.Do("tap " + phone.NameOf("set up a custom client"));
        phone.WaitFor("open: https://code.example/Lyricify-App/tree/main/docs/Lyricify%20Mobile/CustomClient");

        phone.Do("back");
        screen = phone.Screen();
        Assert.Contains("page MainPage", screen);
        // Navigation contrast is on only while the About page is open and goes off again on
        // MainPage.
        Assert.Contains("navigation-contrast=off", screen);
    }

    [Fact]
    public void TheThanksPageListsTheDonorsFromTheServer()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(StartAndSignInTests.PremiumToken);
        phone.Do("tap LabelThreeDot");
        phone.WaitForScreen("page PageAbout");

        phone.Do("tap " + phone.NameOf("Thanks"));

        // Polls until the donor list label has a quoted value.
        var screen = phone.WaitForScreen("LabelDonator2List \"");
        Assert.Matches("LabelDonator2Info \"Updated \\d+/\\d+/\\d+\"", screen);
        // Takes only the first Name in the server's supporter list and checks that it appears
        // somewhere on the screen.
        var names = Regex.Match(servers.Get("/app/supporter-list"), "\"Name\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
        Assert.Contains(names, screen);
    }

    [Fact]
    public void SettingsAreSavedAndAppliedToTheLyrics()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.SignIn(StartAndSignInTests.PremiumToken);
        // A blur radius must be present first, so its later absence from MainLyricsLine shows the
        // switch removed it.
        phone.WaitForScreen("blurradius=");
        phone.Do("tap LabelThreeDot");
        phone.WaitForScreen("page PageAbout");
        phone.Do("tap " + phone.NameOf("Settings"));
        phone.WaitForScreen("page PageSettings");

        phone.Do("tap SwitchBlurEffect");
        phone.Do("tap SwitchBoldText");
        phone.Do("type SliderFontSizeScale 1.2");
        phone.Do("back");
        phone.Do("back");
        // Gives the app time to save and apply the settings before the screen is read.
        phone.Do("wait 1000");

        // 37.2 is 31 × 1.2, so the base size is 31; the same base at 1.5 gives 46.5 below.
        var screen = phone.WaitForScreen("fontsize=37.2");
        Assert.False(Regex.IsMatch(screen, "MainLyricsLine .*blurradius"), screen);
        var saved = phone.SavedSettings();
        Assert.Contains("\"BlurEffect\":false", saved);
        Assert.Contains("\"BoldText\":true", saved);
        Assert.Contains("\"FontSizeScale\":1.2", saved);
        // Only the vertical margins scale: 6 at 1.2 and 7.5 at 1.5 both imply a base of 5.
        Assert.Contains("margin=25,6,55,6", screen);

        // A second change scales the margins from the first, not on top of it.
        phone.Do("tap LabelThreeDot");
        phone.WaitForScreen("page PageAbout");
        phone.Do("tap " + phone.NameOf("Settings"));
        phone.WaitForScreen("page PageSettings");
        phone.Do("type SliderFontSizeScale 1.5");
        phone.Do("back");
        phone.Do("back");
        // 7.5 is 5 × 1.5; scaling on top of the first change would give 6 × 1.5 = 9.
        Assert.Contains("margin=25,7.5,55,7.5", phone.WaitForScreen("fontsize=46.5"));
    }

    [Fact]
    public void SettingsAreKeptAcrossStartsAndMigratedFromTheOldKeys()
    {
        using var servers = new Servers();
        // The test creates the data directory, so it outlives the first phone and both starts read
        // the same store; the test deletes it.
        var data = Directory.CreateTempSubdirectory("phone").FullName;
        using (var stream = File.Create(Path.Combine(data, "PropertyStore.forms")))
        {
            // Writes the old property store as a DataContract dictionary holding a refresh token
            // and translation as the string false.
            new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, new Dictionary<string, object>
            {
                ["refresh_token"] = StartAndSignInTests.PremiumToken,
                ["translation"] = "false",
            });
        }

        // The first phone is disposed before the second starts, so the two never use the directory
        // at once.
        using (var phone = new Phone(servers, data))
            phone.WaitForScreen("LabelTrackName \"Lanterns on the Quay\"");
        using (var phone = new Phone(servers, data))
        {
            var saved = phone.SavedSettings();
            Assert.Contains(StartAndSignInTests.PremiumToken, saved);
            // The old string value under translation ends up as the boolean ChineseTranslation.
            Assert.Contains("\"ChineseTranslation\":false", saved);
            Assert.Contains("LabelTrackName", phone.WaitForScreen("LabelTrackName"));
            // No browser line on the second start shows it signed in from the saved token.
            Assert.DoesNotContain("browser: ", string.Join("\n", phone.Printed()));
        }
        Directory.Delete(data, true);
    }

    [Fact]
    public void TheAndroidServicesGiveTheBarsAndTheCutout()
    {
        using var servers = new Servers();
        // A null data directory makes Phone create and delete its own; --cutout is passed after
        // it.
        using var phone = new Phone(servers, null, null, "--cutout");
        phone.SignIn(StartAndSignInTests.PremiumToken);

        // 110 px status bar and 132 px navigation bar at density 2.75: 40 and 48.
        var screen = phone.Screen();
        Assert.Contains("status-icons=light", screen);
        Assert.Contains("Frame WelcomeFrame margin=0,30,0,-10", screen);
        Assert.Contains("Grid GridLyricsInside margin=0,10,0,0", screen);

        // WaitForScreen polls because the new margin shows only after the layout updates.
        phone.Do("rotate");
        Assert.Contains("Grid GridLyricsInside margin=25,10,0,0", phone.WaitForScreen("GridLyricsInside margin=25"));

        phone.Do("tap LabelThreeDot");
        screen = phone.WaitForScreen("page PageAbout");
        // The bottom margin is the 48 navigation bar height worked out above.
        Assert.Contains("StackLayout GridWelcome margin=0,0,0,48", screen);
        Assert.Contains("StackLayout RootStackLayout margin=0,50,0,15", screen);
    }
}
