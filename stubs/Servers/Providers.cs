// Stand-in for the three lyrics providers behind the Lyricify.Lyrics stand-in (QQ Music, Netease Cloud Music, Musixmatch):
// keyword search and LRC lyrics over data.json; Musixmatch also issues user tokens and refuses the ones it did not issue.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers;

/// <summary>
/// Answers from the per-provider entries of the data file, not from a real catalogue. A provider
/// name missing from the file behaves as an empty list. An unknown id or mid gives a 404 with an
/// error body.
/// </summary>
public static class Providers
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/providers/qqmusic/search", (string keyword) => Search(s, "qqmusic", keyword));
        app.MapGet("/providers/qqmusic/lyrics", (string mid) => Lyrics(Entries(s, "qqmusic").FirstOrDefault(e => e.Mid == mid)));
        app.MapGet("/providers/netease/search", (string keyword) => Search(s, "netease", keyword));
        app.MapGet("/providers/netease/lyrics", (string id) => Lyrics(Entries(s, "netease").FirstOrDefault(e => e.Id.ToString() == id)));

        app.MapGet("/providers/musixmatch/token", () =>
        {
            var token = Store.NewToken(16);
            lock (s.Sync) s.MusixmatchTokens.Add(token);
            return Results.Json(new { token });
        });
        app.MapGet("/providers/musixmatch/search", (string keyword, string usertoken) =>
            Known(s, usertoken) ? Search(s, "musixmatch", keyword) : InvalidToken());
        app.MapGet("/providers/musixmatch/lyrics", (string id, string usertoken) =>
            Known(s, usertoken) ? Lyrics(Entries(s, "musixmatch").FirstOrDefault(e => e.Id.ToString() == id)) : InvalidToken());
    }

    static List<ProviderEntry> Entries(Store s, string provider) => s.Data.Providers.GetValueOrDefault(provider) ?? new();

    /// <summary>Every entry whose title or any artist occurs in the keyword ("TITLE ARTIST1 ARTIST2"), case-insensitive.</summary>
    static IResult Search(Store s, string provider, string keyword) => Results.Json(Entries(s, provider)
        .Where(e => keyword != null && (keyword.Contains(e.Title, StringComparison.OrdinalIgnoreCase)
                                        || e.Artists.Any(a => keyword.Contains(a, StringComparison.OrdinalIgnoreCase))))
        .Select(e => new Dictionary<string, object>
        {
            [provider == "qqmusic" ? "mid" : "id"] = provider == "qqmusic" ? e.Mid : e.Id,
            ["title"] = e.Title, ["artists"] = e.Artists, ["album"] = e.Album, ["durationMs"] = e.DurationMs
        }));

    static IResult Lyrics(ProviderEntry e) => e == null
        ? Results.Json(new { error = "not found" }, statusCode: 404)
        : Results.Json(new { lyrics = string.Join("\n", e.Lyrics), trans = e.Trans == null ? null : string.Join("\n", e.Trans) });

    static bool Known(Store s, string token)
    {
        lock (s.Sync) return token != null && s.MusixmatchTokens.Contains(token);
    }

    static IResult InvalidToken() => Results.Json(new { error = "invalid token" }, statusCode: 401);
}
