// Stand-in for the Lyricify.Lyrics library: search and lyrics calls of QQ Music, Netease and Musixmatch, asked of
// the provider stand-ins at LYRICS_PROVIDERS_URL ({url}/qqmusic|netease|musixmatch/...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Lyricify.Lyrics.Helpers.ProviderHelper;
using Lyricify.Lyrics.Models;
using Lyricify.Lyrics.Searchers;
using Lyricify.Lyrics.Searchers.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lyricify.Lyrics.Helpers
{
    /// <summary>
    /// Calls one host named by LYRICS_PROVIDERS_URL for search, lyrics and Musixmatch tokens, where
    /// the library calls each provider's own web service. A search grades every returned result
    /// with CompareHelper and keeps the highest grade that reaches the minimum. Any failure, a 404
    /// or an empty lyrics string comes back as null instead of an exception.
    /// </summary>
    public static class SearchHelper
    {
        /// <summary>
        /// Searches "TITLE ARTIST1 ARTIST2" and returns the best graded result at least as good as <paramref name="minimumMatch"/>,
        /// else null (also on network errors).
        /// </summary>
        public static async Task<ISearchResult> Search(SpotifyTrackMetadata track, Searchers.Searchers searcher, CompareHelper.MatchType minimumMatch)
        {
            if (track == null) return null;
            var keyword = string.Join(" ", new[] { track.Title }.Concat(track.Artists ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)));
            var query = "search?keyword=" + Uri.EscapeDataString(keyword);
            try
            {
                IEnumerable<IGradedResult> results = searcher switch
                {
                    Searchers.Searchers.QQMusic => await ProviderClient.Get<List<QQMusicSearchResult>>("qqmusic/" + query),
                    Searchers.Searchers.Netease => await ProviderClient.Get<List<NeteaseSearchResult>>("netease/" + query),
                    _ => await MusixmatchApi.Get<List<MusixmatchSearchResult>>(query)
                };
                IGradedResult best = null;
                foreach (var result in results ?? Enumerable.Empty<IGradedResult>())
                {
                    result.MatchType = CompareHelper.Compare(track, result);
                    if (result.MatchType >= minimumMatch && (best == null || result.MatchType > best.MatchType)) best = result;
                }
                return best;
            }
            catch
            {
                return null;
            }
        }
    }

    internal static class ProviderClient
    {
        private static readonly HttpClient Client = new();

        private static string BaseUrl => (Environment.GetEnvironmentVariable("LYRICS_PROVIDERS_URL") ?? "https://providers.lyricify.example").TrimEnd('/');

        /// <summary>
        /// GET {LYRICS_PROVIDERS_URL}/path as JSON: default on 404, <see cref="UnauthorizedAccessException"/> on 401.
        /// </summary>
        internal static async Task<T> Get<T>(string path)
        {
            using var response = await Client.GetAsync(BaseUrl + "/" + path);
            if (response.StatusCode == HttpStatusCode.NotFound) return default;
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException(path);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Null when the provider has none or cannot be reached.
        /// </summary>
        internal static async Task<ProviderLyrics> GetLyrics(Func<Task<ProviderLyrics>> call)
        {
            try
            {
                var lyrics = await call();
                return string.IsNullOrEmpty(lyrics?.Lyrics) ? null : lyrics;
            }
            catch
            {
                return null;
            }
        }
    }
}

namespace Lyricify.Lyrics.Helpers.ProviderHelper
{
    public class ProviderLyrics
    {
        public string Lyrics { get; set; }
        public string Trans { get; set; }
    }

    public static class QQMusicApi
    {
        public static Task<ProviderLyrics> GetLyrics(string mid)
            => ProviderClient.GetLyrics(() => ProviderClient.Get<ProviderLyrics>("qqmusic/lyrics?mid=" + Uri.EscapeDataString(mid ?? "")));
    }

    public static class NeteaseApi
    {
        public static Task<ProviderLyrics> GetLyrics(string id)
            => ProviderClient.GetLyrics(() => ProviderClient.Get<ProviderLyrics>("netease/lyrics?id=" + Uri.EscapeDataString(id ?? "")));
    }

    public static class MusixmatchApi
    {
        private static string userToken;

        /// <summary>
        /// The token held, null when none.
        /// </summary>
        public static string GetUserToken() => userToken;

        public static void SetUserToken(string token) => userToken = token;

        public static Task<ProviderLyrics> GetLyrics(string id)
            => ProviderClient.GetLyrics(() => Get<ProviderLyrics>("lyrics?id=" + Uri.EscapeDataString(id ?? "")));

        /// <summary>
        /// GET {url}/musixmatch/path&amp;usertoken=T: a token is fetched when none is held, and a new one once more on 401.
        /// </summary>
        internal static async Task<T> Get<T>(string path)
        {
            if (string.IsNullOrEmpty(userToken)) await RenewToken();
            try
            {
                return await ProviderClient.Get<T>(PathWithToken(path));
            }
            catch (UnauthorizedAccessException)
            {
                await RenewToken();
                return await ProviderClient.Get<T>(PathWithToken(path));
            }
        }

        /// <summary>
        /// The token is always added with "&amp;", so the path must already carry a query string,
        /// as search and lyrics paths do.
        /// </summary>
        private static string PathWithToken(string path) => "musixmatch/" + path + "&usertoken=" + Uri.EscapeDataString(userToken ?? "");

        private static async Task RenewToken()
            => userToken = (await ProviderClient.Get<JObject>("musixmatch/token"))?.Value<string>("token");
    }
}
