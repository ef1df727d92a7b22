/*
 * Keeps the agent's settings as values under one HKLM registry key and its tokens in a
 * DPAPI-encrypted file in the data directory. Load reads each value and falls back to defaults or
 * clamps it, while Save checks and normalizes the record before writing. SaveTokens turns the
 * tokens into JSON, encrypts them with machine-scope DPAPI and the fixed entropy, and writes them
 * through a temp file. LoadTokens reverses those steps and returns null when the file is missing
 * or unreadable, so both sides must use the same Entropy and JsonOptions.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace ObvoTro.AutonomicMonitoring;

public sealed class AgentConfigurationStore
{
    /// <summary>
    /// Protect and Unprotect must get the same bytes; if they change, existing token files fail to
    /// decrypt and LoadTokens returns null.
    /// </summary>
    private static readonly byte[] Entropy = "ObvoTro.AutonomicMonitoringAgent.v1"u8.ToArray();
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public AgentConfiguration Load()
    {
        // A missing key yields Empty, which carries a newly generated device id.
        using var key = Registry.LocalMachine.OpenSubKey(AgentConstants.RegistryPath, writable: false);
        if (key is null)
        {
            return AgentConfiguration.Empty;
        }

        var deviceId = ReadString(key, "DeviceId");
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            // The new id is not written back, so each Load without a stored id gives a different
            // one until Save stores it.
            deviceId = $"autonomic-{Guid.NewGuid():N}";
        }

        // Missing required strings become empty, which leaves IsConfigured false; missing optional
        // ones stay null.
        return new AgentConfiguration(
            PortalUrl: ReadString(key, "PortalUrl") ?? string.Empty,
            Username: ReadString(key, "Username") ?? string.Empty,
            DisplayName: ReadString(key, "DisplayName"),
            OrganizationName: ReadString(key, "OrganizationName"),
            DeviceId: deviceId,
            MonitoringIntervalMinutes: ReadInt32(key, "MonitoringIntervalMinutes", AgentConstants.DefaultMonitoringIntervalMinutes, AgentConstants.MinimumMonitoringIntervalMinutes, AgentConstants.MaximumMonitoringIntervalMinutes),
            InventoryIntervalHours: ReadInt32(key, "InventoryIntervalHours", AgentConstants.DefaultInventoryIntervalHours, AgentConstants.MinimumInventoryIntervalHours, AgentConstants.MaximumInventoryIntervalHours),
            LastAuthenticatedAt: ReadDateTimeOffset(key, "LastAuthenticatedAt"));
    }

    public void Save(AgentConfiguration configuration)
    {
        if (!PortalAddress.TryNormalize(configuration.PortalUrl, out var portalUrl))
        {
            throw new ArgumentException("Укажите корректный HTTPS-адрес портала ObvoTro.", nameof(configuration));
        }

        if (string.IsNullOrWhiteSpace(configuration.Username))
        {
            throw new ArgumentException("Логин не указан.", nameof(configuration));
        }

        if (string.IsNullOrWhiteSpace(configuration.DeviceId))
        {
            throw new ArgumentException("Идентификатор устройства не указан.", nameof(configuration));
        }

        // CreateSubKey opens the key if it exists or creates it; a null result is turned into an
        // exception.
        using var key = Registry.LocalMachine.CreateSubKey(AgentConstants.RegistryPath, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть настройки агента в HKLM.");

        key.SetValue("PortalUrl", portalUrl, RegistryValueKind.String);
        key.SetValue("Username", configuration.Username.Trim(), RegistryValueKind.String);
        SetOptionalString(key, "DisplayName", configuration.DisplayName);
        SetOptionalString(key, "OrganizationName", configuration.OrganizationName);
        key.SetValue("DeviceId", configuration.DeviceId.Trim(), RegistryValueKind.String);
        // These use the same bounds as Load, so 0 minutes is stored as 1 and 500 hours as 168.
        key.SetValue("MonitoringIntervalMinutes", Math.Clamp(configuration.MonitoringIntervalMinutes, AgentConstants.MinimumMonitoringIntervalMinutes, AgentConstants.MaximumMonitoringIntervalMinutes), RegistryValueKind.DWord);
        key.SetValue("InventoryIntervalHours", Math.Clamp(configuration.InventoryIntervalHours, AgentConstants.MinimumInventoryIntervalHours, AgentConstants.MaximumInventoryIntervalHours), RegistryValueKind.DWord);
        // The round-trip "O" format is what ReadDateTimeOffset parses back; a null timestamp
        // deletes the value.
        SetOptionalString(key, "LastAuthenticatedAt", configuration.LastAuthenticatedAt?.ToString("O"));
    }

    public void SaveTokens(AgentTokens tokens)
    {
        // Nothing happens if the directory already exists.
        Directory.CreateDirectory(AgentConstants.DataDirectory);

        var plaintext = JsonSerializer.SerializeToUtf8Bytes(tokens, JsonOptions);
        // LocalMachine scope lets any account on this machine decrypt (the wizard's administrator
        // and the service's SYSTEM account both must), which is why the file ACL is restricted
        // before the file holds any byte.
        var encrypted = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
        // The temp file sits in the same directory as the target, so the move stays on one volume.
        var temporaryPath = AgentConstants.TokenFilePath + ".tmp";
        // Writing to a temp file then moving over the target means readers never see a
        // half-written token file. The temp file stays open unshared until its ACL is restricted,
        // so no other account can open it under inherited permissions; the move keeps that ACL.
        using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            ApplyRestrictedAcl(temporaryPath);
            stream.Write(encrypted, 0, encrypted.Length);
        }
        // Overwrite replaces any earlier token file in one step.
        File.Move(temporaryPath, AgentConstants.TokenFilePath, overwrite: true);
    }

    public AgentTokens? LoadTokens()
    {
        try
        {
            if (!File.Exists(AgentConstants.TokenFilePath))
            {
                return null;
            }

            var encrypted = File.ReadAllBytes(AgentConstants.TokenFilePath);
            var plaintext = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<AgentTokens>(plaintext, JsonOptions);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the token file is removed; registry settings stay.
    /// </summary>
    public void ClearTokens()
    {
        if (File.Exists(AgentConstants.TokenFilePath))
        {
            File.Delete(AgentConstants.TokenFilePath);
        }
    }

    private static void ApplyRestrictedAcl(string path)
    {
        var security = new FileSecurity();
        // Inheritance is turned off and inherited rules are dropped, so the file has just the two
        // rules below: full control for SYSTEM and for Administrators.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));

        new FileInfo(path).SetAccessControl(security);
    }

    private static string? ReadString(RegistryKey key, string name)
    {
        // Non-string kinds such as DWORD and empty strings give null; a whitespace-only string
        // passes the length check and comes back as "".
        return key.GetValue(name) is string value && value.Length > 0 ? value.Trim() : null;
    }

    private static int ReadInt32(RegistryKey key, string name, int fallback, int minimum, int maximum)
    {
        // DWORD values come back as int; any other kind, such as a string "5" or a QWORD, uses the
        // fallback, and out-of-range values are clamped, so 0 becomes the minimum.
        if (key.GetValue(name) is not int value)
        {
            return fallback;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    private static DateTimeOffset? ReadDateTimeOffset(RegistryKey key, string name)
    {
        var value = ReadString(key, name);
        // A null or missing value makes TryParse return false, so the result is null.
        return DateTimeOffset.TryParse(value, out var timestamp) ? timestamp : null;
    }

    private static void SetOptionalString(RegistryKey key, string name, string? value)
    {
        // A blank value is deleted, not stored as empty, so Load reads it back as null.
        if (string.IsNullOrWhiteSpace(value))
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, value.Trim(), RegistryValueKind.String);
        }
    }
}
