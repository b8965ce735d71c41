// Stand-in for the three services that the host application hands to a plug-in: an application
// wrapper over a server folder, a task manager and an in-memory datastore.
namespace ModuleShared
{
    public class ApplicationWrapper : IApplicationWrapper
    {
        public ApplicationWrapper(string baseDirectory)
        {
            BaseDirectory = baseDirectory;
        }

        public string BaseDirectory { get; }
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public RunningTask CreateTask(string title) => new(title);
    }

    public class InMemoryDataStore : IDataStoreProvider
    {
        private readonly List<object> _items = new();

        public void Add<T>(T item) where T : class
        {
            lock (_items) _items.Add(item);
        }

        // Records are held by reference, so an update has only to find the record it changes.
        public void Update<T>(T item) where T : class
        {
            lock (_items) _items[_items.IndexOf(item)] = item;
        }

        public void Delete<T>(T item) where T : class
        {
            lock (_items) _items.Remove(item);
        }

        public IEnumerable<T> Query<T>() where T : class
        {
            lock (_items) return _items.OfType<T>().ToList();
        }
    }
}
