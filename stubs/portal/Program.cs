// Stand-in for the ObvoTro portal (agent API only), for runs and tests on this machine. It listens
// on 127.0.0.1:443 with the certificate made by setup.sh for portal.obvotro.example.
// Arguments: --users <users.json> --packages <folder> [--token-lifetime <seconds>] [--certificates <folder>]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var usersPath = builder.Configuration["users"] ?? throw new ArgumentException("--users <users.json> is required.");
var packagesPath = builder.Configuration["packages"] ?? throw new ArgumentException("--packages <folder> is required.");
var tokenLifetime = TimeSpan.FromSeconds(int.Parse(builder.Configuration["token-lifetime"] ?? "3600"));
var certificates = builder.Configuration["certificates"] ?? Path.Combine(builder.Environment.ContentRootPath, "certs");
var users = JsonSerializer.Deserialize<List<PortalUser>>(File.ReadAllText(usersPath), JsonSerializerOptions.Web) ?? [];
Directory.CreateDirectory(packagesPath);

var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certificates, "server.crt"), Path.Combine(certificates, "server.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));

var accessTokens = new ConcurrentDictionary<string, (PortalUser User, DateTimeOffset ExpiresAt)>();
var refreshTokens = new ConcurrentDictionary<string, PortalUser>();
var app = builder.Build();

object Issue(PortalUser user)
{
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    accessTokens[accessToken] = (user, DateTimeOffset.UtcNow + tokenLifetime);
    refreshTokens[refreshToken] = user;
    return new
    {
        User = new { user.Id, user.Username, user.DisplayName, user.OrganizationName },
        AccessToken = accessToken,
        RefreshToken = refreshToken,
        ExpiresIn = (long)tokenLifetime.TotalSeconds
    };
}

app.MapPost("/api/agent/login", (LoginRequest request) =>
{
    var user = users.FirstOrDefault(user =>
        string.Equals(user.Username, request.Username, StringComparison.OrdinalIgnoreCase) && user.Password == request.Password);
    return user is null ? Results.Unauthorized() : Results.Ok(Issue(user));
});

app.MapPost("/api/agent/refresh", (RefreshRequest request) =>
    // A refresh token is good for one use: the new pair replaces it.
    request.RefreshToken is not null && refreshTokens.TryRemove(request.RefreshToken, out var user)
        ? Results.Ok(Issue(user))
        : Results.Unauthorized());

app.MapPost("/api/agent/packages", async (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
        !accessTokens.TryGetValue(header["Bearer ".Length..], out var entry) ||
        entry.ExpiresAt <= DateTimeOffset.UtcNow)
    {
        return Results.Unauthorized();
    }

    using var package = await JsonDocument.ParseAsync(request.Body);
    var path = Path.Combine(packagesPath, $"{DateTimeOffset.UtcNow.UtcTicks:D19}-{entry.User.Username}.json");
    await File.WriteAllTextAsync(path, package.RootElement.GetRawText());
    app.Logger.LogInformation("Package from {User} saved to {Path}", entry.User.Username, path);
    return Results.Accepted();
});

app.Run();

internal sealed record PortalUser(long Id, string Username, string Password, string? DisplayName, string? OrganizationName);

internal sealed record LoginRequest(string? Username, string? Password);

internal sealed record RefreshRequest(string? RefreshToken);
