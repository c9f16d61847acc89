/*
 * Keeps timestamped messages in a 150-line memory buffer and appends them to a UTF-8 log file,
 * raising Changed after each write so listeners can refresh from RecentText.
 */
namespace LogiOn.Core;

public sealed class AppLog
{
    private readonly object gate = new();
    private readonly Queue<string> recent = new();
    public AppLog(string directory)
    {
        FilePath = Path.Combine(Path.GetFullPath(directory), "logion.log");
    }
    public string FilePath { get; }
    public event Action? Changed;
    /// <summary>
    /// Takes the same lock as Write, so the joined snapshot never sees the queue mid-update.
    /// </summary>
    public string RecentText { get { lock (gate) return string.Join(Environment.NewLine, recent); } }
    public string? WriteError { get; private set; }
    public void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {message}";
        lock (gate)
        {
            recent.Enqueue(line); while (recent.Count > 150) recent.Dequeue();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Once the file passes 1 MiB (1,048,576 bytes) it is renamed to
                // logion.log.previous, replacing any older copy, so at most two log files exist.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_048_576) File.Move(FilePath, FilePath + ".previous", true);
                File.AppendAllText(FilePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                // File errors never escape Write: the line stays in the buffer, WriteError holds
                // the failure text, and the next successful write clears it.
                WriteError = null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { WriteError = exception.Message; }
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }
}
