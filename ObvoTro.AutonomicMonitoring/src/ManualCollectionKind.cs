/*
 * Enumerates the two kinds a manual collection can be: monitoring or inventory.
 */
namespace ObvoTro.AutonomicMonitoring;

public enum ManualCollectionKind
{
    Monitoring,
    Inventory
}
