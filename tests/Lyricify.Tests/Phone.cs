using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Lyricify.Tests;

/// <summary>
/// The app on the phone stand-in (stubs/Android.Device), started as a child process against the given servers and
/// driven through its stdin/stdout commands.
/// </summary>
public sealed class Phone : IDisposable
{
    private readonly Process process;
    private readonly List<string> output = new();
    private readonly bool ownsData;

    public string DataDir { get; }

    public Phone(Servers servers, string dataDir = null, string culture = null, params string[] options)
    {
        ownsData = dataDir == null;
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("phone").FullName;
        var dll = Path.Combine(Servers.Root, "stubs/Android.Device/bin", Servers.Configuration, "net10.0/Android.Device.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { dll, "--data", DataDir }.Concat(options)) info.ArgumentList.Add(arg);
        foreach (var (key, value) in servers.Environment) info.Environment[key] = value;
        if (culture != null) info.Environment["LANG"] = culture.Replace('-', '_') + ".UTF-8";
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) { output.Add(e.Data); Monitor.PulseAll(output); } };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitFor(line => line.StartsWith("started: "));
    }

    /// <summary>
    /// How many lines the phone has printed so far; pass it to <see cref="WaitFor"/> to look only at what follows.
    /// </summary>
    public int Mark { get { lock (output) return output.Count; } }

    /// <summary>
    /// What the phone has printed since the mark.
    /// </summary>
    public List<string> Printed(int from = 0) { lock (output) return output.Skip(from).ToList(); }

    public string WaitFor(Func<string, bool> match, int from = 0, int timeoutMs = 20000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        lock (output)
        {
            while (true)
            {
                var line = output.Skip(from).FirstOrDefault(match);
                if (line != null) return line;
                if (DateTime.Now > until || process.HasExited)
                    throw new TimeoutException("not printed; the phone printed:\n" + string.Join("\n", output.Skip(from)));
                Monitor.Wait(output, 200);
            }
        }
    }

    public string WaitFor(string start, int from = 0, int timeoutMs = 20000) => WaitFor(line => line.StartsWith(start), from, timeoutMs);

    /// <summary>
    /// Runs one command and waits until the phone has done it.
    /// </summary>
    public void Do(string command)
    {
        var from = Mark;
        process.StandardInput.WriteLine(command);
        var done = WaitFor(line => line == "ok: " + command || line.StartsWith("error: " + command + ": "), from, 60000);
        if (done.StartsWith("error: ")) throw new InvalidOperationException(done);
    }

    /// <summary>
    /// The lines of one `screen` command, from its page line to its end line.
    /// </summary>
    public string Screen()
    {
        var from = Mark;
        Do("screen");
        lock (output)
        {
            var lines = output.Skip(from).ToList();
            var start = lines.FindIndex(line => line.StartsWith("page "));
            return string.Join("\n", lines.Skip(start).TakeWhile(line => line != "end screen"));
        }
    }

    /// <summary>
    /// Looks at the screen until it holds the text.
    /// </summary>
    public string WaitForScreen(string text, int timeoutMs = 20000) => WaitForScreen(new Regex(Regex.Escape(text)), timeoutMs);

    public string WaitForScreen(Regex text, int timeoutMs = 20000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (true)
        {
            var screen = Screen();
            if (text.IsMatch(screen)) return screen;
            if (DateTime.Now > until) throw new TimeoutException($"'{text}' not on the screen:\n{screen}");
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// The name (or child path) the screen gives the element whose line holds the text, for tap and the like.
    /// </summary>
    public string NameOf(string text)
    {
        var line = Screen().Split('\n').First(l => l.Contains(text));
        return line.Trim().Split(' ')[1];
    }

    /// <summary>
    /// The app's settings as saved in its preferences.
    /// </summary>
    public string SavedSettings() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(DataDir, "shared_prefs/xamarinessentials.json"))).RootElement.GetProperty("Settings").GetString();

    /// <summary>
    /// Signs in as a user would with a refresh token: closes the browser and the web login that a first start opens,
    /// pastes the token and taps Go, then waits for the lyrics screen.
    /// </summary>
    public void SignIn(string refreshToken)
    {
        ShowWelcome();
        Do("type EditorDebug " + refreshToken);
        Do("tap ButtonGo");
        WaitForScreen("LabelTrackName");
    }

    /// <summary>
    /// Leaves the browser and the web login that a first start opens, for the welcome screen.
    /// </summary>
    public void ShowWelcome()
    {
        WaitFor("browser: ");
        Do("back");
        Do("back");
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(5000)) process.Kill(true);
            }
        }
        catch { }
        process.Dispose();
        if (ownsData) try { Directory.Delete(DataDir, true); } catch { }
    }
}
