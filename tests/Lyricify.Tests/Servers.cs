using System.Diagnostics;

// The job tests lean on the app's timing: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lyricify.Tests;

/// <summary>
/// The server stand-ins (stubs/Servers) started as a child process on a free port of 127.0.0.1.
/// </summary>
public sealed class Servers : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly Process process;
    private static readonly HttpClient Http = new();

    public string Url { get; }

    /// <param name="tokens">the file that keeps the refresh tokens issued at sign-in across restarts</param>
    public Servers(string tokens = null)
    {
        var dll = Path.Combine(Root, "stubs/Servers/bin", Configuration, "net10.0/Servers.dll");
        var args = $"\"{dll}\" --urls http://127.0.0.1:0" + (tokens == null ? "" : $" --tokens \"{tokens}\"");
        process = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, UseShellExecute = false });
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        Url = line?.Substring(line.IndexOf("http")).Trim() ?? throw new InvalidOperationException("the servers did not start");
        process.StandardOutput.ReadToEndAsync();
    }

    public static string Configuration => AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    /// <summary>
    /// The settings that point the app at these servers.
    /// </summary>
    public Dictionary<string, string> Environment => new()
    {
        ["SPOTIFY_ACCOUNTS_URL"] = Url + "/accounts",
        ["SPOTIFY_API_URL"] = Url + "/v1",
        ["LYRICIFY_SERVER_URL"] = Url,
        ["LYRICIFY_RESOURCES_URL"] = Url,
        ["LYRICS_PROVIDERS_URL"] = Url + "/providers",
    };

    public string Get(string path) => Http.GetStringAsync(Url + path).GetAwaiter().GetResult();

    public void Post(string path) => Http.PostAsync(Url + path, null).GetAwaiter().GetResult().EnsureSuccessStatusCode();

    public void Dispose()
    {
        try { process.Kill(true); } catch { }
        process.Dispose();
    }
}
