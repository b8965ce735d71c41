/*
 * Declares what a concrete store must supply: its display details, its capability flags, and the
 * listing, search, entry, install, delete and enable/disable operations. It also gives each store
 * the host's application wrapper, task manager and datastore, plus one HttpClient per store.
 * Installed entries are InstalledItem records in the datastore, chosen by the store's runtime
 * class name. FindInstalledItem and PopulateInstallInfo read them for one entry, and
 * GetInstalledEntries pages them and turns each back into an entry through the derived class's
 * GetEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ModuleShared;

namespace StorePlugin
{
    /// <summary>
    /// The base of a store: the host lists its categories and entries, and installs, updates,
    /// disables and uninstalls entries through it. Installs are recorded in the host's datastore.
    /// </summary>
    public abstract class StoreBase
    {
        protected StoreBase(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        {
            App = app;
            RunningTasks = tasks;
            this.datastore = datastore;
            HttpClient = new HttpClient();
            // The header goes on the client's defaults, so every request this store sends through
            // HttpClient carries the same User-Agent.
            HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        }

        protected IApplicationWrapper App { get; }
        protected IRunningTasksManager RunningTasks { get; }
        protected readonly IDataStoreProvider datastore;
        protected HttpClient HttpClient { get; }
        protected string UserAgent => "StorePlugin/1.0 (game server store plug-in)";

        // Properties rather than events, so that a derived store can raise them.
        public EventHandler<EventArgs<IStoreEntry>>? BeforeInstallEntry { get; set; }
        public EventHandler<EventArgs<IStoreEntry>>? AfterInstallEntry { get; set; }

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string LogoUrl { get; }
        public abstract string BrandColor1 { get; }
        public abstract string BrandColor2 { get; }
        public abstract string BrandColor3 { get; }
        public abstract bool CanInstall { get; }
        public abstract bool CanUninstall { get; }
        public abstract bool CanUpdate { get; }
        public abstract bool CanEnableDisable { get; }
        public abstract bool Unavailable { get; }

        public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50);
        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50);
        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType,
            Dictionary<string, string>? filters, int page = 0, int pageSize = 50);
        public abstract Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50);
        public abstract Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0,
            int pageSize = 50);
        public abstract Task<IStoreEntry?> GetEntry(string id);
        public abstract Task<RunningTask> InstallEntry(string id);
        public abstract Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string> filters);
        public abstract Task<ActionResult> DeleteEntry(string id);
        public abstract Task SetEntryDisabled(string id, bool disabled);
        public abstract IEnumerable<string> GetSupportedFilterKeys();
        public abstract Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);

        /// <summary>
        /// Records belong to a store by its runtime class name, so any instance of the same store
        /// class, such as one created after a restart, sees them. The query runs again on each use
        /// and so reflects the latest adds and deletes.
        /// </summary>
        private IEnumerable<InstalledItem> InstalledItems => datastore.Query<InstalledItem>().Where(i => i.StoreName == GetType().Name);

        protected InstalledItem? FindInstalledItem(string id)
        {
            return InstalledItems.FirstOrDefault(i => i.EntryId == id);
        }

        protected void PopulateInstallInfo(IStoreEntry entry)
        {
            // The flag is a snapshot: an entry built before an install or uninstall keeps its old
            // value until this runs again.
            entry.IsInstalled = FindInstalledItem(entry.Id) != null;
        }

        protected async Task<PagedRecords<IStoreEntry>> GetInstalledEntries(int page, int pageSize)
        {
            // One snapshot serves both the page and Total. Pages are zero-based, so page 1 with
            // pageSize 2 takes the third and fourth records.
            var items = InstalledItems.ToList();
            var entries = new List<IStoreEntry>();
            foreach (var item in items.Skip(page * pageSize).Take(pageSize))
            {
                var entry = await GetEntry(item.EntryId);
                // A record whose entry GetEntry cannot resolve is left out, but Total still counts
                // it. With two records and one unresolved, a full page holds one entry and Total
                // is 2.
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }

            return new PagedRecords<IStoreEntry>(items.Count, page, pageSize, entries);
        }
    }
}
