/*
 * Selects which field a configuration history search matches against.
 */
namespace TorveNia.Models;

public enum ConfigurationHistorySearchKind
{
    Imei,
    Id,
    SerialNumber
}
