// Stand-in host for every outside server the app talks to: Spotify's accounts service and Web API, the app's own server
// and the three lyrics providers, in one ASP.NET Core process over one data file.
// Start: dotnet Servers.dll --urls http://127.0.0.1:PORT [--data FILE] [--tokens FILE]   (default: data.json beside the dll;
// --tokens keeps the refresh tokens issued at sign-in across restarts)
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Servers;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // Property names are written exactly as declared: snake_case for Spotify, PascalCase for the app's server.
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
var app = builder.Build();

var store = Store.Load(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"), app.Configuration["tokens"]);
Spotify.Map(app, store);
LyricifyServer.Map(app, store);
Providers.Map(app, store);
app.Run();

/// <summary>One tiny blank picture (1x1 white PNG) built at start; it serves every artwork and donation image.</summary>
static class BlankImage
{
    public static readonly byte[] Png = Build();

    public static IResult File() => Results.File(Png, "image/png");

    static byte[] Build()
    {
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 }); // 1x1, 8-bit RGB
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal)) z.Write(new byte[] { 0, 255, 255, 255 });
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        Write32(s, (uint)data.Length);
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        Write32(s, ~crc);
    }

    static void Write32(Stream s, uint v) => s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
}
