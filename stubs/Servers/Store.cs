// Stand-in data for all the stand-in servers (Spotify, the app's own server, the lyrics providers): the made-up catalogue
// read from data.json, and the in-memory state built over it (codes, tokens, each user's player); the refresh tokens
// issued at sign-in are also kept in a file when the servers are given one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Servers;

public class Client { public string Id { get; set; } public string Secret { get; set; } public string Name { get; set; } public bool Own { get; set; } }

public class User
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string Product { get; set; }
    public string RefreshToken { get; set; }
    public List<string> Queue { get; set; } = new();
}

public class Named { public string Id { get; set; } public string Name { get; set; } }

public class Track
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<Named> Artists { get; set; }
    public Named Album { get; set; }
    public int DurationMs { get; set; }
    public string Isrc { get; set; }
}

/// <summary>The app's server lyrics of one track: LyricifyLines text, one `[startMs,endMs]text` line an item.</summary>
public class ServerLyrics
{
    public List<string> Text { get; set; }
    public string Writer { get; set; }
    public int TitleLines { get; set; }
    public int EndingLines { get; set; }
    public bool IsInstrumental { get; set; }
}

/// <summary>One song of a lyrics provider: QQ Music keys it by Mid, Netease and Musixmatch by Id; LRC lines.</summary>
public class ProviderEntry
{
    public string Mid { get; set; }
    public long Id { get; set; }
    public string Title { get; set; }
    public List<string> Artists { get; set; }
    public string Album { get; set; }
    public int DurationMs { get; set; }
    public List<string> Lyrics { get; set; }
    public List<string> Trans { get; set; }
}

public class Supporter { public string Name { get; set; } public int? Amount { get; set; } }

public class SupporterList { public string SupportType { get; set; } public string UpdatedTime { get; set; } public List<Supporter> Supporters { get; set; } }

public class Data
{
    public string LatestVersion { get; set; }
    public string PremiumOffer { get; set; }
    public List<SupporterList> SupporterLists { get; set; } = new();
    public List<Client> Clients { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Track> Tracks { get; set; } = new();
    public Dictionary<string, ServerLyrics> Lyrics { get; set; } = new();
    public Dictionary<string, List<ProviderEntry>> Providers { get; set; } = new();
}

/// <summary>What a code, refresh token or access token stands for.</summary>
public class Grant
{
    public string UserId { get; init; }
    public string ClientId { get; init; }
    public string Scope { get; init; }
    public string RedirectUri { get; init; }
    public DateTimeOffset Expires { get; init; }
}

/// <summary>One user's player: a queue, a position in it, and a position in the track that runs with the wall clock.</summary>
public class Player
{
    public List<string> Queue;
    public int Index;
    public bool Playing;
    public long Position;
    long anchor = Now;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Brings the position up to now (a track that has ended gives way to the next; the queue wraps); null when idle.</summary>
    public Track Current(Store s)
    {
        if (Queue.Count == 0) return null;
        var now = Now;
        if (Playing) Position += now - anchor;
        anchor = now;
        var track = s.Tracks[Queue[Index]];
        while (Position >= track.DurationMs)
        {
            Position -= track.DurationMs;
            Index = (Index + 1) % Queue.Count;
            track = s.Tracks[Queue[Index]];
        }
        return track;
    }

    public void Set(Store s, int index, long position, bool playing)
    {
        Current(s);
        (Index, Position, Playing) = (index, Math.Max(0, position), playing);
        Current(s);
    }
}

public class Store
{
    public const string DefaultScope = "user-read-private user-read-playback-state user-modify-playback-state user-read-currently-playing";

    /// <summary>Every handler that reads or changes the state below holds this lock.</summary>
    public readonly object Sync = new();
    public Data Data;
    public Dictionary<string, Client> Clients;
    public Dictionary<string, User> Users;
    public Dictionary<string, Track> Tracks;
    public Dictionary<string, Player> Players;
    public readonly Dictionary<string, Grant> Codes = new(), RefreshTokens = new(), AccessTokens = new();
    public readonly HashSet<string> MusixmatchTokens = new();
    public int RateLimitCount, RateLimitRetryAfter;
    public DateTimeOffset RateLimitUntil;

    /// <summary>The refresh tokens issued for a code, kept in <see cref="TokensFile"/> (--tokens FILE) when one is given.</summary>
    public Dictionary<string, Grant> Issued = new();
    public string TokensFile;

    public static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static Store Load(string path, string tokensFile)
    {
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var s = new Store
        {
            Data = data,
            Clients = data.Clients.ToDictionary(c => c.Id),
            Users = data.Users.ToDictionary(u => u.Id),
            Tracks = data.Tracks.ToDictionary(t => t.Id),
            Players = data.Users.ToDictionary(u => u.Id, u => new Player { Queue = u.Queue.ToList(), Playing = u.Queue.Count > 0 })
        };
        // Each user's pre-issued refresh token is valid for the app's own client.
        var own = data.Clients.First(c => c.Own).Id;
        foreach (var u in data.Users.Where(u => u.RefreshToken != null))
            s.RefreshTokens[u.RefreshToken] = new Grant { UserId = u.Id, ClientId = own, Scope = DefaultScope };
        s.TokensFile = tokensFile;
        if (File.Exists(tokensFile))
            foreach (var (token, grant) in s.Issued = JsonSerializer.Deserialize<Dictionary<string, Grant>>(File.ReadAllText(tokensFile)))
                s.RefreshTokens[token] = grant;
        return s;
    }

    /// <summary>Makes the refresh token valid for the user, client and scope of the grant, and keeps it in the token file.</summary>
    public void Issue(string token, Grant grant)
    {
        RefreshTokens[token] = Issued[token] = new Grant { UserId = grant.UserId, ClientId = grant.ClientId, Scope = grant.Scope };
        if (TokensFile != null)
            File.WriteAllText(TokensFile, JsonSerializer.Serialize(Issued, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault }));
    }
}
