/*
 * Defines three immutable records that carry one hardware inventory reading: a snapshot with
 * capture time, provider details, agent status and collection duration, plus lists of components
 * and battery conditions. Each record copies its constructor arguments into init-only properties
 * without validation. Its Deconstruct method returns them in the same order as the constructor, so
 * positional deconstruction mirrors construction. As records, they compare by value over their
 * properties, and `with` expressions produce altered copies.
 */
namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Record equality compares Components and BatteryConditions by list reference, not item by item,
/// so two snapshots holding separately built lists with the same items are not equal.
/// </summary>
internal sealed record InventorySnapshot
{
    public InventorySnapshot(DateTimeOffset CapturedAt, string Provider, string ProviderVersion, string AgentStatus, long CollectionDurationMilliseconds, IReadOnlyList<InventoryComponent> Components, IReadOnlyList<BatteryCondition> BatteryConditions)
    {
        this.CapturedAt = CapturedAt;
        this.Provider = Provider;
        this.ProviderVersion = ProviderVersion;
        this.AgentStatus = AgentStatus;
        this.CollectionDurationMilliseconds = CollectionDurationMilliseconds;
        this.Components = Components;
        this.BatteryConditions = BatteryConditions;
    }

    public DateTimeOffset CapturedAt { get; init; }
    public string Provider { get; init; }
    public string ProviderVersion { get; init; }
    public string AgentStatus { get; init; }
    /// <summary>
    /// Stored as passed; nothing here measures the duration or checks its sign.
    /// </summary>
    public long CollectionDurationMilliseconds { get; init; }
    public IReadOnlyList<InventoryComponent> Components { get; init; }
    public IReadOnlyList<BatteryCondition> BatteryConditions { get; init; }

    /// <summary>
    /// Out parameters follow constructor order, so `var (at, provider, version, status, ms,
    /// components, batteries) = snapshot` pairs each name with the matching property.
    /// </summary>
    public void Deconstruct(out DateTimeOffset CapturedAt, out string Provider, out string ProviderVersion, out string AgentStatus, out long CollectionDurationMilliseconds, out IReadOnlyList<InventoryComponent> Components, out IReadOnlyList<BatteryCondition> BatteryConditions)
    {
        CapturedAt = this.CapturedAt;
        Provider = this.Provider;
        ProviderVersion = this.ProviderVersion;
        AgentStatus = this.AgentStatus;
        CollectionDurationMilliseconds = this.CollectionDurationMilliseconds;
        Components = this.Components;
        BatteryConditions = this.BatteryConditions;
    }
}

internal sealed record InventoryComponent
{
    public InventoryComponent(string Key, string Type, string Name, string Manufacturer, string Model, string ParentKey)
    {
        this.Key = Key;
        this.Type = Type;
        this.Name = Name;
        this.Manufacturer = Manufacturer;
        this.Model = Model;
        this.ParentKey = ParentKey;
    }

    public string Key { get; init; }
    public string Type { get; init; }
    public string Name { get; init; }
    public string Manufacturer { get; init; }
    public string Model { get; init; }
    /// <summary>
    /// Stored as given; the record does not check that it matches the Key of any other component.
    /// </summary>
    public string ParentKey { get; init; }

    public void Deconstruct(out string Key, out string Type, out string Name, out string Manufacturer, out string Model, out string ParentKey)
    {
        Key = this.Key;
        Type = this.Type;
        Name = this.Name;
        Manufacturer = this.Manufacturer;
        Model = this.Model;
        ParentKey = this.ParentKey;
    }
}

internal sealed record BatteryCondition
{
    public BatteryCondition(string Id, string Name, string Manufacturer, string Chemistry, long? DesignCapacityMilliwattHours, long? FullChargeCapacityMilliwattHours, double? WearPercent)
    {
        this.Id = Id;
        this.Name = Name;
        this.Manufacturer = Manufacturer;
        this.Chemistry = Chemistry;
        this.DesignCapacityMilliwattHours = DesignCapacityMilliwattHours;
        this.FullChargeCapacityMilliwattHours = FullChargeCapacityMilliwattHours;
        this.WearPercent = WearPercent;
    }

    public string Id { get; init; }
    public string Name { get; init; }
    public string Manufacturer { get; init; }
    public string Chemistry { get; init; }
    /// <summary>
    /// The two capacities and WearPercent are independent nullable inputs, and null leaves a value
    /// unknown. The record neither derives WearPercent from the capacities nor checks that they
    /// agree.
    /// </summary>
    public long? DesignCapacityMilliwattHours { get; init; }
    public long? FullChargeCapacityMilliwattHours { get; init; }
    public double? WearPercent { get; init; }

    public void Deconstruct(out string Id, out string Name, out string Manufacturer, out string Chemistry, out long? DesignCapacityMilliwattHours, out long? FullChargeCapacityMilliwattHours, out double? WearPercent)
    {
        Id = this.Id;
        Name = this.Name;
        Manufacturer = this.Manufacturer;
        Chemistry = this.Chemistry;
        DesignCapacityMilliwattHours = this.DesignCapacityMilliwattHours;
        FullChargeCapacityMilliwattHours = this.FullChargeCapacityMilliwattHours;
        WearPercent = this.WearPercent;
    }
}
