// Stand-in for Spotify's accounts service (/accounts/authorize, /accounts/api/token) and Spotify's Web API (/v1/me,
// /v1/me/player and its commands, /images): a plain working sign-in service and player over data.json, with the
// stand-in's own test levers under /admin.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers;

public static class Spotify
{
    public static void Map(WebApplication app, Store s)
    {
        // Consent page: one link per user of the data file, each with a new single-use code.
        app.MapGet("/accounts/authorize", (HttpRequest req) =>
        {
            string clientId = req.Query["client_id"], redirect = req.Query["redirect_uri"], state = req.Query["state"];
            if (clientId == null || !s.Clients.TryGetValue(clientId, out var client)) return Html(400, "INVALID_CLIENT: Invalid client");
            // Any non-empty redirect_uri is accepted here. Spotify refuses a redirect URI that is
            // not registered for the client.
            if (string.IsNullOrEmpty(redirect)) return Html(400, "INVALID_CLIENT: Invalid redirect URI");
            if (req.Query["response_type"] != "code") return Html(400, "INVALID_REQUEST: response_type must be code");
            var target = redirect.Replace("\"", "%22") + (redirect.Contains('?') ? "&" : "?");
            var tail = string.IsNullOrEmpty(state) ? "" : "&state=" + Uri.EscapeDataString(state);
            var page = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Authorize</title></head><body>\n"
                + $"<h1>{WebUtility.HtmlEncode(client.Name)} wants to use your account</h1>\n<p>{WebUtility.HtmlEncode(req.Query["scope"])}</p>\n<ul>\n");
            // Spotify shows a login and consent step for one account. This page instead lists
            // every user in the data file, with a code for each. The codes here stay valid until
            // they are used, with no expiry time.
            lock (s.Sync)
                foreach (var u in s.Users.Values)
                {
                    var code = Store.NewToken(24);
                    s.Codes[code] = new Grant { UserId = u.Id, ClientId = clientId, Scope = req.Query["scope"], RedirectUri = redirect };
                    page.Append($"<li><a href=\"{target}code={code}{tail}\">Agree as {WebUtility.HtmlEncode(u.DisplayName)}</a></li>\n");
                }
            page.Append($"<li><a href=\"{target}error=access_denied{tail}\">Cancel</a></li>\n</ul></body></html>\n");
            return Html(200, page.ToString());
        });

        app.MapPost("/accounts/api/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            string id = form["client_id"], secret = form["client_secret"], auth = req.Headers.Authorization;
            if (auth != null && auth.StartsWith("Basic "))
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
                    (id, secret) = (pair[0], pair.Length > 1 ? pair[1] : null);
                }
                catch (FormatException) { id = null; }
            if (id == null || !s.Clients.TryGetValue(id, out var client) || client.Secret != secret)
                return OAuthError("invalid_client", "Invalid client");

