// Stands in for the update and feedback server at https://updates.example/ that 002 Update/UpdateClient.cs and
// Feedback/FeedbackClient.2.cs call: api/latest.json and api/win32.json (built from a folder of releases), the
// changelog, the installer (Range requests and .partN chunks) and api/feedback, over HTTPS with a self-signed
// certificate made at start (names updates.example and localhost).
//
// dotnet UpdateStub.dll --port 443 --releases DIR [--feedback FILE] [--cert-pem FILE] [--chunk-size BYTES] [--parts-only]
//   DIR holds one folder per version (DIR/1.2.0/<installer file>, optionally DIR/1.2.0/changelog.md); the highest
//   version is served. Port 0 takes a free port. The first line on stdout is "listening on https://127.0.0.1:PORT/".
//   --parts-only answers the installer's direct URL with 404, so the client takes its .partN fallback.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string>(StringComparer.Ordinal);
for (var i = 0; i < args.Length; i++)
{
    options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
}

string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
var releases = Path.GetFullPath(Option("--releases", "releases"));
var feedbackFile = Path.GetFullPath(Option("--feedback", Path.Combine(releases, "..", "feedback.jsonl")));
var minimumChunk = long.Parse(Option("--chunk-size", (1024 * 1024).ToString()));
var partsOnly = options.ContainsKey("--parts-only");
var feedbackLock = new object();

