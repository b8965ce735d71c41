using System.Collections.Generic;
using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin
{
    /// <summary>The plug-in's start: the host creates it with its services and takes its stores.</summary>
    public class PluginMain
    {
        public PluginMain(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        {
            Stores = [new ModrinthStore(app, tasks, datastore)];
        }

        public IReadOnlyList<StoreBase> Stores { get; }
    }
}
