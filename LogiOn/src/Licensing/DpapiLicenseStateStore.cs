/*
 * Keeps one user's licensing state in a single file, as JSON encrypted with Windows DPAPI under
 * the current user's scope. LoadAsync and SaveAsync both update SavedLicenseKey, so it holds the
 * key from the last successful read or write. SaveAsync writes to a temporary sibling file and
 * then moves it over the target, so readers see either the old file or the new one.
 * TryRecordFirstStartupAsync uses a separate empty marker file beside the state file, and
 * LicenseView is the record the UI reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalraVel.Licensing;

namespace LogiOn.Licensing;

/// <summary>Per-user encrypted licensing state store.</summary>
public sealed class DpapiLicenseStateStore : ILicenseStateStore
{
    /// <summary>
    /// Extra DPAPI entropy that both Protect and Unprotect must receive, so changing it makes every
    /// existing state file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalraVel.LogiOn.Licensing.v1");
    private readonly string _path;

    public DpapiLicenseStateStore(string? filePath = null)
    {
        // A relative path is resolved against the current directory once, here, so later changes
        // to the working directory do not move the store.
        _path = Path.GetFullPath(filePath ?? DefaultFilePath);
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalraVel", "Licensing", "logion", "state.dat");

    internal string? SavedLicenseKey { get; private set; }

    public Task<bool> TryRecordFirstStartupAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // For the default path this is state.dat.startup; the marker's existence alone records
        // that startup happened.
        string startupPath = _path + ".startup";
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // FileMode.CreateNew fails if the file already exists, so only the first caller ever gets
        // true. Other IOExceptions, where the marker is still absent, propagate.
        try
        {
            using FileStream file = new(startupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            return Task.FromResult(true);
        }
        catch (IOException) when (File.Exists(startupPath))
        {
            return Task.FromResult(false);
        }
    }

    public async Task<LicenseState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        byte[] protectedBytes;
        try
        {
            using FileStream file = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            // Caps the file at 1 MiB (1,048,576 bytes) before allocating the buffer, and the
            // checked cast guards the int conversion.
            if (file.Length > 1024 * 1024) throw new InvalidDataException("Licensing state is too large.");
            protectedBytes = new byte[checked((int)file.Length)];
            await file.ReadExactlyAsync(protectedBytes, cancellationToken);
        }
        catch (FileNotFoundException) { SavedLicenseKey = null; return null; }
        catch (DirectoryNotFoundException) { SavedLicenseKey = null; return null; }

        // Unprotect throws CryptographicException for data that was altered or protected by
        // another user, and this method does not catch it.
        byte[] clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            LicenseState state = JsonSerializer.Deserialize<LicenseState>(clear)
                ?? throw new InvalidDataException("Licensing state is empty.");
            // The key is only replaced after a successful parse, so a corrupt file leaves the
            // previous value in place.
            SavedLicenseKey = state.LicenseKey;
            return state;
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public async Task SaveAsync(LicenseState state, CancellationToken cancellationToken = default)
    {
        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] protectedBytes;
        try { protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(clear); }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A GUID-suffixed name in the same directory, such as state.dat.<32 hex digits>.tmp, keeps
        // concurrent saves from colliding and makes the move a rename.
        string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken);
            // A cancellation seen here happens before the move, so the old state file remains
            // intact.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, _path, overwrite: true);
            SavedLicenseKey = state.LicenseKey;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed write or a cancellation.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
/// <summary>Licensing state exposed to the UI.</summary>
public sealed record LicenseView(
    bool IsEntitled,
    bool CanStartTrial,
    bool HasLicenseKey,
    bool Busy,
    string Message,
    DateTimeOffset? OfflineUntilUtc = null,
    DateTimeOffset? LicenseExpiresUtc = null,
    bool Available = true,
    bool LicensingRequired = true,
    bool IsOffline = false,
    bool IsTrial = false,
    bool TrialExpired = false,
    string? ActiveLicenseKey = null);
