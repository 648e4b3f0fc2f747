// A stand-in for the game's update server, which cannot be had here: login, news, the current
// game version, its files with their MD5s and the launcher's own files, every answer computed
// from the folder given with --root (see the update server table in DESIGN.md).
// Listens on 127.0.0.1:2102 and :2103 unless --urls says otherwise; every path is served on both.
// --max-downloads N answers 503 to a file download past N in flight.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls("http://127.0.0.1:2102", "http://127.0.0.1:2103");
var root = Path.GetFullPath(builder.Configuration["root"] ?? throw new ArgumentException("--root DIR is required"));
int maxDownloads = int.TryParse(builder.Configuration["max-downloads"], out var n) ? n : int.MaxValue;
int inFlight = 0;
var app = builder.Build();

app.MapPost("/login", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    string? user = (string?)body?["user"], pass = (string?)body?["pass"];
    var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "accounts.json")))!.AsArray();
    var acc = accounts.FirstOrDefault(a => (string?)a!["user"] == user);
    if (acc == null || (string?)acc["pass"] != pass)
        return Results.Json(new { error = "ไอดีหรือรหัสผ่านไม่ถูกต้อง" }, statusCode: 401);
    return Results.Json(new { ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), profile = acc["profile"]?.DeepClone() });
});

app.MapGet("/news.json", () => Results.File(Path.Combine(root, "news.json"), "application/json"));

string? Current()
{
    var f = Path.Combine(root, "pc", "version.txt");
    return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
}

app.MapGet("/pc/version.json", () =>
{
    var v = Current();
    var dir = Path.Combine(root, "pc", v ?? "");
    if (v == null || !Directory.Exists(dir)) return Results.NotFound();
    return Results.Json(new { version = v, files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length });
});

// A missing folder means a version that is gone (404); the launcher's folder may simply be empty.
IResult Manifest(string dir, bool mayBeMissing)
{
    if (!Directory.Exists(dir))
        return mayBeMissing ? Results.Json(Array.Empty<object>()) : Results.NotFound();
    return Results.Json(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order().Select(f =>
    {
        using var s = File.OpenRead(f);
        return new { path = Path.GetRelativePath(dir, f).Replace('\\', '/'), size = s.Length, md5 = Convert.ToHexStringLower(MD5.HashData(s)) };
    }));
}

async Task Download(HttpContext ctx, string dir, string path)
{
    try
    {
        if (Interlocked.Increment(ref inFlight) > maxDownloads) { ctx.Response.StatusCode = 503; return; }
        var f = Path.Combine(dir, path);
        if (!File.Exists(f)) { ctx.Response.StatusCode = 404; return; }
        await ctx.Response.SendFileAsync(f);
    }
    finally { Interlocked.Decrement(ref inFlight); }
}

app.MapGet("/pc/manifest.json", () => Current() is { } v ? Manifest(Path.Combine(root, "pc", v), false) : Results.NotFound());
app.MapGet("/pc/{version}/manifest.json", (string version) => Manifest(Path.Combine(root, "pc", version), false));
app.MapGet("/pc/{version}/files/{**path}", (HttpContext ctx, string version, string path) => Download(ctx, Path.Combine(root, "pc", version), path));
app.MapGet("/launcher/manifest.json", () => Manifest(Path.Combine(root, "launcher"), true));
app.MapGet("/launcher/files/{**path}", (HttpContext ctx, string path) => Download(ctx, Path.Combine(root, "launcher"), path));

app.Run();
