/*
 * Holds the access token, its expiry time and the refresh token.
 */
namespace ObvoTro.AutonomicMonitoring;

public sealed record AgentTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt);
