// Stand-in for the Ralbedor REST server: signs users in with the OAuth2 password grant and serves the
// records of one JSON data file to the add-in, filtered the way the add-in asks.
// Usage: dotnet RalbedorServer.dll PORT [DATAFILE]   (listens on 127.0.0.1:PORT only)
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = int.Parse(args[0], CultureInfo.InvariantCulture);
string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "ralbedor-data.json");
// The data file starts with a comment line; field names are matched without regard to case, as the client does.
JsonObject data = JsonNode.Parse(File.ReadAllText(dataPath),
    new JsonNodeOptions { PropertyNameCaseInsensitive = true },
    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
var tokens = new ConcurrentDictionary<string, string>();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

// Data, version and formula calls need a bearer token that this server issued.
app.Use(async (ctx, next) =>
{
    string auth = ctx.Request.Headers.Authorization;
    bool guarded = ctx.Request.Path.StartsWithSegments("/rest") || ctx.Request.Path.StartsWithSegments("/mathjaxpng");
    if (guarded && !(auth != null && auth.StartsWith("Bearer ") && tokens.ContainsKey(auth.Substring(7))))
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/o/token/", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    if (form["grant_type"] != "password")
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: StatusCodes.Status400BadRequest);
    bool known = form["client_id"] == (string)data["client_id"] && data["users"].AsArray()
        .Any(u => (string)u["username"] == form["username"] && (string)u["password"] == form["password"]);
    if (!known)
        return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status401Unauthorized);
    string token = NewToken();
    tokens[token] = form["username"];
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 36000, refresh_token = NewToken(), scope = "read write" });
});

// The latest add-in version, as a JSON string.
app.MapGet("/rest/plugins/word/windows/", () => Results.Json((string)data["latest_version"]));

// Formula pictures: a renderer in the real server; here a blank picture about as wide as the formula text.
app.MapGet("/mathjaxpng", (HttpRequest req) =>
{
    string formula = req.Headers["Formula"];
    int width = Math.Clamp((formula ?? "").Length * 9, 9, 2000);
    return Results.Text("data:image/png;base64," + Convert.ToBase64String(BlankPng(width, 24)));
});

// Stored files: the "/media/" links of the data file, a blank picture each; any other name is not found.
var media = Regex.Matches(File.ReadAllText(dataPath), "\"(/media/[^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
app.MapGet("/media/{**name}", (string name) =>
    media.Contains("/media/" + name) ? Results.Bytes(BlankPng(64, 48), "image/png") : Results.NotFound());

// Each data path the add-in reads, and the data file list that answers it.
var routes = new (string Path, string List)[]
{
    ("/rest/workspace/", "workspaces"), ("/rest/project/", "projects"), ("/rest/user/", "users"), ("/rest/tags/", "tags"),
    ("/rest/baselines/", "baselines"), ("/rest/components/full_list/", "components"), ("/rest/valis/", "valis"),
    ("/rest/textvalis/", "textvalis"), ("/rest/matrices/", "matrices"), ("/rest/files/", "files"),
    ("/rest/analyses/", "analyses"), ("/rest/analyses/{id:int}/", "analyses"),
    ("/rest/valis/{id:int}/budget-json/", "budgets"), ("/rest/vali/{id:int}/budget_chart/", "budget_charts"),
    ("/rest/valihistory/{id:int}", "vali_history"),
    ("/rest/requirements/groups/", "groups"), ("/rest/requirements/complete/", "requirements"),
    ("/rest/requirements/complete/as_of/{**time}", "requirements"),
    ("/rest/requirements/specifications/", "specifications"),
    ("/rest/requirements/specifications/as_of/{**time}", "specifications"),
    ("/rest/requirements/specifications/folders/", "folders"),
    ("/rest/testing/test-procedures/", "test_procedures"), ("/rest/testing/test-procedure-steps/complete/", "test_steps"),
    ("/rest/testing/test-runs/complete/", "test_runs"), ("/rest/testing/test-procedure-labels/", "test_labels"),
};
foreach (var (path, list) in routes)
    app.MapGet(path, (HttpContext ctx) => Serve(ctx, list));

Console.WriteLine($"Ralbedor stand-in server on http://127.0.0.1:{port}, data {dataPath}");
app.Run();

// One version of each record: the latest, or the one valid at the end of an "as_of" range ("T" or "A to B").
// Then the project/workspace filters of the query, and the id of the path, which asks for one object.
IResult Serve(HttpContext ctx, string list)
{
    var route = ctx.Request.RouteValues;
    string time = ((route["time"] as string) ?? "").Split(" to ").Last().Trim();
    DateTime asOf = DateTime.MaxValue;
    if (time.Length > 0 && !DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out asOf))
        return Results.BadRequest();
    var records = data[list].AsArray().Where(r => Updated(r) <= asOf)
        .GroupBy(r => r["id"]?.ToString()).Select(g => g.MaxBy(Updated));
    foreach (string key in new[] { "project", "workspace" })
        if (ctx.Request.Query.TryGetValue(key, out var wanted))
            records = records.Where(r => r[key]?.ToString() == wanted);
    if (route["id"] is string id)
        records = records.Where(r => r["id"]?.ToString() == id);

    var found = new JsonArray(records.Select(r => { var copy = r.DeepClone(); copy.AsObject().Remove("password"); return copy; }).ToArray());
    JsonNode answer = route.ContainsKey("id") ? found.FirstOrDefault() : found;
    if (answer == null)
        return Results.NotFound();
    string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    return Results.Text(answer.ToJsonString().Replace("\"/media/", "\"" + baseUrl + "/media/"), "application/json");
}

static DateTime Updated(JsonNode record) =>
    record["updated"] is JsonNode updated ? DateTime.Parse(updated.ToString(), CultureInfo.InvariantCulture) : DateTime.MinValue;

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

// A white 8-bit grey PNG: signature, header, zlib-packed rows (each led by filter byte 0), end.
static byte[] BlankPng(int width, int height)
{
    byte[] rows = new byte[(width + 1) * height];
    Array.Fill(rows, (byte)255);
    for (int y = 0; y < height; y++)
        rows[y * (width + 1)] = 0;
    var packed = new MemoryStream();
    using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        zlib.Write(rows);
    var png = new MemoryStream();
    png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 0, 0, 0, 0]);
    Chunk(png, "IDAT", packed.ToArray());
    Chunk(png, "IEND", []);
    return png.ToArray();
}

static void Chunk(Stream png, string type, byte[] body)
{
    byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. body];
    uint crc = 0xFFFFFFFF;
    foreach (byte b in typed)
    {
        crc ^= b;
        for (int k = 0; k < 8; k++)
            crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
    }
    png.Write(BigEndian(body.Length));
    png.Write(typed);
    png.Write(BigEndian((int)~crc));
}

static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
