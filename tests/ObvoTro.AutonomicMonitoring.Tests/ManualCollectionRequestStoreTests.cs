using ObvoTro.AutonomicMonitoring.Common;

namespace ObvoTro.AutonomicMonitoring.Tests;

/// <summary>
/// Tests that use the agent's data directory or change PATH run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class DataDirectoryCollection
{
    public const string Name = "data directory";
}

[Collection(DataDirectoryCollection.Name)]
public sealed class ManualCollectionRequestStoreTests
{
    [Fact]
    public void Requests_come_back_oldest_first_and_leave_the_folder()
    {
        while (ManualCollectionRequestStore.TakeNext() is not null) { }

        var first = ManualCollectionRequestStore.Enqueue(ManualCollectionKind.Inventory);
        var second = ManualCollectionRequestStore.Enqueue(ManualCollectionKind.Monitoring);

        Assert.Equal(first, ManualCollectionRequestStore.TakeNext());
        Assert.Equal(second, ManualCollectionRequestStore.TakeNext());
        Assert.Null(ManualCollectionRequestStore.TakeNext());
        Assert.Empty(Directory.GetFiles(AgentConstants.ManualRequestDirectory));
    }
}
