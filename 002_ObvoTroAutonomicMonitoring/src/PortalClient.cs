using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoTro.AutonomicMonitoring;

/// <summary>
/// Raised when signing in to the portal fails, kept apart from protocol errors so callers can tell
/// rejected credentials from malformed replies.
/// </summary>
public sealed class PortalAuthenticationException : Exception
{
    public PortalAuthenticationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Raised when a portal reply does not match the expected shape.
/// </summary>
public sealed class PortalProtocolException : Exception
{
    public PortalProtocolException(string message) : base(message)
    {
    }
}

public sealed record AuthenticationResult(
    AgentIdentity Identity,
    AgentTokens Tokens);
