/*
 * Maps an ordered job kind to whether a mounted pawn keeps riding or must dismount before starting
 * it. Move and Attack keep the rider mounted, while Work, Haul, Sleep, Ingest, Equip and Tend
 * dismount first.
 */
namespace Riding.Rules;

/// <summary>
/// The two flags are set as opposites by every arm below.
/// </summary>
public readonly record struct MountedOrderProxyResult(
    bool KeepMounted,
    bool AutoDismountFirst);

public static class MountedOrderProxyService
{
    public static MountedOrderProxyResult Resolve(OrderedJobKind kind)
    {
        // Any kind not listed, including undefined enum values, falls through to staying mounted.
        return kind switch
        {
            OrderedJobKind.Move => new MountedOrderProxyResult(true, false),
            OrderedJobKind.Attack => new MountedOrderProxyResult(true, false),
            OrderedJobKind.Work => new MountedOrderProxyResult(false, true),
            OrderedJobKind.Haul => new MountedOrderProxyResult(false, true),
            OrderedJobKind.Sleep => new MountedOrderProxyResult(false, true),
            OrderedJobKind.Ingest => new MountedOrderProxyResult(false, true),
            OrderedJobKind.Equip => new MountedOrderProxyResult(false, true),
            OrderedJobKind.Tend => new MountedOrderProxyResult(false, true),
            _ => new MountedOrderProxyResult(true, false)
        };
    }
}
