namespace ObvoTro.AutonomicMonitoring;

public static class PortalAddress
{
    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = string.Empty;
        // Trailing slashes are dropped first, so "host/" and "host" normalize alike.
        var trimmed = value?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        // A bare host such as "x.obvotro.example" gets https added before parsing.
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = $"https://{trimmed}";
        }

        // Rejects anything but plain HTTPS on the default port to a obvotro.example host, with no
        // credentials, query or fragment.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !uri.IsDefaultPort ||
            !IsObvoTroHost(uri.Host) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        // Port -1 drops any explicit port, so ":443" never appears in the stored form.
        var builder = new UriBuilder(uri)
        {
            Scheme = Uri.UriSchemeHttps,
            Port = -1,
            Path = uri.AbsolutePath.TrimEnd('/')
        };
        normalized = builder.Uri.AbsoluteUri.TrimEnd('/');
        return true;
    }

    /// <summary>
    /// Matches the apex domain or any subdomain; the leading dot stops "evilobvotro.example" from
    /// matching.
    /// </summary>
    private static bool IsObvoTroHost(string host) =>
        string.Equals(host, "obvotro.example", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".obvotro.example", StringComparison.OrdinalIgnoreCase);
}
