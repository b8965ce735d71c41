// Stand-in for the host application's shared library: the types that the store plug-in uses,
// written from its callers. The host program itself is not rebuilt.
namespace ModuleShared
{
    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string title);
    }

    /// <summary>The host's persisted records, looked up by type.</summary>
    public interface IDataStoreProvider
    {
        void Add<T>(T item) where T : class;
        void Update<T>(T item) where T : class;
        void Delete<T>(T item) where T : class;
        IEnumerable<T> Query<T>() where T : class;
    }

    public enum TaskState
    {
        Running,
        Success,
        Failure
    }

    /// <summary>A background job that the host shows to its users until it ends.</summary>
    public class RunningTask
    {
        private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public RunningTask(string title)
        {
            Title = title;
        }

        public string Title { get; }
        public TaskState State { get; private set; } = TaskState.Running;
        public string Message { get; private set; } = "";

        /// <summary>Completes when the task has ended.</summary>
        public Task Ended => _ended.Task;

        public static RunningTask FailureReason(string reason)
        {
            var task = new RunningTask(reason);
            task.End(TaskState.Failure, reason);
            return task;
        }

        /// <summary>Starts the work in the background and returns at once. Work that returns without ending the task ends it as a success.</summary>
        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await work(this);
                    End(TaskState.Success, "");
                }
                catch (Exception ex)
                {
                    End(TaskState.Failure, ex.Message);
                }
            });
            return this;
        }

        /// <summary>Ends the task; the first end is the one that stands.</summary>
        public void End(TaskState state, string message)
        {
            lock (_ended)
            {
                if (State != TaskState.Running)
                {
                    return;
                }
                State = state;
                Message = message;
            }
            _ended.SetResult();
        }
    }

    public class ActionResult
    {
        public bool Status { get; init; }
        public string Reason { get; init; } = "";

        public static ActionResult Success => new() { Status = true };

        public static ActionResult FailureReason(string reason) => new() { Reason = reason };
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
