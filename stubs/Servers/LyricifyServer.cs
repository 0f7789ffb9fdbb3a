// Stand-in for the app's own server (what Helpers/Server/Calls.cs and Lyricify_Server_API call): latest version, premium
// offer, supporter lists, lyrics looked up by Base64 track id / ISRC / URI, and the donation images.
using System;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers;

public static class LyricifyServer
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/app/mobile/latest", () => Results.Text(s.Data.LatestVersion));
        app.MapGet("/app/spotify-premium", () => Results.Text(s.Data.PremiumOffer));
        app.MapGet("/app/supporter-list", () => Results.Json(s.Data.SupporterLists));

        app.MapGet("/lyrics/get/mobile/new", (HttpRequest req) =>
        {
            string id = Decode(req.Query["id"]), isrc = Decode(req.Query["isrc"]), uri = Decode(req.Query["uri"]);
            var keys = new[]
            {
                id,
                isrc == null ? null : s.Data.Tracks.FirstOrDefault(t => t.Isrc == isrc)?.Id,
                uri != null && uri.StartsWith("spotify:track:") ? uri["spotify:track:".Length..] : null
            };
            var key = keys.FirstOrDefault(k => k != null && s.Data.Lyrics.ContainsKey(k));
            if (key == null) return Results.NotFound();
            var l = s.Data.Lyrics[key];
            if (l.IsInstrumental) return Results.Json(new { IsInstrumental = true });
            return Results.Json(new
            {
                Text = string.Join("\n", l.Text), Trans = (string)null, Offset = 0, l.TitleLines, l.EndingLines,
                DuetProperties = (string)null, Locked = false, l.Writer, IsInstrumental = false
            });
        });

        app.MapGet("/lyricify/{name}", (string name) => name.EndsWith(".jpg") ? BlankImage.File() : Results.NotFound());
    }

    /// <summary>A query value as the app sends it: Base64 of UTF-8 ("+" arrives as a space); null when missing or not Base64.</summary>
    static string Decode(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value.Replace(' ', '+'))); }
        catch (FormatException) { return null; }
    }
}
