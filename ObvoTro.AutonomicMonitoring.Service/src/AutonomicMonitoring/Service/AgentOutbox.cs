using System.Text.Json;

namespace ObvoTro.AutonomicMonitoring.Service;

/// <summary>
/// Packages waiting for upload, one JSON file each in AgentConstants.OutboxDirectory; the sortable
/// timestamp in each name keeps them in the order they were queued.
/// </summary>
internal sealed class AgentOutbox
{
    public string Enqueue(JsonElement package)
    {
        Directory.CreateDirectory(AgentConstants.OutboxDirectory);
        var path = Path.Combine(AgentConstants.OutboxDirectory, $"{DateTimeOffset.UtcNow.UtcTicks:D19}-{Guid.NewGuid():N}.json");
        // The ".tmp" name keeps a half-written package out of the "*.json" files that are read and
        // counted.
        File.WriteAllText(path + ".tmp", package.GetRawText());
        File.Move(path + ".tmp", path, true);
        return path;
    }

    public IEnumerable<OutboxItem> ReadOldestFirst()
    {
        foreach (var path in Files())
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            yield return new OutboxItem(path, document.RootElement.Clone());
        }
    }

    public void Remove(OutboxItem item) => File.Delete(item.Path);

    public int Count => Files().Length;

    private static string[] Files() => Directory.Exists(AgentConstants.OutboxDirectory)
        ? Directory.GetFiles(AgentConstants.OutboxDirectory, "*.json").OrderBy(path => path, StringComparer.Ordinal).ToArray()
        : [];
}
