/*
 * Sends a HID++ ROOT ping to the dialpad's vendor HID interface on each tick and waits up to 4
 * seconds for a reply carrying the same nonce. One semaphore lets a single tick or the disposal
 * use the cached stream at a time. The stream is opened lazily by OpenConnection, kept across
 * successful ticks, and closed after any rejection, timeout or listed failure so the next tick
 * rediscovers the device. Disposal cancels a shared stop token, waits for a running tick, closes
 * the handle, and later ticks throw ObjectDisposedException.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using LogiOn.Core;

namespace LogiOn.Hardware;

/// <summary>Single-flight HID++ ROOT ping. The send, reply read, timeout and close live here.</summary>
public sealed class HidPingTechnique : IKeepAwakeTechnique, IAsyncDisposable
{
    /// <summary>
    /// The write and every read share this budget; the timeout result's text says 4 seconds, so the
    /// two must change together.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(4);
    private FileStream? handle;
    private HidDialpadInterface? descriptor;
    /// <summary>
    /// Recorded at the first successful discovery and passed to TryGetSingleContainer on later
    /// discoveries, so reconnections are tied to that container.
    /// </summary>
    private Guid? targetContainerId;
    /// <summary>
    /// Starts random; each ping uses the incremented value, wrapping from 255 to 0, so a late reply
    /// to an earlier ping does not match.
    /// </summary>
    private byte nonce = (byte)RandomNumberGenerator.GetInt32(256);
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource stop = new();
    private readonly CancellationToken stopToken;
    private readonly object disposeLock = new();
    private Task? disposeTask;
    /// <summary>
    /// nextCandidate points one past the interface last tried, so each rediscovery starts with the
    /// next interface in path order.
    /// </summary>
    private int disposeStarted, nextCandidate;

    public HidPingTechnique() => stopToken = stop.Token;

    public async Task<ProbeResult> TickAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeStarted) != 0, this);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopToken);
        // Cancellation during this wait throws to the caller before the try, so the semaphore is
        // never released without having been taken.
        await gate.WaitAsync(cancellation.Token).ConfigureAwait(false);
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // Enumeration and opening are synchronous, so they run on the thread pool.
            if (handle is null) (handle, this.descriptor) = await Task.Run(() => OpenConnection(cancellation.Token)).ConfigureAwait(false);
            cancellation.Token.ThrowIfCancellationRequested();
            // Linked so caller cancellation, disposal or the 4-second timeout all cancel the
            // pending write or read.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            deadline.CancelAfter(RequestTimeout);
            var stream = handle!; var descriptor = this.descriptor!;
            // The nonce is copied to a local so replies are matched against this ping only.
            byte nonce = ++this.nonce; var report = HidPingProtocol.CreatePing(nonce);
            // The ping is padded with zeros to the interface's full output report length.
            var output = new byte[descriptor.OutputLength]; report.CopyTo(output, 0);
            var timer = Stopwatch.StartNew();
            await stream.WriteAsync(output.AsMemory(), deadline.Token).ConfigureAwait(false);
            var input = new byte[descriptor.InputLength];
            // Unrelated input reports are skipped; the loop ends only on a matching reply, an
            // error report, end of stream or cancellation.
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested();
                var count = await stream.ReadAsync(input.AsMemory(), deadline.Token).ConfigureAwait(false);
                if (count == 0) throw new DeviceUnavailableException("The dialpad's HID interface closed while waiting for its reply.");
                if (HidPingProtocol.IsMatchingReply(input.AsSpan(0, count), nonce, out var version, out var revision))
                    return new(true, $"Dialpad replied: HID++ {version}.{revision}", $"Matched ROOT ping in {timer.ElapsedMilliseconds} ms. {descriptor.Description}. A reply confirms communication, not that firmware sleep is disabled.");
                // An error report means the device answered but refused, so the handle is dropped
                // and the result is not flagged as unavailable.
                if (HidPingProtocol.TryReadError(input.AsSpan(0, count), out var error))
                {
                    await CloseConnectionAsync().ConfigureAwait(false);
                    return new(false, "The dialpad rejected the HID++ ping.", error);
                }
            }
        }
        catch (OperationCanceledException)
        {
            await CloseConnectionAsync().ConfigureAwait(false);
            // Rethrows when the caller or disposal cancelled; only expiry of the 4-second deadline
            // falls through to the timeout result.
            cancellation.Token.ThrowIfCancellationRequested();
            return new(false, "No matching HID++ reply within 4 seconds.",
                "The dialpad may be asleep, disconnected, or its vendor interface may be unavailable. The handle was closed; the next tick will rediscover it.", null, true);
        }
        catch (Exception exception) when (exception is IOException or Win32Exception or UnauthorizedAccessException or
                                           InvalidOperationException or NotSupportedException or TimeoutException)
        {
            // DeviceAvailability.IsUnavailable decides the result's final flag from the exception.
            await CloseConnectionAsync().ConfigureAwait(false);
            return new(false, "HID++ ping unavailable.", exception.Message, null, DeviceAvailability.IsUnavailable(exception));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Only enumerates and formats interfaces; the container note is added when at least one
    /// interface exists but no single container could be chosen.
    /// </summary>
    public static string DescribeDevices()
    {
        var all = HidNative.EnumerateDialpads(CancellationToken.None);
        var text = new System.Text.StringBuilder("HID discovery: Logitech MX Creative Dialpad (046D:BC00).\n");
        if (all.Count == 0) text.AppendLine("No accessible dialpad HID interfaces are currently exposed by Windows.");
        foreach (var device in all) { text.AppendLine(device.Description); text.AppendLine($"  {device.Path}"); }
        if (!HidDeviceSelection.TryGetSingleContainer(all.Select(device => device.ContainerId), null, out _, out var note) && all.Count > 0)
            text.AppendLine(note);
        text.AppendLine("Descriptor inspection only. No HID messages were sent.");
        text.Append("Generic input collections, the C354 keypad, and Bolt receivers are excluded from ping.");
        return text.ToString();
    }

    public ValueTask DisposeAsync()
    {
        // The lock and ??= make repeated or concurrent calls share one disposal task.
        lock (disposeLock) return new(disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // The flag makes new ticks throw at entry, cancelling stop aborts a tick blocked in I/O,
        // and taking the gate ensures the close does not overlap a tick.
        Volatile.Write(ref disposeStarted, 1);
        stop.Cancel();
        await gate.WaitAsync().ConfigureAwait(false);
        try { await CloseConnectionAsync().ConfigureAwait(false); }
        finally { gate.Release(); stop.Dispose(); }
    }

    private (FileStream Stream, HidDialpadInterface Descriptor) OpenConnection(CancellationToken cancellationToken)
    {
        var all = HidNative.EnumerateDialpads(cancellationToken);
        if (all.Count == 0) throw new DeviceUnavailableException("No accessible dialpad HID interfaces are currently exposed by Windows.");
        if (!HidDeviceSelection.TryGetSingleContainer(all.Select(device => device.ContainerId), targetContainerId, out var container, out var reason))
            throw new InvalidOperationException(reason);
        // Sorted by path, ignoring case, so the rotation order stays stable between discoveries.
        var candidates = all.Where(device => device.CanPing).OrderBy(device => device.Path, StringComparer.OrdinalIgnoreCase).ToList();
        if (candidates.Count == 0) throw new InvalidOperationException("No accessible 046D:BC00 vendor HID collection exposes input and output report 0x11. Wake the dialpad and retry, or try the Bluetooth techniques. No other device will be pinged.");
        // Once set, the target container is kept for every later discovery.
        targetContainerId ??= container; Exception? ambiguous = null, last = null;
        // With 3 candidates and nextCandidate 2 the order is 2, 0, 1; a later value of 4 starts at
        // 4 % 3 = 1.
        var first = nextCandidate % candidates.Count;
        for (var offset = 0; offset < candidates.Count; offset++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var index = (first + offset) % candidates.Count;
            nextCandidate = index + 1;
            try { return HidNative.OpenSharedAsync(candidates[index]); }
            catch (Exception exception) when (exception is IOException or Win32Exception or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
            { last = exception; if (!DeviceAvailability.IsUnavailable(exception)) ambiguous = exception; }
        }
        // A failure not classed as unavailability is preferred for the message over a plain
        // unavailability one.
        var reported = ambiguous ?? last;
        throw new IOException("The dialpad's eligible vendor HID interfaces could not be opened with shared access. " + reported?.Message, reported);
    }

    private async Task CloseConnectionAsync()
    {
        // Fields are cleared before disposal so the next tick reopens even if disposal throws; the
        // finally Dispose still runs in that case.
        var stream = handle; handle = null; descriptor = null;
        if (stream is null) return;
        try { await stream.DisposeAsync().ConfigureAwait(false); }
        finally { stream.Dispose(); }
    }
}
