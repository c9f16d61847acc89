/*
 * Reduces the container IDs of every dialpad HID interface to one physical unit. It rejects an
 * empty set, any interface without an identity, several distinct units, or a unit other than the
 * pinned one, and each rejection returns Guid.Empty with a reason for the user.
 */
namespace LogiOn.Hardware;

/// <summary>
/// Enforces ContainerID uniqueness before any HID ping. Duplicate HID paths
/// from one physical dialpad are acceptable; two physical dialpads are not.
/// </summary>
public static class HidDeviceSelection
{
    public static bool TryGetSingleContainer(
        IEnumerable<Guid?> containerIds,
        Guid? pinnedContainerId,
        out Guid selected,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(containerIds);

        selected = Guid.Empty;
        reason = string.Empty;
        // The sequence is materialized once because several checks below read it.
        var ids = containerIds.ToArray();

        if (ids.Length == 0)
        {
            reason = "No accessible dialpad HID interfaces are currently exposed by Windows.";
            return false;
        }

        if (ids.Any(id => id is null || id.Value == Guid.Empty))
        {
            reason = "Windows did not provide a physical container identity for every dialpad interface. " +
                "HID ping is disabled; select a targeted Bluetooth technique instead.";
            return false;
        }

        // Duplicates collapse here: IDs {A, A, A} leave one unique ID and pass, while {A, B} leave
        // two and fail.
        var uniqueIds = ids.Select(id => id!.Value).Distinct().ToArray();
        if (uniqueIds.Length != 1)
        {
            reason = "More than one physical MX Creative Dialpad is present. HID ping will not choose between units; " +
                "select a targeted Bluetooth technique instead.";
            return false;
        }

        // A null pin accepts whichever single unit is found.
        if (pinnedContainerId is not null && pinnedContainerId.Value != uniqueIds[0])
        {
            reason = "The original dialpad is no longer the only detected physical unit. HID ping will not switch targets; " +
                "reconnect that dialpad or select a targeted Bluetooth technique.";
            return false;
        }

        selected = uniqueIds[0];
        return true;
    }
}
