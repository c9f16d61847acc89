// Stand-in for WinRT Windows.ApplicationModel.StartupTask, which only a packaged app reaches (this
// build never is one): it keeps, per task ID and for this process, the state it is asked for.
namespace Windows.ApplicationModel;

public enum StartupTaskState { Disabled, DisabledByUser, Enabled, DisabledByPolicy, EnabledByPolicy }

public sealed class StartupTask
{
    private static readonly Dictionary<string, StartupTask> Tasks = [];

    public StartupTaskState State { get; private set; }

    public static Task<StartupTask> GetAsync(string taskId)
    {
        lock (Tasks)
        {
            if (!Tasks.TryGetValue(taskId, out var task)) Tasks[taskId] = task = new StartupTask();
            return Task.FromResult(task);
        }
    }

    public Task<StartupTaskState> RequestEnableAsync()
    {
        State = StartupTaskState.Enabled;
        return Task.FromResult(State);
    }

    public void Disable() => State = StartupTaskState.Disabled;
}
