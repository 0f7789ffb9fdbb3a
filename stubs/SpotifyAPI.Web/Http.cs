// Stand-in for the SpotifyAPI.Web library: base URLs, client config, errors and the HTTP plumbing.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SpotifyAPI.Web
{
    /// <summary>Spotify's endpoints; SPOTIFY_ACCOUNTS_URL / SPOTIFY_API_URL override the hosts, read on every use.</summary>
    public static class SpotifyUrls
    {
        public static Uri Authorize => new Uri(Base("SPOTIFY_ACCOUNTS_URL", "https://accounts.spotify.com") + "/authorize");

        public static Uri OAuthToken => new Uri(Base("SPOTIFY_ACCOUNTS_URL", "https://accounts.spotify.com") + "/api/token");

        public static Uri APIV1 => new Uri(Base("SPOTIFY_API_URL", "https://api.spotify.com/v1") + "/");

        private static string Base(string variable, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            return (string.IsNullOrWhiteSpace(value) ? fallback : value.Trim()).TrimEnd('/');
        }
    }

    public class SpotifyClientConfig
    {
        private SpotifyClientConfig(AuthorizationCodeAuthenticator authenticator)
        {
            Authenticator = authenticator;
        }

        internal AuthorizationCodeAuthenticator Authenticator { get; }

        /// <summary>
        /// This config carries only an authenticator. The library's config also sets the HTTP
        /// client, serializer and retry handler, which here are fixed in Http.
        /// </summary>
        public static SpotifyClientConfig CreateDefault() => new SpotifyClientConfig(null);

        public SpotifyClientConfig WithAuthenticator(AuthorizationCodeAuthenticator authenticator) => new SpotifyClientConfig(authenticator);
    }

    public interface IResponse
    {
        /// <summary>The raw response body text.</summary>
        object Body { get; }
    }

    /// <summary>A non-success answer; Message is the JSON "error" string (accounts) or "error.message" (Web API).</summary>
    public class APIException : Exception
    {
        internal APIException(IResponse response, string message) : base(message)
        {
            Response = response;
        }

        public IResponse Response { get; }
    }

    public class APITooManyRequestsException : APIException
    {
        internal APITooManyRequestsException(IResponse response, string message, TimeSpan retryAfter) : base(response, message)
        {
            RetryAfter = retryAfter;
        }

        public TimeSpan RetryAfter { get; }
    }

    internal sealed class Response : IResponse
    {
        /// <summary>
        /// Only the body is kept. The library's IResponse also carries the status code, headers and
        /// content type.
        /// </summary>
        public object Body { get; set; }
    }

    internal static class Http
    {
        private static readonly HttpClient Client = new HttpClient();

        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new PlayableItemConverter() },
        };

        internal static T Parse<T>(string body) where T : class =>
            string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<T>(body, Json);

        /// <summary>Sends a Web API request (path relative to SpotifyUrls.APIV1) with the bearer token, if any.</summary>
        internal static async Task<string> Api(AuthorizationCodeAuthenticator authenticator, HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, new Uri(SpotifyUrls.APIV1, path));
            if (method != HttpMethod.Get)
                request.Content = new ByteArrayContent(Array.Empty<byte>());
            if (authenticator != null)
                await authenticator.Apply(request).ConfigureAwait(false);
            return await Send(request).ConfigureAwait(false);
        }

        /// <summary>Returns the body of a success answer (null for 204); throws APIException otherwise.</summary>
        internal static async Task<string> Send(HttpRequestMessage request)
        {
            using (request)
            using (var response = await Client.SendAsync(request).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return response.StatusCode == HttpStatusCode.NoContent ? null : body;

                var wrapped = new Response { Body = body };
                var message = ErrorMessage(body) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    throw new APITooManyRequestsException(wrapped, message, RetryAfter(response));
                // A 401 is thrown here as a plain APIException. The library throws its
                // APIUnauthorizedException subclass for it.
                throw new APIException(wrapped, message);
            }
        }

        private static string ErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            try
            {
                var error = JToken.Parse(body)["error"];
                if (error?.Type == JTokenType.String)
                    return (string)error;
                if (error?.Type == JTokenType.Object && error["message"] != null)
                    return (string)error["message"];
            }
            catch (Exception)
            {
                // Not JSON (e.g. a plain-text 403): the body itself is the message.
            }
            return body.Trim();
        }

        private static TimeSpan RetryAfter(HttpResponseMessage response)
        {
            var header = response.Headers.RetryAfter;
            if (header?.Delta != null)
                return header.Delta.Value;
            if (header?.Date != null)
                return header.Date.Value - DateTimeOffset.UtcNow;
            return TimeSpan.Zero;
        }
    }
}
