/*
 * One logged configuration read or write for an IMEI, with display strings for its time and
 * action.
 */
using System.Globalization;

namespace TorveNia.Models;

public sealed class ConfigurationHistoryEntry
{
    public required int Id { get; init; }
    public required string Imei { get; init; }
    public required int ActionCode { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }

    public string LocalTimestamp => TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Codes other than 0 and 1 show as their number, so 2 becomes "2".
    /// </summary>
    public string Action => ActionCode switch
    {
        0 => "read",
        1 => "write",
        _ => ActionCode.ToString(CultureInfo.InvariantCulture)
    };
}
