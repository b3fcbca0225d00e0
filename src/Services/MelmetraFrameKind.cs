/*
 * Frame categories; Unknown is the zero value, so a default MelmetraFrameKind is Unknown.
 */
namespace TorveNia.Services;

internal enum MelmetraFrameKind
{
    Unknown,
    Ack,
    Nak,
    Configuration,
    Parameters,
    Firmware,
    DebugText,
    Imei
}
