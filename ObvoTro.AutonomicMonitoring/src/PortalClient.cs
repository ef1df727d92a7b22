/*
 * Sends agent sign-in, token refresh and package upload to the portal as JSON POSTs over one
 * HttpClient bound to a normalized HTTPS address. Login and refresh go through one shared path. It
 * posts the body, turns a 401 into PortalAuthenticationException and other failure statuses into
 * HttpRequestException, checks that the reply is complete, and converts the relative expiry into
 * an absolute UTC time. Upload sends the access token as a Bearer header. The instance owns its
 * HttpClient and releases it on Dispose.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObvoTro.AutonomicMonitoring;

public sealed class PortalAuthenticationException : Exception
{
    public PortalAuthenticationException(string message) : base(message)
    {
    }
}

public sealed class PortalProtocolException : Exception
{
    public PortalProtocolException(string message) : base(message)
    {
    }
}

public sealed record AuthenticationResult(
    AgentIdentity Identity,
    AgentTokens Tokens);

/// <summary>
/// Speaks the agent part of the portal API: sign-in, token refresh and package upload.
/// </summary>
public sealed class PortalApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the request
    /// records go out as username, password and refreshToken.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public PortalApiClient(string portalUrl)
    {
        if (!PortalAddress.TryNormalize(portalUrl, out var normalized))
        {
            throw new ArgumentException("Укажите корректный HTTPS-адрес портала ObvoTro.", nameof(portalUrl));
        }

        // The trailing slash keeps relative paths such as api/agent/login under the portal's path;
        // without it, the last path segment of the portal address would be replaced.
        _http = new HttpClient { BaseAddress = new Uri(normalized + "/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public Task<AuthenticationResult> LoginAsync(string username, string password, CancellationToken cancellationToken) =>
        AuthenticateAsync("api/agent/login", new LoginRequest(username, password), cancellationToken);

    public Task<AuthenticationResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        AuthenticateAsync("api/agent/refresh", new RefreshRequest(refreshToken), cancellationToken);

    public async Task UploadAsync(string accessToken, JsonElement package, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/agent/packages")
        {
            Content = JsonContent.Create(package, options: JsonOptions)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // This runs before EnsureSuccessStatusCode so that a 401 becomes a
        // PortalAuthenticationException instead of a generic HttpRequestException.
        EnsureAuthorized(response, "Портал отклонил токен доступа агента.");
        response.EnsureSuccessStatusCode();
    }

    public void Dispose() => _http.Dispose();

    private async Task<AuthenticationResult> AuthenticateAsync<TRequest>(string path, TRequest body, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(path, body, JsonOptions, cancellationToken).ConfigureAwait(false);
        // Login and refresh share this message, so a rejected refresh token is also reported as a
        // rejected login or password.
        EnsureAuthorized(response, "Портал отклонил логин или пароль.");
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<AuthenticationReply>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // An ExpiresIn missing from the JSON deserializes as 0 and is rejected here, as is a
        // missing user or an empty username.
        if (reply?.User is not { Username: { Length: > 0 } } user ||
            string.IsNullOrWhiteSpace(reply.AccessToken) ||
            string.IsNullOrWhiteSpace(reply.RefreshToken) ||
            reply.ExpiresIn <= 0)
        {
            throw new PortalProtocolException("Портал вернул неполный ответ авторизации.");
        }

        return new AuthenticationResult(
            new AgentIdentity(user.Id, user.Username, user.DisplayName, user.OrganizationName),
            new AgentTokens(reply.AccessToken!, reply.RefreshToken!, DateTimeOffset.UtcNow.AddSeconds(reply.ExpiresIn)));
    }

    private static void EnsureAuthorized(HttpResponseMessage response, string message)
    {
        // Only 401 is singled out here; a 403 or any other failure status reaches
        // EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new PortalAuthenticationException(message);
        }
    }

    private sealed record LoginRequest(string Username, string Password);

    private sealed record RefreshRequest(string RefreshToken);

    private sealed record AuthenticationReply(
        PortalUser? User,
        string? AccessToken,
        string? RefreshToken,
        long ExpiresIn);

    private sealed record PortalUser(long Id, string? Username, string? DisplayName, string? OrganizationName);
}
