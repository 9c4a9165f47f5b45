// Stand-in for the Fenlavia signaling server, which is not in this repository.
// In memory: it issues 6-digit session IDs, pairs a Viewer's claim with a Host, and keeps
// Viewer accounts (register → admin approve → login). Only the endpoints the desktop program calls.
// Start: dotnet run --project stubs/SignalingServer -- --urls http://localhost:5048
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var adminKey = app.Configuration["AdminKey"] ?? "CHANGE-ME-ADMIN-KEY";

var gate = new object();
var sessions = new Dictionary<string, Session>();
var users = new List<User>();
var tokens = new ConcurrentDictionary<string, User>();

app.MapGet("/health", () => Results.Ok(new { ok = true }));

app.MapPost("/api/sessions", () =>
{
    lock (gate)
    {
        string id;
        do id = Random.Shared.Next(100_000, 1_000_000).ToString();
        while (sessions.ContainsKey(id));
        var session = sessions[id] = new Session(id);
        return Results.Ok(session.ToDto());
    }
});

app.MapGet("/api/sessions/{id}", (string id) => WithSession(id, s => Results.Ok(s.ToDto())));

app.MapPost("/api/sessions/{id}/heartbeat", (string id) => WithSession(id, _ => Results.Ok()));

app.MapDelete("/api/sessions/{id}", (string id) =>
{
    lock (gate)
        return sessions.Remove(id) ? Results.NoContent() : Results.NotFound();
});

app.MapPost("/api/sessions/{id}/claim", (string id, ClaimBody body, HttpContext http) => WithSession(id, s =>
{
    var auth = http.Request.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && !tokens.ContainsKey(auth[7..].Trim()))
        return Results.Unauthorized();
    if (s.Status is "Claimed" or "Connected")
        return Results.Conflict(new { error = "already_claimed" });

    s.Status = "Claimed";
    s.ViewerHost = string.IsNullOrWhiteSpace(body.Host) || body.Host == "auto"
        ? http.Connection.RemoteIpAddress?.ToString()
        : body.Host;
    s.ViewerPort = body.Port;
    return Results.Ok(s.ToDto());
}));

app.MapPost("/api/sessions/{id}/connected", (string id) => SetStatus(id, "Connected"));
app.MapPost("/api/sessions/{id}/reject", (string id) => SetStatus(id, "Rejected"));
app.MapPost("/api/sessions/{id}/ended", (string id, EndSessionBody? body) => SetStatus(id, "Ended"));

app.MapPost("/api/auth/register", (AuthBody body) =>
{
    var username = body.Username?.Trim() ?? "";
    var email = body.Email?.Trim() ?? "";
    if (!Regex.IsMatch(username, "^[A-Za-z0-9_.-]{3,32}$"))
        return Error("invalid_username");
    if (!MailAddress.TryCreate(email, out var mail) || mail.Address != email)
        return Error("invalid_email");
    if ((body.Password ?? "").Length < 8)
        return Error("weak_password");

    lock (gate)
    {
        if (users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            return Error("username_taken", StatusCodes.Status409Conflict);
        if (users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
            return Error("email_taken", StatusCodes.Status409Conflict);
        var user = new User(Guid.NewGuid(), username, email, User.Hash(body.Password!, RandomNumberGenerator.GetBytes(16)));
        users.Add(user);
        return Results.Created($"/api/admin/users/{user.Id}", user.ToDto());
    }
});

app.MapPost("/api/auth/login", (AuthBody body) =>
{
    User? user;
    lock (gate)
        user = users.FirstOrDefault(u => string.Equals(u.Username, body.Username?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (user is null || !user.PasswordMatches(body.Password ?? ""))
        return Error("invalid_credentials", StatusCodes.Status401Unauthorized);
    if (user.Status != "approved")
        return Error(user.Status, StatusCodes.Status403Forbidden);

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = user;
    return Results.Ok(new { accessToken = token, username = user.Username });
});

var admin = app.MapGroup("/api/admin").AddEndpointFilter(async (ctx, next) =>
    ctx.HttpContext.Request.Headers["X-Fenlavia-Admin-Key"] == adminKey ? await next(ctx) : Results.Unauthorized());

admin.MapGet("/users", (string? status) =>
{
    lock (gate)
        return Results.Ok(users.Where(u => status is null || u.Status == status).Select(u => u.ToDto()).ToList());
});

admin.MapPost("/users/{id:guid}/approve", (Guid id) =>
{
    lock (gate)
    {
        var user = users.FirstOrDefault(u => u.Id == id);
        if (user is null)
            return Results.NotFound();
        user.Status = "approved";
        return Results.Ok(user.ToDto());
    }
});

app.Run();

IResult WithSession(string id, Func<Session, IResult> action)
{
    lock (gate)
        return sessions.TryGetValue(id, out var session) ? action(session) : Results.NotFound();
}

IResult SetStatus(string id, string status) => WithSession(id, s =>
{
    s.Status = status;
    return Results.Ok(s.ToDto());
});

static IResult Error(string code, int status = StatusCodes.Status400BadRequest) =>
    Results.Json(new { error = code }, statusCode: status);

sealed class Session(string id)
{
    public string Id { get; } = id;
    public string Status { get; set; } = "Waiting";
    public string? ViewerHost { get; set; }
    public int? ViewerPort { get; set; }

    public object ToDto() => new { id = Id, status = Status, viewerHost = ViewerHost, viewerPort = ViewerPort };
}

sealed class User(Guid id, string username, string email, byte[] saltedHash)
{
    public Guid Id { get; } = id;
    public string Username { get; } = username;
    public string Email { get; } = email;
    public string Status { get; set; } = "pending";

    /// <summary>salt(16) + PBKDF2-SHA256(32).</summary>
    public static byte[] Hash(string password, byte[] salt) =>
        [.. salt, .. Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32)];

    public bool PasswordMatches(string password) =>
        CryptographicOperations.FixedTimeEquals(saltedHash, Hash(password, saltedHash[..16]));

    public object ToDto() => new { id = Id, username = Username, email = Email, status = Status };
}

sealed record ClaimBody(string? Host, int Port, string? PcName, string? InstallId);

sealed record EndSessionBody(string? Reason);

sealed record AuthBody(string? Username, string? Email, string? Password);
