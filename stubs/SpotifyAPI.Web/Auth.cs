// Stand-in for the SpotifyAPI.Web library: OAuth (authorization code and refresh token grants), login URL and scopes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SpotifyAPI.Web
{
    public class AuthorizationCodeTokenResponse
    {
        public string AccessToken { get; set; }

        public string TokenType { get; set; }

        public int ExpiresIn { get; set; }

        public string RefreshToken { get; set; }

        public string Scope { get; set; }

        [JsonIgnore]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        [JsonIgnore]
        public bool IsExpired => CreatedAt.AddSeconds(ExpiresIn) <= DateTime.UtcNow;
    }

    public class AuthorizationCodeTokenRequest
    {
        public AuthorizationCodeTokenRequest(string clientId, string clientSecret, string code, Uri redirectUri)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            Code = code;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }

        public string ClientSecret { get; }

        public string Code { get; }

        public Uri RedirectUri { get; }
    }

    public class OAuthClient
    {
        /// <summary>
        /// The config is ignored here. The library's OAuthClient sends its requests through the
        /// connection that the config sets up, while this one always uses the shared sender in
        /// Http.
        /// </summary>
        public OAuthClient(SpotifyClientConfig config)
        {
        }

        /// <summary>Exchanges an authorization code at the token endpoint (authorization_code grant).</summary>
        public Task<AuthorizationCodeTokenResponse> RequestToken(AuthorizationCodeTokenRequest request) =>
            Token(request.ClientId, request.ClientSecret, new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = request.Code ?? "",
                // The redirect URI exactly as the caller wrote it (Uri.ToString() would add a "/" to "lyricify://callback").
                ["redirect_uri"] = request.RedirectUri?.OriginalString ?? "",
            });

        internal static async Task<AuthorizationCodeTokenResponse> Token(string clientId, string clientSecret, Dictionary<string, string> form)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, SpotifyUrls.OAuthToken) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}")));
            var token = Http.Parse<AuthorizationCodeTokenResponse>(await Http.Send(request).ConfigureAwait(false));
            token.CreatedAt = DateTime.UtcNow;
            return token;
        }
    }

    /// <summary>Gets an access token with the refresh_token grant whenever it has none or it expired.</summary>
    public class AuthorizationCodeAuthenticator
    {
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private AuthorizationCodeTokenResponse token;

        /// <summary>
        /// A null initial token is accepted here and starts empty, so the first request refreshes
        /// with an empty refresh token. The library rejects a null initialToken. There is also no
        /// TokenRefreshed event, so a refreshed token is never handed back to the caller.
        /// </summary>
        public AuthorizationCodeAuthenticator(string clientId, string clientSecret, AuthorizationCodeTokenResponse initialToken)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            token = initialToken ?? new AuthorizationCodeTokenResponse();
        }

        internal async Task Apply(HttpRequestMessage request)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (string.IsNullOrEmpty(token.AccessToken) || token.IsExpired)
                {
                    var fresh = await OAuthClient.Token(clientId, clientSecret, new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = token.RefreshToken ?? "",
                    }).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(fresh.RefreshToken))
                        fresh.RefreshToken = token.RefreshToken;
                    token = fresh;
                }
            }
            finally
            {
                gate.Release();
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        }
    }

    public class LoginRequest
    {
        private readonly Uri redirectUri;
        private readonly string clientId;
        private readonly ResponseType responseType;

        public LoginRequest(Uri redirectUri, string clientId, ResponseType responseType)
        {
            this.redirectUri = redirectUri;
            this.clientId = clientId;
            this.responseType = responseType;
        }

        public enum ResponseType
        {
            Code,
        }

        public List<string> Scope { get; set; }

        /// <summary>{accounts}/authorize?client_id=&amp;response_type=code&amp;redirect_uri=&amp;scope= (scopes space-joined).</summary>
        public Uri ToUri()
        {
            // Only client_id, response_type, redirect_uri and scope are written. The library's
            // LoginRequest also offers state, show_dialog and PKCE fields, which this stub lacks.
            var query = new StringBuilder(SpotifyUrls.Authorize.ToString())
                .Append("?client_id=").Append(Uri.EscapeDataString(clientId ?? ""))
                .Append("&response_type=").Append(responseType.ToString().ToLowerInvariant())
                .Append("&redirect_uri=").Append(Uri.EscapeDataString(redirectUri.OriginalString));
            if (Scope != null && Scope.Count > 0)
                query.Append("&scope=").Append(Uri.EscapeDataString(string.Join(" ", Scope)));
            return new Uri(query.ToString());
        }
    }

    public static class Scopes
    {
        public const string AppRemoteControl = "app-remote-control";
        public const string PlaylistModifyPrivate = "playlist-modify-private";
        public const string PlaylistModifyPublic = "playlist-modify-public";
        public const string PlaylistReadCollaborative = "playlist-read-collaborative";
        public const string PlaylistReadPrivate = "playlist-read-private";
        public const string Streaming = "streaming";
        public const string UgcImageUpload = "ugc-image-upload";
        public const string UserFollowModify = "user-follow-modify";
        public const string UserFollowRead = "user-follow-read";
        public const string UserLibraryModify = "user-library-modify";
        public const string UserLibraryRead = "user-library-read";
        public const string UserModifyPlaybackState = "user-modify-playback-state";
        public const string UserReadCurrentlyPlaying = "user-read-currently-playing";
        public const string UserReadEmail = "user-read-email";
        public const string UserReadPlaybackPosition = "user-read-playback-position";
        public const string UserReadPlaybackState = "user-read-playback-state";
        public const string UserReadPrivate = "user-read-private";
        public const string UserReadRecentlyPlayed = "user-read-recently-played";
        public const string UserTopRead = "user-top-read";
    }
}