var certificate = MakeCertificate();
if (options.TryGetValue("--cert-pem", out var pemPath))
{
    File.WriteAllText(pemPath, certificate.ExportCertificatePem());
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, int.Parse(Option("--port", "443")), listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/api/latest.json", (HttpRequest request) => Manifest(request, flat: false));
app.MapGet("/api/win32.json", (HttpRequest request) => Manifest(request, flat: true));
app.MapGet("/changelog/{version}.md", (string version) =>
{
    var path = Path.Combine(releases, Path.GetFileName(version), "changelog.md");
    return File.Exists(path) ? Results.File(path, "text/markdown; charset=utf-8") : Results.NotFound();
});
app.MapGet("/downloads/{name}", (string name) =>
{
    if (FindInstaller(name) is { } path)
    {
        return partsOnly ? Results.NotFound() : Results.File(path, "application/octet-stream", enableRangeProcessing: true);
    }

    // name.partN: the N-th chunk of the installer, as UpdateClient's fallback asks for it.
    var match = Regex.Match(name, @"^(.+)\.part([0-9]+)$");
    if (!match.Success || FindInstaller(match.Groups[1].Value) is not { } whole)
    {
        return Results.NotFound();
    }

    var size = new FileInfo(whole).Length;
    var chunk = ChunkSize(size);
    var start = (long.Parse(match.Groups[2].Value) - 1) * chunk;
    if (start < 0 || start >= size)
    {
        return Results.NotFound();
    }

    var bytes = new byte[Math.Min(chunk, size - start)];
    using (var stream = File.OpenRead(whole))
    {
        stream.Position = start;
        stream.ReadExactly(bytes);
    }

    return Results.Bytes(bytes, "application/octet-stream");
});
app.MapPost("/api/feedback", async (HttpRequest request) =>
{
    JsonObject? item;
    try
    {
        item = await JsonSerializer.DeserializeAsync<JsonObject>(request.Body);
    }
    catch (JsonException)
    {
        item = null;
    }

    string? Field(string name) => item?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    // The same limits as 002 Feedback/FeedbackRequest.cs (checked by FeedbackClient before it sends).
    var refusal = item is null ? "The body is not a JSON object."
        : string.IsNullOrWhiteSpace(Field("content")) ? "Feedback content is required."
        : Field("content")!.Length > 2000 ? "Content must be 2000 characters or fewer."
        : Field("nickname")?.Length > 64 ? "Nickname must be 64 characters or fewer."
        : Field("contact")?.Length > 128 ? "Contact must be 128 characters or fewer."
        : Field("os")?.Length > 128 ? "Os must be 128 characters or fewer."
        : null;
    if (refusal is not null)
    {
        return Results.Text(refusal, "text/plain", statusCode: 400);
    }

    var line = new JsonObject
    {
        ["receivedAt"] = DateTime.UtcNow.ToString("o"),
        ["nickname"] = Field("nickname"),
        ["contact"] = Field("contact"),
        ["os"] = Field("os"),
        ["content"] = Field("content"),
    }.ToJsonString();
    lock (feedbackLock)
    {
        File.AppendAllText(feedbackFile, line + "\n");
    }

    return Results.StatusCode(201);
});

await app.StartAsync();
Console.WriteLine($"listening on {app.Urls.First()}/");
await app.WaitForShutdownAsync();

// The manifest of the highest version folder: version from the folder name, size and SHA-256 from the installer
// file (the first file other than changelog.md), URLs absolute on the host the request was sent to.
IResult Manifest(HttpRequest request, bool flat)
{
    var latest = Directory.Exists(releases)
        ? Directory.GetDirectories(releases).Select(Path.GetFileName).OfType<string>()
            .Select(name => (Name: name, Key: VersionKey(name))).Where(v => v.Key.Number is not null)
            .OrderBy(v => v.Key.Number).ThenBy(v => v.Key.Stable).ThenBy(v => v.Key.PreRelease, StringComparer.OrdinalIgnoreCase)
            .Select(v => v.Name).LastOrDefault()
        : null;
    var installer = latest is null ? null : Directory.GetFiles(Path.Combine(releases, latest)).Order(StringComparer.Ordinal)
        .FirstOrDefault(path => !Path.GetFileName(path).Equals("changelog.md", StringComparison.OrdinalIgnoreCase));
    if (installer is null)
    {
        return Results.NotFound();
    }

    var site = $"https://{request.Host}/";
    var file = Path.GetFileName(installer);
    var size = new FileInfo(installer).Length;
    var chunk = ChunkSize(size);
    string sha256;
    using (var stream = File.OpenRead(installer))
    {
        sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    var published = File.GetLastWriteTimeUtc(installer).ToString("o");
    var changelog = File.Exists(Path.Combine(releases, latest!, "changelog.md")) ? $"{site}changelog/{Uri.EscapeDataString(latest!)}.md" : null;
    var direct = $"{site}downloads/{Uri.EscapeDataString(file)}";
    JsonObject body = flat
        ? new() { ["platform"] = "win32", ["version"] = latest, ["publishedAt"] = published, ["file"] = file, ["size"] = size, ["sha256"] = sha256, ["directUrl"] = direct, ["changelogUrl"] = changelog }
        : new()
        {
            ["version"] = latest, ["publishedAt"] = published, ["changelogUrl"] = changelog,
            ["installer"] = new JsonObject { ["version"] = latest, ["file"] = file, ["size"] = size, ["parts"] = (size + chunk - 1) / chunk, ["chunkSize"] = chunk, ["sha256"] = sha256, ["directUrl"] = direct },
        };
    return Results.Text(body.ToJsonString(), "application/json");
}

string? FindInstaller(string name) => Directory.Exists(releases) && Path.GetFileName(name) == name
    ? Directory.GetDirectories(releases).Select(dir => Path.Combine(dir, name)).FirstOrDefault(path =>
        File.Exists(path) && !name.Equals("changelog.md", StringComparison.OrdinalIgnoreCase))
    : null;

// UpdateClient tries at most 64 chunks, so the chunk grows with the file.
long ChunkSize(long size) => Math.Max(Math.Max(minimumChunk, 1), (size + 63) / 64);

static (Version? Number, bool Stable, string PreRelease) VersionKey(string name)
{
    var dash = name.IndexOf('-');
    var number = Version.TryParse(dash < 0 ? name : name[..dash], out var parsed) ? parsed : null;
    return (number, dash < 0, dash < 0 ? "" : name[(dash + 1)..]);
}

static X509Certificate2 MakeCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=updates.example", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("updates.example");
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
}