            Grant grant;
            string refresh = form["refresh_token"];
            lock (s.Sync)
            {
                switch ((string)form["grant_type"])
                {
                    case "authorization_code":
                        string code = form["code"];
                        if (code == null || !s.Codes.Remove(code, out grant) || grant.ClientId != id) return OAuthError("invalid_grant", "Invalid authorization code");
                        if (grant.RedirectUri != form["redirect_uri"]) return OAuthError("invalid_grant", "Invalid redirect URI");
                        refresh = Store.NewToken(32);
                        s.Issue(refresh, grant);
                        break;
                    case "refresh_token":
                        if (refresh == null || !s.RefreshTokens.TryGetValue(refresh, out grant) || grant.ClientId != id)
                            return OAuthError("invalid_grant", "Invalid refresh token");
                        break;
                    default:
                        return OAuthError("unsupported_grant_type", "grant_type parameter is missing or unsupported");
                }
                var access = Store.NewToken(32);
                s.AccessTokens[access] = new Grant { UserId = grant.UserId, ClientId = id, Scope = grant.Scope, Expires = DateTimeOffset.UtcNow.AddHours(1) };
                return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, scope = grant.Scope ?? "", refresh_token = refresh });
            }
        });

        // Test lever: the next N requests under /v1 answer 429, and so does every one until a set time.
        app.Use(async (ctx, next) =>
        {
            int? retryAfter = null;
            if (ctx.Request.Path.StartsWithSegments("/v1"))
                lock (s.Sync)
                    if (s.RateLimitCount > 0 || DateTimeOffset.UtcNow < s.RateLimitUntil)
                    {
                        s.RateLimitCount = Math.Max(0, s.RateLimitCount - 1);
                        retryAfter = s.RateLimitRetryAfter;
                    }
            if (retryAfter == null)
            {
                await next();
                return;
            }
            ctx.Response.StatusCode = 429;
            ctx.Response.Headers.RetryAfter = retryAfter.ToString();
            await ctx.Response.WriteAsJsonAsync(new { error = new { status = 429, message = "API rate limit exceeded" } });
        });

        app.MapGet("/v1/me", (HttpRequest req) => SignedIn(req, s) is not { } u ? Unauthorized()
            : Results.Json(new { id = u.Id, display_name = u.DisplayName, product = u.Product, type = "user", uri = "spotify:user:" + u.Id }));

        app.MapGet("/v1/me/player", (HttpRequest req) =>
        {
            if (SignedIn(req, s) is not { } u) return Unauthorized();
            lock (s.Sync)
            {
                var p = s.Players[u.Id];
                var t = p.Current(s);
                return t == null ? Results.NoContent() : Results.Json(Playback(req, p, t));
            }
        });

        app.MapPut("/v1/me/player/pause", (HttpRequest req) => Command(req, s, p => p.Set(s, p.Index, p.Position, false)));
        // Any JSON body (context_uri, uris, offset) and any device_id are ignored here, so play
        // only resumes the current queue. Spotify's endpoint can also start a given context or
        // track list.
        app.MapPut("/v1/me/player/play", (HttpRequest req) => Command(req, s, p => p.Set(s, p.Index, p.Position, true)));
        app.MapPost("/v1/me/player/next", (HttpRequest req) => Command(req, s, p => p.Set(s, (p.Index + 1) % p.Queue.Count, 0, true)));
        app.MapPost("/v1/me/player/previous", (HttpRequest req) =>
            Command(req, s, p => p.Set(s, (p.Index + p.Queue.Count - 1) % p.Queue.Count, 0, true)));
        app.MapPut("/v1/me/player/seek", (HttpRequest req) => long.TryParse(req.Query["position_ms"], out var position)
            ? Command(req, s, p => p.Set(s, p.Index, position, p.Playing))
            : Error(400, "Required parameter position_ms missing"));

        app.MapGet("/images/{name}", (string name) => name.EndsWith(".png") ? BlankImage.File() : Results.NotFound());

        // count=N limits the next N requests (1 when neither count nor ms is given), ms=M every request for M ms.
        app.MapPost("/admin/rate-limit", (int? count, int? retry_after, int? ms) =>
        {
            lock (s.Sync)
                (s.RateLimitCount, s.RateLimitRetryAfter, s.RateLimitUntil) =
                    (count ?? (ms == null ? 1 : 0), retry_after ?? 1, DateTimeOffset.UtcNow.AddMilliseconds(ms ?? 0));
            return Results.NoContent();
        });

        // Test lever: puts a user on a track (added to the queue when not in it), at position_ms (0), paused unless playing=true.
        app.MapPost("/admin/play", (string user, string track, long? position_ms, bool? playing) =>
        {
            lock (s.Sync)
            {
                if (user == null || !s.Players.TryGetValue(user, out var p)) return Results.NotFound(new { error = "unknown user" });
                if (track != null && !s.Tracks.ContainsKey(track)) return Results.NotFound(new { error = "unknown track" });
                if (track != null && !p.Queue.Contains(track)) p.Queue.Add(track);
                if (p.Queue.Count == 0) return Results.NotFound(new { error = "empty queue" });
                p.Set(s, track == null ? p.Index : p.Queue.IndexOf(track), position_ms ?? 0, playing ?? false);
                return Results.NoContent();
            }
        });

        app.MapGet("/admin/state", (string user) =>
        {
            lock (s.Sync)
            {
                if (user == null || !s.Players.TryGetValue(user, out var p)) return Results.NotFound(new { error = "unknown user" });
                var t = p.Current(s);
                return Results.Json(new { track = t?.Id, is_playing = t != null && p.Playing, progress_ms = t == null ? 0 : p.Position });
            }
        });
    }

    static User SignedIn(HttpRequest req, Store s)
    {
        string auth = req.Headers.Authorization;
        if (auth == null || !auth.StartsWith("Bearer ")) return null;
        lock (s.Sync)
            return s.AccessTokens.TryGetValue(auth[7..].Trim(), out var g) && g.Expires > DateTimeOffset.UtcNow ? s.Users[g.UserId] : null;
    }

    /// <summary>A player command: premium only, and only with something in the queue.</summary>
    static IResult Command(HttpRequest req, Store s, Action<Player> act)
    {
        if (SignedIn(req, s) is not { } u) return Unauthorized();
        // Only the product and an idle queue are checked here; the access token's scope is not.
        // Spotify refuses player commands from a token that lacks user-modify-playback-state.
        if (u.Product != "premium") return Error(403, "Player command failed: Premium required", "PREMIUM_REQUIRED");
        lock (s.Sync)
        {
            var p = s.Players[u.Id];
            if (p.Current(s) == null) return Error(404, "Player command failed: No active device found", "NO_ACTIVE_DEVICE");
            act(p);
        }
        return Results.NoContent();
    }

    static object Playback(HttpRequest req, Player p, Track t)
    {
        var artists = t.Artists.Select(a => new { id = a.Id, name = a.Name, type = "artist", uri = "spotify:artist:" + a.Id }).ToList();
        var images = new[] { 640, 300, 64 }.Select(w => new { url = $"{req.Scheme}://{req.Host}/images/{t.Album.Id}-{w}.png", width = w, height = w });
        // The device, shuffle_state and repeat_state are fixed values here. Spotify reports the
        // user's actual active device and settings.
        return new
        {
            device = new { id = "standin-phone-0001", name = "Stand-in Phone", type = "Smartphone", is_active = true, volume_percent = 100 },
            is_playing = p.Playing,
            shuffle_state = false,
            repeat_state = "context",
            progress_ms = p.Position,
            timestamp = Player.Now,
            currently_playing_type = "track",
            item = new
            {
                type = "track", id = t.Id, uri = "spotify:track:" + t.Id, name = t.Name, duration_ms = t.DurationMs,
                @explicit = false, is_local = false, artists,
                album = new { id = t.Album.Id, name = t.Album.Name, type = "album", uri = "spotify:album:" + t.Album.Id, artists, images },
                external_ids = new { isrc = t.Isrc }
            }
        };
    }

    static IResult Html(int status, string body) => Results.Content(body, "text/html; charset=utf-8", Encoding.UTF8, status);

    static IResult OAuthError(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);

    static IResult Unauthorized() => Error(401, "Invalid access token");

    static IResult Error(int status, string message, string reason = null) => reason == null
        ? Results.Json(new { error = new { status, message } }, statusCode: status)
        : Results.Json(new { error = new { status, message, reason } }, statusCode: status);
}
