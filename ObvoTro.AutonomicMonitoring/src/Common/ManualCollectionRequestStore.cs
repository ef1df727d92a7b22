using System.Text.Json;

namespace ObvoTro.AutonomicMonitoring.Common;

/// <summary>
/// Hands manual collection requests from the settings wizard to the service, one JSON file per
/// request in AgentConstants.ManualRequestDirectory.
/// </summary>
public static class ManualCollectionRequestStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ManualCollectionRequest Enqueue(ManualCollectionKind kind)
    {
        var request = new ManualCollectionRequest(Guid.NewGuid(), kind, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(AgentConstants.ManualRequestDirectory);
        // The sortable timestamp in the name keeps requests in the order they were made; the
        // temporary file stops the service from reading a half-written request.
        var path = Path.Combine(AgentConstants.ManualRequestDirectory, $"{request.RequestedAt.UtcTicks:D19}-{request.RequestId:N}.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(request, JsonOptions));
        File.Move(path + ".tmp", path, overwrite: true);
        return request;
    }

    /// <summary>
    /// Takes the oldest request and deletes its file; null when none is waiting. A file that does
    /// not hold a request is deleted and skipped.
    /// </summary>
    public static ManualCollectionRequest? TakeNext()
    {
        if (!Directory.Exists(AgentConstants.ManualRequestDirectory))
        {
            return null;
        }

        foreach (var path in Directory.GetFiles(AgentConstants.ManualRequestDirectory, "*.json").OrderBy(path => path, StringComparer.Ordinal))
        {
            ManualCollectionRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<ManualCollectionRequest>(File.ReadAllText(path), JsonOptions);
            }
            catch (JsonException)
            {
                request = null;
            }

            File.Delete(path);
            if (request is not null)
            {
                return request;
            }
        }

        return null;
    }
}
