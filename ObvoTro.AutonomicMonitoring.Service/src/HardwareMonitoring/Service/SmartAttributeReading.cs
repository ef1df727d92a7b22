/*
 * Holds one SMART attribute reading as an immutable record whose members are written out by hand
 * in the shape of a positional record.
 */
namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// The properties are init-only, so a changed copy is made with a with expression.
/// </summary>
internal sealed record SmartAttributeReading
{
    /// <summary>
    /// Every parameter is stored unchanged; nothing is validated or converted.
    /// </summary>
    public SmartAttributeReading(int Id, string Name, string Key, long? RawValue, string RawString, int? NormalizedValue, int? WorstValue, int? Threshold, string WhenFailed, string Flags)
    {
        this.Id = Id;
        this.Name = Name;
        this.Key = Key;
        this.RawValue = RawValue;
        this.RawString = RawString;
        this.NormalizedValue = NormalizedValue;
        this.WorstValue = WorstValue;
        this.Threshold = Threshold;
        this.WhenFailed = WhenFailed;
        this.Flags = Flags;
    }

    public int Id { get; init; }
    public string Name { get; init; }
    public string Key { get; init; }
    public long? RawValue { get; init; }
    public string RawString { get; init; }
    public int? NormalizedValue { get; init; }
    public int? WorstValue { get; init; }
    public int? Threshold { get; init; }
    public string WhenFailed { get; init; }
    public string Flags { get; init; }

    /// <summary>
    /// The values come out in constructor order, so positional patterns and deconstruction line up
    /// with the constructor's arguments.
    /// </summary>
    public void Deconstruct(out int Id, out string Name, out string Key, out long? RawValue, out string RawString, out int? NormalizedValue, out int? WorstValue, out int? Threshold, out string WhenFailed, out string Flags)
    {
        Id = this.Id;
        Name = this.Name;
        Key = this.Key;
        RawValue = this.RawValue;
        RawString = this.RawString;
        NormalizedValue = this.NormalizedValue;
        WorstValue = this.WorstValue;
        Threshold = this.Threshold;
        WhenFailed = this.WhenFailed;
        Flags = this.Flags;
    }
}
