/*
 * End-to-end sign-in checks. Each test starts the server stubs and a phone and drives the first
 * start: the external browser, the web-view login behind it, and the welcome screen with its
 * editors and Go button. It then reads toasts, screen text and saved settings. Tokens come from
 * following the login pages or from pasting a refresh token, and CustomClientToken gets one for a
 * second client straight from the accounts endpoints. The restart test shares a data directory and
 * token file between two Servers/Phone pairs and deletes both at the end.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace Lyricify.Tests;

/// <summary>
/// The start, signing in through Spotify or with a refresh token, and the saved token and custom client.
/// </summary>
public class StartAndSignInTests
{
    /// <summary>
    /// Refresh token of the premium user; PagesTests signs in with it too.
    /// </summary>
    public const string PremiumToken = "rt-premium-user-0001-5f8c2a";
    /// <summary>
    /// Credentials of the custom client used by the tests below.
    /// </summary>
    private const string CustomId = "0123456789abcdef0123456789abcdef";
    private const string CustomSecret = "fedcba9876543210fedcba9876543210";

    [Fact]
    public void StartShowsTheVersionNoticeAndMakesTheBarsTransparent()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);

        // Start alone, with no sign-in, gives the new-version toast and fully transparent status
        // and navigation bars (alpha 00).
        phone.WaitFor("toast: New version 9.9.0 available");
        var screen = phone.Screen();
        Assert.Contains("status-color=#00000000", screen);
        Assert.Contains("navigation-color=#00000000", screen);
        Assert.Contains("Button ButtonLogin", screen);
    }

    [Fact]
    public void SigningInThroughTheBrowserGivesARefreshTokenThatANewStartUses()
    {
        var data = Directory.CreateTempSubdirectory("phone").FullName;
        // The token file sits beside the data directory, so each Servers start reads what the
        // previous one wrote.
        var tokens = data + ".tokens.json";
        using (var servers = new Servers(tokens))
        using (var phone = new Phone(servers, data))
        {
            phone.WaitFor("browser: ");
            // follow completes the login page shown in the external browser.
            phone.Do("follow browser Agree as Premium Pat");

            var screen = phone.WaitForScreen("LabelTrackName \"Lanterns on the Quay\"");
            Assert.Contains("status-icons=light", screen);
            Assert.Matches("\"RefreshToken\":\"[^\"]+\"", phone.SavedSettings());
        }

        // The servers restart too, on the same token file: the issued token still signs in.
        using (var servers = new Servers(tokens))
        using (var phone = new Phone(servers, data))
        {
            phone.WaitForScreen("LabelTrackName \"Lanterns on the Quay\"");
            var printed = string.Join("\n", phone.Printed());
            // Neither a new browser login nor invalid_grant may appear, so the restarted servers
            // accepted the saved token.
            Assert.DoesNotContain("browser: ", printed);
            Assert.DoesNotContain("invalid_grant", printed);
        }
        Directory.Delete(data, true);
        File.Delete(tokens);
    }

    [Fact]
    public void CancellingTheBrowserLeavesTheWebViewLogin()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);

        phone.WaitFor("browser: ");
        // Closing the browser uncovers the web-view login, which shows no internal-auth button and
        // dark status icons.
        phone.Do("back");
        var screen = phone.Screen();
        Assert.Contains("WebView WebViewLogin", screen);
        Assert.DoesNotContain("ButtonUseInternalAuth", screen);
        Assert.Contains("status-icons=dark", screen);

        // The web view can complete the same login the browser would.
        phone.Do("follow WebViewLogin Agree as Premium Pat");
        phone.WaitForScreen("LabelTrackName \"Lanterns on the Quay\"");
    }

    [Fact]
    public void SigningInWithARefreshTokenShowsTheTrackAndSavesTheToken()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);

        phone.SignIn(PremiumToken);

        var screen = phone.WaitForScreen("Each one carries a borrowed light");
        Assert.Contains("LabelTrackArtist \"Maren Quillfeather\"", screen);
        Assert.Contains(PremiumToken, phone.SavedSettings());
    }

    [Fact]
    public void APastedClientIdSecretAndTokenBlockSignsInWithThatClient()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);

        // One type command carries the ID, Secret and Token lines separated by \n escapes.
        phone.SignIn($"ID: {CustomId}\\nSecret: {CustomSecret}\\nToken: {CustomClientToken(servers)}");

        phone.Do("tap LabelThreeDot");
        // Under a custom client the About page drops StackLayout429.
        Assert.DoesNotContain("StackLayout429", phone.WaitForScreen("page PageAbout"));
        Assert.Contains(CustomId, phone.SavedSettings());
    }

    [Fact]
    public void ACustomClientTypedInItsEditorsIsUsedForRequests()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        // The token is fetched first, so it belongs to the client typed into the editors.
        var token = CustomClientToken(servers);

        phone.ShowWelcome();
        phone.Do("type EditorClientID " + CustomId);
        phone.Do("type EditorClientSecret " + CustomSecret);
        phone.Do("type EditorDebug " + token);
        phone.Do("tap ButtonGo");
        phone.WaitForScreen("LabelTrackName");
    }

    [Fact]
    public void SignInErrorsAreToldAndHandled()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.ShowWelcome();
        // Leaving the login uncovers the welcome screen.
        Assert.DoesNotContain("GridLoggingIn", phone.Screen());

        // An unknown client clears the editor.
        phone.Do("type EditorDebug 11111111111111111111111111111111\\n22222222222222222222222222222222\\n" + PremiumToken);
        phone.Do("tap ButtonGo");
        phone.WaitFor("toast: Invalid client");
        // The editor line ends right after its name, which means it has no text.
        Assert.Matches("Editor EditorDebug\\s*\\n", phone.WaitForScreen("Label LabelDebug \"invalid_client"));

        // Nothing playing is said so.
        var mark = phone.Mark;
        phone.Do("type EditorClientID x");
        phone.Do("type EditorClientSecret x");
        phone.Do("type EditorDebug rt-idle-user-0003-c3b6a0");
        phone.Do("tap ButtonGo");
        phone.WaitFor("toast: Nothing is playing", mark);
        // After the idle user's token, the app stays on the welcome screen with Go showing its
        // normal label.
        Assert.Contains("Button ButtonGo \"Go\"", phone.Screen());

        // A refused refresh token starts the login again.
        mark = phone.Mark;
        phone.Do("type EditorDebug rt-unknown");
        phone.Do("tap ButtonGo");
        // A refused token starts a new browser login, seen as a browser line after the mark.
        phone.WaitFor("browser: ", mark);

        // A token request that fails once the browser is back is told, and the logging-in overlay goes.
        phone.Do("back");
        phone.Do("back");
        phone.Do("type EditorClientID " + CustomId);
        // The secret is set to the client id, so the token exchange after the browser login fails
        // as invalid_client.
        phone.Do("type EditorClientSecret " + CustomId);
        mark = phone.Mark;
        phone.Do("tap ButtonLogin");
        phone.WaitFor("browser: ", mark);
        phone.Do("follow browser Agree as Premium Pat");
        phone.WaitFor("toast: invalid_client", mark);
        // The logging-in overlay must be gone once the failure toast has shown.
        Assert.DoesNotContain("GridLoggingIn", phone.Screen());
    }

    [Fact]
    public void RateLimitedSignInIsRetriedAfterTheWait()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        // One 429 with a two-second wait, armed before sign-in.
        servers.Post("/admin/rate-limit?count=1&retry_after=2");

        phone.SignIn(PremiumToken);

        phone.WaitFor("toast: Too many requests, retrying in 2 seconds");
        phone.WaitFor("toast: Set up a custom client");

        // A wait of a second is waited out too, so the limit is over before the attempts are.
        using var second = new Phone(servers);
        second.ShowWelcome();
        second.Do("type EditorDebug " + PremiumToken);
        // Armed after typing so only Go meets it: requests are limited for 2500 ms with a
        // one-second Retry-After, so repeated one-second waits outlast the limit.
        servers.Post("/admin/rate-limit?ms=2500&retry_after=1");
        second.Do("tap ButtonGo");
        second.WaitForScreen("LabelTrackName");
    }

    [Fact]
    public void GoCanBeCancelledAndTheTokenCleared()
    {
        using var servers = new Servers();
        using var phone = new Phone(servers);
        phone.ShowWelcome();
        phone.Do("type EditorDebug " + PremiumToken);

        phone.Do("tap ButtonGo");
        // A second tap while Go is working cancels the sign-in.
        phone.Do("tap ButtonGo");
        // The sleep gives a late result time to show; the lyrics grid must still be absent.
        Thread.Sleep(2500);
        var screen = phone.Screen();
        Assert.Contains("LabelDebug \"Cancelled\"", screen);
        Assert.DoesNotContain("GridLyricsMain", screen);

        phone.Do("tap ButtonClearRefreshToken");
        // Clearing the token leaves Go disabled, matched on the same screen line.
        Assert.Matches("Button ButtonGo \"Go\".*disabled", phone.Screen());
    }

    /// <summary>
    /// A refresh token of the custom client, got through the accounts server as its own sign-in would.
    /// </summary>
    private static string CustomClientToken(Servers servers)
    {
        // Redirects are off for the token POST, so its response is read as sent; the authorize
        // page goes through Servers.Get.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var page = servers.Get($"/accounts/authorize?response_type=code&client_id={CustomId}&redirect_uri=http%3A%2F%2Flocalhost%2Fcb&scope=user-read-playback-state");
        // The authorization code is the code= value in the authorize page text.
        var code = Regex.Match(page, "code=([^\"&]+)").Groups[1].Value;
        var request = new HttpRequestMessage(HttpMethod.Post, servers.Url + "/accounts/api/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = "http://localhost/cb" }),
        };
        // Client credentials go in a Basic header as base64 of id:secret.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(CustomId + ":" + CustomSecret)));
        var json = http.Send(request).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        // Returns the refresh_token value from the JSON, or an empty string if the pattern does
        // not match.
        return Regex.Match(json, "\"refresh_token\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
    }
}
