// Stand-in for the SpotifyAPI.Web library: SpotifyClient with its Player and UserProfile clients and their requests.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace SpotifyAPI.Web
{
    public class SpotifyClient
    {
        public SpotifyClient(SpotifyClientConfig config)
        {
            // Only the Player and UserProfile clients exist here, and both share the config's
            // authenticator.
            Player = new PlayerClient(config.Authenticator);
            UserProfile = new UserProfileClient(config.Authenticator);
        }

        public PlayerClient Player { get; }

        public UserProfileClient UserProfile { get; }
    }

    public class PlayerClient
    {
        private readonly AuthorizationCodeAuthenticator authenticator;

        internal PlayerClient(AuthorizationCodeAuthenticator authenticator)
        {
            this.authenticator = authenticator;
        }

        public Task<bool> PausePlayback() => Command(HttpMethod.Put, "me/player/pause");

        public Task<bool> ResumePlayback() => Command(HttpMethod.Put, "me/player/play");

        public Task<bool> SkipNext() => Command(HttpMethod.Post, "me/player/next");

        public Task<bool> SkipPrevious() => Command(HttpMethod.Post, "me/player/previous");

        public Task<bool> SeekTo(PlayerSeekToRequest request) =>
            Command(HttpMethod.Put, "me/player/seek?position_ms=" + request.PositionMs);

        /// <summary>GET me/player; null when nothing is playing (204).</summary>
        public async Task<CurrentlyPlayingContext> GetCurrentPlayback(PlayerCurrentPlaybackRequest request) =>
            Http.Parse<CurrentlyPlayingContext>(
                await Http.Api(authenticator, HttpMethod.Get, "me/player" + request.Query()).ConfigureAwait(false));

        /// <summary>
        /// Any success answer gives true here, and a failure throws. The library's player commands
        /// return whether the status was 204.
        /// </summary>
        private async Task<bool> Command(HttpMethod method, string path)
        {
            await Http.Api(authenticator, method, path).ConfigureAwait(false);
            return true;
        }
    }

    public class UserProfileClient
    {
        private readonly AuthorizationCodeAuthenticator authenticator;

        internal UserProfileClient(AuthorizationCodeAuthenticator authenticator)
        {
            this.authenticator = authenticator;
        }

        public async Task<PrivateUser> Current() =>
            Http.Parse<PrivateUser>(await Http.Api(authenticator, HttpMethod.Get, "me").ConfigureAwait(false));
    }

    public class PlayerCurrentPlaybackRequest
    {
        private readonly AdditionalTypes types;

        public PlayerCurrentPlaybackRequest(AdditionalTypes types = AdditionalTypes.All)
        {
            this.types = types;
        }

        [Flags]
        public enum AdditionalTypes
        {
            Track = 1,
            Episode = 2,
            All = Track | Episode,
        }

        public string Market { get; set; }

        public string Locale { get; set; }

        internal string Query()
        {
            var kinds = new List<string>();
            if (types.HasFlag(AdditionalTypes.Track))
                kinds.Add("track");
            if (types.HasFlag(AdditionalTypes.Episode))
                kinds.Add("episode");
            var query = new List<string>();
            if (kinds.Count > 0)
                query.Add("additional_types=" + string.Join(",", kinds));
            if (!string.IsNullOrEmpty(Market))
                query.Add("market=" + Uri.EscapeDataString(Market));
            if (!string.IsNullOrEmpty(Locale))
                query.Add("locale=" + Uri.EscapeDataString(Locale));
            return query.Count == 0 ? "" : "?" + string.Join("&", query);
        }
    }

    public class PlayerSeekToRequest
    {
        public PlayerSeekToRequest(long positionMs)
        {
            PositionMs = positionMs;
        }

        public long PositionMs { get; }
    }
}
