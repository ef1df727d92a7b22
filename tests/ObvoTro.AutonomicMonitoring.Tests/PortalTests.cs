using System.Text.Json;

namespace ObvoTro.AutonomicMonitoring.Tests;

public sealed class PortalAddressTests
{
    [Theory]
    [InlineData("portal.obvotro.example/", "https://portal.obvotro.example")]
    [InlineData(" HTTPS://Portal.ObvoTro.Example:443/agent/ ", "https://portal.obvotro.example/agent")]
    [InlineData("https://obvotro.example", "https://obvotro.example")]
    public void Normalizes_https_addresses_in_the_portal_domain(string value, string expected)
    {
        Assert.True(PortalAddress.TryNormalize(value, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Theory]
    [InlineData("")]
    [InlineData("http://portal.obvotro.example")]
    [InlineData("https://portal.obvotro.example:8443")]
    [InlineData("https://evilobvotro.example")]
    [InlineData("https://user:secret@portal.obvotro.example")]
    [InlineData("https://portal.obvotro.example/?next=x")]
    [InlineData("https://portal.obvotro.example/#top")]
    public void Rejects_anything_else(string value)
    {
        Assert.False(PortalAddress.TryNormalize(value, out var normalized));
        Assert.Equal(string.Empty, normalized);
    }
}

/// <summary>
/// Runs against the portal stand-in that the README's test command starts (stubs/portal with
/// stubs/portal/users.example.json).
/// </summary>
public sealed class PortalApiClientTests
{
    internal const string PortalUrl = "https://portal.obvotro.example";
    internal const string Username = "agent";
    internal const string Password = "agent-password";

    [Fact]
    public async Task Login_gives_identity_and_tokens_and_a_wrong_password_is_refused()
    {
        using var client = new PortalApiClient(PortalUrl);

        var result = await client.LoginAsync(Username, Password, CancellationToken.None);

        Assert.Equal(1, result.Identity.UserId);
        Assert.Equal("ООО Тестовая организация", result.Identity.OrganizationName);
        Assert.False(string.IsNullOrEmpty(result.Tokens.AccessToken));
        Assert.InRange(result.Tokens.AccessTokenExpiresAt, DateTimeOffset.UtcNow.AddMinutes(50), DateTimeOffset.UtcNow.AddMinutes(61));
        await Assert.ThrowsAsync<PortalAuthenticationException>(() => client.LoginAsync(Username, "wrong", CancellationToken.None));
    }

    [Fact]
    public async Task Refresh_gives_new_tokens_and_spends_the_old_refresh_token()
    {
        using var client = new PortalApiClient(PortalUrl);
        var login = await client.LoginAsync(Username, Password, CancellationToken.None);

        var refreshed = await client.RefreshAsync(login.Tokens.RefreshToken, CancellationToken.None);

        Assert.NotEqual(login.Tokens.AccessToken, refreshed.Tokens.AccessToken);
        Assert.Equal(Username, refreshed.Identity.Username);
        await Assert.ThrowsAsync<PortalAuthenticationException>(() => client.RefreshAsync(login.Tokens.RefreshToken, CancellationToken.None));
    }

    [Fact]
    public async Task Upload_needs_a_valid_access_token()
    {
        using var client = new PortalApiClient(PortalUrl);
        var login = await client.LoginAsync(Username, Password, CancellationToken.None);
        var package = JsonDocument.Parse("""{"schemaVersion":1,"kind":"monitoring"}""").RootElement;

        await client.UploadAsync(login.Tokens.AccessToken, package, CancellationToken.None);
        await Assert.ThrowsAsync<PortalAuthenticationException>(() => client.UploadAsync(string.Empty, package, CancellationToken.None));
    }
}
