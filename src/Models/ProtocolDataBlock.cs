/*
 * One data block: a PID, its declared length and the payload bytes.
 */
namespace TorveNia.Models;

public sealed class ProtocolDataBlock
{
    public required ushort Pid { get; init; }
    public required ushort Length { get; init; }
    public required byte[] Payload { get; init; }
}
