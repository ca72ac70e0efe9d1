// Stand-in for the online scenes service: tenant lookup, sign-in and sign-out, the signed-in user's scenes,
// scene creation, file upload and publishing, answered from the accounts in accounts.json and what was sent.
// Listens with HTTPS on 127.0.0.1:<port>; the PEM certificate and key are given as --cert and --key,
// uploads are kept under --uploads (default ./uploads).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

// Serves the sign-in, scene and upload routes from accounts read once at start, and keeps sessions
// and scenes in memory behind one lock. Sign-in gives a random 40-digit hex token. Sign-out and
// the scene routes need that token with the matching e-mail in the Authorization header, sent on
// the account's own subdomain, which is the first label of the request's host name. A new scene's
// id is one more than the highest id across all accounts. Publishing a scene twice gives 422.
// Uploaded files go into a folder named after the scene id.
var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var certificate = X509Certificate2.CreateFromPemFile(config["cert"], config["key"]);
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, int.Parse(config["port"] ?? "8443"), listen => listen.UseHttps(certificate)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
var uploads = Path.GetFullPath(config["uploads"] ?? "uploads");
var sessions = new Dictionary<string, Account>();
var gate = new object();

string Subdomain(HttpContext http) => http.Request.Host.Host.Split('.')[0];

// the token (group 1) and e-mail (group 2) that the Authorization header carries
Match Header(HttpContext http) => Regex.Match(http.Request.Headers.Authorization.ToString(), @"^Token token=([^,\s]+),\s*email=(\S+)$");

// the signed-in account that the Authorization header names on its own subdomain, or null
Account SignedIn(HttpContext http)
{
    var header = Header(http);
    lock (gate)
    {
        return header.Success && sessions.TryGetValue(header.Groups[1].Value, out var account)
            && account.Email == header.Groups[2].Value && account.Subdomain == Subdomain(http) ? account : null;
    }
}

object SceneJson(Scene s) => new { id = s.Id, name = s.Name, latitude = s.Latitude, longitude = s.Longitude, scene_published = s.Published };

app.MapGet("/api/v1/tenants", (string email) =>
    Results.Json(accounts.Where(a => a.Email == email).Select(a => new { subdomain = a.Subdomain, name = a.Name })));

app.MapPost("/api/v1/plugin_auth", async (HttpContext http) =>
{
    var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
    string email = form?["email"].ToString(), password = form?["password"].ToString();
    var account = accounts.FirstOrDefault(a => a.Email == email && a.Password == password && a.Subdomain == Subdomain(http));
    if (account == null) return Results.Json(new { error = "Invalid email/password combination" }, statusCode: 401);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    lock (gate) sessions[token] = account;
    return Results.Json(new { plugin_auth_token = token, email = account.Email });
});

app.MapDelete("/api/v1/plugin_auth", (HttpContext http) =>
{
    if (SignedIn(http) == null) return Results.Unauthorized();
    lock (gate) sessions.Remove(Header(http).Groups[1].Value);
    return Results.Json(new { message = "Signed out" });
});

app.MapGet("/api/v1/scenes", (HttpContext http) =>
{
    var account = SignedIn(http);
    if (account == null) return Results.Unauthorized();
    lock (gate) return Results.Json(account.Scenes.Select(SceneJson).ToList());
});

app.MapPost("/api/v1/scenes", (HttpContext http, SceneRequest request) =>
{
    var account = SignedIn(http);
    if (account == null) return Results.Unauthorized();
    if (string.IsNullOrWhiteSpace(request?.Name)) return Results.BadRequest(new { error = "A scene needs a name" });
    lock (gate)
    {
        var scene = new Scene
        {
            Id = accounts.SelectMany(a => a.Scenes).Select(s => s.Id).DefaultIfEmpty(0).Max() + 1,
            Name = request.Name, Latitude = request.Latitude, Longitude = request.Longitude
        };
        account.Scenes.Add(scene);
        return Results.Json(SceneJson(scene), statusCode: 201);
    }
});

app.MapPost("/api/v1/scenes/{id:int}/files", async (HttpContext http, int id) =>
{
    var account = SignedIn(http);
    if (account == null) return Results.Unauthorized();
    if (!account.Scenes.Any(s => s.Id == id)) return Results.NotFound();
    var file = http.Request.HasFormContentType ? (await http.Request.ReadFormAsync()).Files["file"] : null;
    if (file == null) return Results.BadRequest(new { error = "No file sent" });
    var folder = Directory.CreateDirectory(Path.Combine(uploads, id.ToString())).FullName;
    var fileName = Path.GetFileName(file.FileName);
    await using (var stream = File.Create(Path.Combine(folder, fileName)))
        await file.CopyToAsync(stream);
    return Results.Json(new { scene_id = id, file_name = fileName, size = file.Length }, statusCode: 201);
});

app.MapPost("/api/v1/scenes/{id:int}/publish", (HttpContext http, int id) =>
{
    var account = SignedIn(http);
    if (account == null) return Results.Unauthorized();
    lock (gate)
    {
        var scene = account.Scenes.FirstOrDefault(s => s.Id == id);
        if (scene == null) return Results.NotFound();
        if (scene.Published) return Results.Json(new { error = "Already sent for processing" }, statusCode: 422);
        scene.Published = true;
        return Results.Json(SceneJson(scene));
    }
});

app.Run();

class Account
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string Subdomain { get; set; }
    public string Name { get; set; }
    public List<Scene> Scenes { get; set; } = new();
}

class Scene
{
    public int Id { get; set; }
    public string Name { get; set; }
    public bool Published { get; set; }
    public string Latitude { get; set; }
    public string Longitude { get; set; }
}

class SceneRequest
{
    public string Name { get; set; }
    public string Latitude { get; set; }
    public string Longitude { get; set; }
}
