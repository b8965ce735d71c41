/*
 * Connects the application's store interface to the Modrinth web API. It turns category, search
 * and project responses into store entries, and it installs, updates, removes and moves their
 * downloaded files under the application directory. Browsing and search build a search URL with
 * optional filter facets, then ConvertResultToEntries fetches each hit's newest version and fills
 * in its install state. Installs run as a background task that installs required dependencies
 * depth-first before InstallPlugin downloads, places and records each file. The datastore records
 * keep the relative file paths that DeleteEntry and SetEntryDisabled later act on, and instance
 * caches hold entries, categories and filter option lists shared by all these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin.Stores
{
    internal partial class ModrinthStore : StoreBase, IStoreFilterProvider
    {
        /// <summary>
        /// Synthetic category ids that the API does not return. GetModrinthCategories puts both at
        /// the front of the list, and GetEntriesForCategoryWithFilters checks for them before it
        /// builds any category facet.
        /// </summary>
        private const string PopularMetaCategory = "__POPULAR__";
        private const string InstalledMetaCategory = "__INSTALLED__";
        /// <summary>
        /// Read once, when the class is first used. Setting MODRINTH_API_BASE points every request
        /// in this class at another base URL; otherwise the public v2 API is used. Paths such as
        /// "/search" are appended directly, so the value should have no trailing slash.
        /// </summary>
        private static readonly string ApiBase = Environment.GetEnvironmentVariable("MODRINTH_API_BASE") ?? "https://api.modrinth.com/v2";
        /// <summary>
        /// Project types hidden both from the category list and from the "Type" filter options.
        /// </summary>
        private static readonly string[] ExcludedProjectTypes = { "modpack", "resourcepack", "shader", "datapack" };
        /// <summary>
        /// The filter keys the store advertises. BuildSearchFacets, GetEntryWithFilters,
        /// GetInstallDirName and GetAvailableFilterValues read these same literal keys.
        /// </summary>
        private static readonly string[] SupportedFilterKeys = { "GameVersions", "ModLoaders", "Type" };
        /// <summary>
        /// Directory names relative to App.BaseDirectory. GetInstallDirName picks between the two
        /// active ones and GetDisabledInstallDirName between the two disabled ones.
        /// </summary>
        private const string PluginsDir = "plugins";
        private const string DisabledPluginsDir = "plugins.disabled";
        private const string ModsDir = "mods";
        private const string DisabledModsDir = "mods.disabled";

        /// <summary>
        /// Stays null until a category fetch succeeds, and stays null after a failure, so the next
        /// call tries again.
        /// </summary>
        private List<IStoreCategory>? _cachedCategories;
        /// <summary>
        /// Entries keyed by project id and shared by search results, GetEntry and SetEntryDisabled.
        /// Cached instances are handed out directly, so their install state is refreshed each time
        /// one is read.
        /// </summary>
        private readonly InMemoryCache<string, ModrinthEntry> EntryCache = new(TimeSpan.FromMinutes(15));
        /// <summary>
        /// Filter option lists keyed by "GameVersions", "ModLoaders" or "ProjectTypes".
        /// </summary>
        private readonly InMemoryCache<string, List<string>> OptionsCache = new(TimeSpan.FromMinutes(15));


        public ModrinthStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks, datastore) { }
        public override string Name => "Modrinth";
        public override string Description => "A community-driven platform for Minecraft mods and resource packs.";
        public override string LogoUrl => "data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='512' height='514' viewBox='0 0 512 514' class='modrinth-icon text-brand' data-v-e2ec24a7=''%3E%3Cpath fill='%231bd96a' fill-rule='evenodd' d='M503.16 323.56c11.39-42.09 12.16-87.65.04-132.8C466.57 54.23 326.04-26.8 189.33 9.78 83.81 38.02 11.39 128.07.69 230.47h43.3c10.3-83.14 69.75-155.74 155.76-178.76 106.3-28.45 215.38 28.96 253.42 129.67l-42.14 11.27c-19.39-46.85-58.46-81.2-104.73-95.83l-7.74 43.84c36.53 13.47 66.16 43.84 77 84.25 15.8 58.89-13.62 119.23-67 144.26l11.53 42.99c70.16-28.950 112.31-101.86 102.34-177.02l41.98-11.23a210.2 210.2 0 0 1-3.86 84.16z' clip-rule='evenodd'%3E%3C/path%3E%3Cpath fill='%231bd96a' d='M321.99 504.22C185.27 540.8 44.75 459.77 8.11 323.24A257.6 257.6 0 0 1 0 275.46h43.27c1.09 11.91 3.2 23.89 6.41 35.83 3.36 12.51 7.77 24.46 13.11 35.78l38.59-23.15c-3.25-7.5-5.99-15.32-8.17-23.45-24.04-89.6 29.2-181.7 118.92-205.71 17-4.55 34.1-6.32 50.8-5.61L255.19 133c-10.46.05-21.08 1.42-31.66 4.25-66.22 17.730-105.52 85.7-87.78 151.84 1.1 4.07 2.38 8.04 3.84 11.9l49.35-29.61-14.87-39.43 46.6-47.87 58.9-12.69 17.05 20.99-27.15 27.5-23.68 7.45-16.92 17.39 8.29 23.07s16.79 17.84 16.82 17.85l23.72-6.31 16.88-18.54 36.86-11.67 10.98 24.7-38.03 46.63-63.73 20.18-28.58-31.82-49.82 29.89c25.54 29.08 63.94 45.23 103.75 41.86l11.53 42.99c-59.41 7.86-117.44-16.73-153.49-61.91l-38.41 23.04c50.61 66.49 138.2 99.43 223.97 76.48 61.74-16.52 109.79-58.6 135.81-111.78l42.64 15.5c-30.89 66.28-89.84 118.94-166.07 139.34'%3E%3C/path%3E%3C/svg%3E";
        public override string BrandColor1 => "#1bd96a";
        public override string BrandColor2 => "#000";
        public override string BrandColor3 => "#fff";
        public override bool CanInstall => true;
        public override bool CanUninstall => true;
        public override bool CanUpdate => true;
        public override bool CanEnableDisable => false;
        public override bool Unavailable => false;


        /// <summary>
        /// Builds the list that GetCategories returns: the two meta categories first, then the
        /// categories from the tag endpoint.
        /// </summary>
        private async Task<IEnumerable<IStoreCategory>> GetModrinthCategories()
        {
            // Categories are fetched once per instance and never expire. After a failed fetch,
            // only the two meta categories are returned, and the next call fetches again.
            if (_cachedCategories != null) return _cachedCategories;

            // The meta categories are created before the request, so they are returned even when
            // the request fails or throws.
            var categories = new List<IStoreCategory>
            {
                new StoreCategoryVM("Popular Plugins", PopularMetaCategory, "", "trophy", "", "", "Frequently downloaded plugins"),
                new StoreCategoryVM("Installed Plugins", InstalledMetaCategory, "", "hard_drive_2", "", "", "Plugins installed on this server"),
            };

            try
            {
                var response = await HttpClient.GetAsync(ApiBase + "/tag/category");
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();

                    var modrinthCategories = JsonConvert.DeserializeObject<ModrinthCategory[]>(responseContent);

                    if (modrinthCategories != null)
                    {
                        var storeCategories = new List<IStoreCategory>();

                        // Each category that is not excluded becomes one entry. Its description is
                        // its formatted project type, or its formatted name when the type is
                        // empty. For example, "game-mechanics" with project type "mod" gets the
                        // name "Game Mechanics" and the description "Mod".
                        var taggedCategories = modrinthCategories
                            .Where(c => !ExcludedProjectTypes.Contains(c.ProjectType))
                            .Select(c => new StoreCategoryVM(
                                FormatCategoryName(c.Name),
                                c.Name,
                                c.ProjectType,
                                "",
                                "",
                                c.Icon,
                                string.IsNullOrEmpty(c.ProjectType) ? FormatCategoryName(c.Name) : FormatCategoryName(c.ProjectType)
                            ));

                        storeCategories.AddRange(taggedCategories);

                        // Each "mod" category is listed a second time, with "plugin" in place of
                        // the project type, so the same API category is offered for both kinds of
                        // content. "game-mechanics" therefore appears twice under the name "Game
                        // Mechanics".
                        var pluginCategories = modrinthCategories
                            .Where(c => c.ProjectType == "mod")
                            .Select(c => new StoreCategoryVM(
                                FormatCategoryName(c.Name),
                                c.Name,
                                "plugin",
                                "",
                                "",
                                c.Icon,
                                "plugin"
                            ));

                        storeCategories.AddRange(pluginCategories);

                        // Only the fetched categories are sorted, by display name and then by
                        // type. The meta categories were added earlier and stay first.
                        storeCategories = storeCategories
                            .OrderBy(c => c.Name)
                            .ThenBy(c => c.Type ?? string.Empty)
                            .ToList();

                        categories.AddRange(storeCategories);
                        // The list is cached only on this path, after a successful request whose
                        // body parsed to a non-null array.
                        _cachedCategories = categories;
                    }
                }
            }
            catch (Exception)
            {
            }

            return categories;
        }

        /// <summary>
        /// Splits on '-' and '_' and upper-cases the first letter of each piece, so "world_gen"
        /// gives "World Gen". Empty pieces are kept, so "a--b" gives "A  B" with two spaces.
        /// </summary>
        private static string FormatCategoryName(string name)
        {
            return string.Join(" ", name.Split('-', '_')
                .Select(word => word.Length > 0 ? char.ToUpper(word[0]) + word.Substring(1) : word));
        }

        /// <summary>
        /// The entry type and paging arguments are not used; every call returns the same cached
        /// list.
        /// </summary>
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50)
        {
            return GetModrinthCategories();
        }

        /// <summary>
        /// Removes the files listed in the installed-item record, then the record itself.
        /// InstallPlugin also calls it as the first step of an update.
        /// </summary>
        public override async Task<ActionResult> DeleteEntry(string id)
        {
            var installEntry = FindInstalledItem(id);

            if (installEntry == null)
            {
                return ActionResult.FailureReason($"Entry {id} is not installed.");
            }

            // The entry is used only for its project type, which picks the directory for bare file
            // names. If the entry cannot be fetched, the type is null and "plugins" is used.
            var typedEntry = await GetEntry(id) as ModrinthEntry;
            var targetDir = GetInstallDirName(typedEntry?.Project.ProjectType);
            var fullDir = Path.GetFullPath(Path.Combine(App.BaseDirectory, targetDir));
            var appRoot = Path.GetFullPath(App.BaseDirectory);

            // If the record has no file list, only the record is deleted.
            var filesToDelete = installEntry.EntryInstalledFiles ?? [];
            foreach (var relativePath in filesToDelete)
            {
                // A path that contains a separator is read as relative to the application root; a
                // bare name is read as relative to the install directory. InstallPlugin records
                // paths such as "mods/x.jar", which resolve to BaseDirectory/mods/x.jar.
                var filePath = relativePath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0
                    ? Path.GetFullPath(Path.Combine(App.BaseDirectory, relativePath))
                    : Path.GetFullPath(Path.Combine(fullDir, relativePath));

                // Each resolved path must begin with the full application root, compared
                // case-insensitively on Windows. A recorded path like "../x.jar" resolves above
                // the root and stops the removal.
                if (!filePath.StartsWith(appRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    return ActionResult.FailureReason($"File {relativePath} is not in the application directory.");
                }

                // Missing files are skipped, so an entry whose files were removed by hand can
                // still be uninstalled.
                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        // Returning here leaves the files deleted earlier in the loop deleted and
                        // keeps the record in the datastore.
                        return ActionResult.FailureReason($"Failed to delete file {relativePath}: {ex.Message}");
                    }
                }
            }

            // The record is removed only after every listed file was deleted or found missing.
            datastore.Delete(installEntry);

            return ActionResult.Success;
        }

        /// <summary>
        /// Turns one page of search hits into entries, each carrying the newest published version
        /// of its project.
        /// </summary>
        private async Task<List<IStoreEntry>> ConvertResultToEntries(ModrinthResult<ModrinthProject> result)
        {
            var entries = new List<IStoreEntry>();

            // Hits are processed concurrently, and the entries are put back in the search order at
            // the end. Access to the shared list is locked in both branches.
            await Parallel.ForEachAsync(result.Hits, async (project, cancellationToken) =>
            {
                // A cached entry skips the version request entirely.
                if (EntryCache.TryGetValue(project.ProjectId, out var cachedEntry))
                {
                    PopulateInstallInfo(cachedEntry);
                    lock (entries)
                    {
                        entries.Add(cachedEntry);
                    }
                    return;
                }

                var versionResponse = await HttpClient.GetAsync(ApiBase + "/project/" + project.ProjectId + "/version?include_changelog=false", cancellationToken);
                // A hit whose version request fails is dropped, so a page can hold fewer entries
                // than the search returned hits.
                if (!versionResponse.IsSuccessStatusCode)
                    return;

                var versionJson = await versionResponse.Content.ReadAsStringAsync(cancellationToken);
                var versions = JsonConvert.DeserializeObject<List<ModrinthVersion>>(versionJson);

                // If the version list is empty or cannot be parsed, the entry is still built with
                // a null version. GetEntry rejects such a project instead.
                var entry = new ModrinthEntry(project, versions?.OrderByDescending(v => v.DatePublished).FirstOrDefault());
                PopulateInstallInfo(entry);
                // Caching the entry here lets a later GetEntry call for the same id skip both of
                // its requests.
                EntryCache.Add(project.ProjectId, entry);

                lock (entries)
                {
                    entries.Add(entry);
                }
            });

            // Restores search order by the index of the hit whose ProjectId equals the entry's Id.
            // If hits A, B and C finish as C, A, B, their indices 2, 0 and 1 sort them back to A,
            // B, C.
            return entries.OrderBy(e => result.Hits.FindIndex(h => h.ProjectId == e.Id)).ToList();
        }

        /// <summary>
        /// Same as the filtered form with no filters, so only the category's own facets are sent.
        /// </summary>
        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50)
        {
            return await GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize);
        }

        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType,
            Dictionary<string, string>? filters, int page = 0, int pageSize = 50)
        {
            // Installed entries come from the base class, and no API request is made.
            if (categoryId == InstalledMetaCategory)
            {
                return await GetInstalledEntries(page, pageSize);
            }

            // The Type filter is left out here because a regular category adds its own
            // project_type facet below.
            var facetGroups = BuildSearchFacets(filters, false);

            var url = "";
            if (categoryId == PopularMetaCategory)
            {
                // Popular sorts the whole catalogue by downloads and ignores the category type;
                // any filters still apply through the facets. Page 2 with pageSize 50 gives
                // offset=100.
                url = $"{ApiBase}/search?limit={pageSize}&offset={page * pageSize}&index=downloads";
            }
            else
            {
                // Each facet is its own single-item group. For category "adventure" of type
                // "plugin" with GameVersions "1.20.1", the groups are
                // [["versions:1.20.1"],["categories:adventure"],["project_type:plugin"]].
                facetGroups.Add([$"categories:{categoryId}"]);
                facetGroups.Add([$"project_type:{categoryType}"]);
                url = $"{ApiBase}/search?limit={pageSize}&offset={page * pageSize}";
            }
            if (facetGroups.Count > 0)
            {
                var facetsJson = JsonConvert.SerializeObject(facetGroups);
                // The facet groups are sent as one JSON array, URL-escaped as a single query
                // value.
                url += $"&facets={Uri.EscapeDataString(facetsJson)}";
            }

            var response = await HttpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            var result = JsonConvert.DeserializeObject<ModrinthResult<ModrinthProject>>(responseContent);
            if (result == null || result.Hits == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var entries = await ConvertResultToEntries(result);

            // result.Count is passed as the total rather than entries.Count, so dropped hits do
            // not change the paging.
            return new PagedRecords<IStoreEntry>(result.Count, page, pageSize, entries);
        }


        public override async Task<IStoreEntry?> GetEntry(string id)
        {
            // A cache hit returns the shared cached instance after refreshing its install state. A
            // cache miss returns a fresh entry whose install state is populated the same way.
            if (EntryCache.TryGetValue(id, out var cachedEntry))
            {
                PopulateInstallInfo(cachedEntry);
                return cachedEntry;
            }

            // Makes two requests: the project, then its versions without changelogs. A failed
            // request, an unparsable project or an empty version list returns null, and nothing is
            // cached.
            var response = await HttpClient.GetAsync(ApiBase + "/project/" + id);
            if (!response.IsSuccessStatusCode)
                return null;
            var content = await response.Content.ReadAsStringAsync();
            var project = JsonConvert.DeserializeObject<ModrinthProject>(content);

            if (project == null)
                return null;

            var versionsResponse = await HttpClient.GetAsync(ApiBase + "/project/" + id + "/version?include_changelog=false");
            if (!versionsResponse.IsSuccessStatusCode)
                return null;
            var versionsContent = await versionsResponse.Content.ReadAsStringAsync();
            var versions = JsonConvert.DeserializeObject<List<ModrinthVersion>>(versionsContent);

            if (versions == null || versions.Count == 0)
                return null;

            // The version with the latest DatePublished is chosen, whatever its game versions or
            // loaders.
            var entry = new ModrinthEntry(project, versions.OrderByDescending(v => v.DatePublished).FirstOrDefault());
            PopulateInstallInfo(entry);
            EntryCache.Add(id, entry);
            return entry;
        }

        /// <summary>
        /// With no filters, the newest version is installed, and the directory is chosen from the
        /// project alone.
        /// </summary>
        public override async Task<RunningTask> InstallEntry(string id)
        {
            if (await GetEntry(id) is not ModrinthEntry entry)
            {
                return RunningTask.FailureReason($"No such entry with id {id}");
            }

            return await InstallEntryInternal(entry, filters: null);
        }

        public override async Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string> filters)
        {
            if (filters == null || filters.Count == 0)
            {
                return await InstallEntry(id);
            }

            // A version that matches the filters is preferred. If none matches or a request fails,
            // the newest unfiltered version from GetEntry is used, and the filters still reach
            // GetInstallDirName.
            var entry = await GetEntryWithFilters(id, filters) ?? await GetEntry(id) as ModrinthEntry;

            if (entry == null)
            {
                return RunningTask.FailureReason($"No such entry with id {id}");
            }

            return await InstallEntryInternal(entry, filters);
        }

        private async Task<RunningTask> InstallEntryInternal(ModrinthEntry entry, Dictionary<string, string>? filters = null)
        {
            // The task title depends on IsInstalled. An installed entry is updated to the version
            // that it resolves to.
            var taskTitle = entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}...";
            // The returned task runs in the background, and its outcome is reported through
            // task.End.
            return RunningTasks.CreateTask(taskTitle).RunAsync(async task =>
            {
                try
                {
                    // For the root entry, install events fire once around the whole install,
                    // dependencies included.
                    BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

                    // Each install gets a new set, so cycle tracking covers one install task.
                    var installResult = await InstallPluginWithDependencies(entry, task, new HashSet<string>(), filters);
                    if (!installResult.Status)
                    {
                        task.End(TaskState.Failure, $"Failed to install {entry.Name}: {installResult.Reason}");
                        return;
                    }

                    AfterInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

                    task.End(TaskState.Success, "");
                }
                catch (Exception ex)
                {
                    task.End(TaskState.Failure, $"Failed to install {entry.Name}: {ex.Message}");
                }
            });
        }

        private async Task<ActionResult> InstallPluginWithDependencies(ModrinthEntry entry, RunningTask task, HashSet<string> installingSet, Dictionary<string, string>? filters = null)
        {
            // An entry already in the set is being installed further up the chain. Returning
            // success here breaks cycles: if A requires B and B requires A, B's recursion into A
            // ends at this check.
            if (installingSet.Contains(entry.Id))
            {
                return ActionResult.Success;
            }
            // The root is the only entry seen while the set is empty. Its install events are
            // raised around its whole task, so only a dependency raises them when its own files
            // are installed.
            var isDependency = installingSet.Count > 0;

            // A dependency that is already installed is skipped rather than updated. The root is
            // installed again to update it.
            if (isDependency && FindInstalledItem(entry.Id) != null)
            {
                return ActionResult.Success;
            }

            // The entry is added before its dependencies are walked, which is what lets the cycle
            // check above work.
            installingSet.Add(entry.Id);

            // Only "required" dependencies are followed, and other dependency types are ignored. A
            // null version or a null dependency list yields none.
            var deps = entry.VersionInfo?.Dependencies?.Where(d => d.DependencyType == "required").ToList() ?? [];
            foreach (var dep in deps)
            {
                try
                {
                    ModrinthEntry? dependencyEntry = null;

                    // A dependency with a version id is pinned to that exact version. One with
                    // only a project id gets the newest version through GetEntry. One with neither
                    // is skipped.
                    if (!string.IsNullOrEmpty(dep.VersionId))
                    {
                        var versionResponse = await HttpClient.GetAsync(ApiBase + "/version/" + dep.VersionId);
                        if (versionResponse.IsSuccessStatusCode)
                        {
                            var versionJson = await versionResponse.Content.ReadAsStringAsync();
                            var version = JsonConvert.DeserializeObject<ModrinthVersion>(versionJson);
                            if (version != null && !string.IsNullOrEmpty(version.Id))
                            {
                                // If the dependency has no project id, the version's project id is
                                // used as the project lookup key.
                                var projectResponse = await HttpClient.GetAsync(ApiBase + "/project/" + (dep.ProjectId ?? version.ProjectId));
                                if (projectResponse.IsSuccessStatusCode)
                                {
                                    var projectJson = await projectResponse.Content.ReadAsStringAsync();
                                    var project = JsonConvert.DeserializeObject<ModrinthProject>(projectJson);
                                    if (project != null)
                                    {
                                        dependencyEntry = new ModrinthEntry(project, version);
                                    }
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(dep.ProjectId))
                    {
                        dependencyEntry = await GetEntry(dep.ProjectId) as ModrinthEntry;
                    }

                    // A dependency that could not be resolved, for example because a request
                    // failed, is skipped, and the install continues.
                    if (dependencyEntry != null)
                    {
                        // Dependencies are installed depth-first before the entry itself and share
                        // its set and filters, so they are on disk before the entry that needs
                        // them.
                        var depResult = await InstallPluginWithDependencies(dependencyEntry, task, installingSet, filters);
                        if (!depResult.Status)
                        {
                            // Dependencies that were installed before the failure stay installed.
                            return ActionResult.FailureReason($"Failed to install dependency {dependencyEntry.Name}: {depResult.Reason}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The whole exception text, not just its message, goes into the reason.
                    return ActionResult.FailureReason($"Failed to install one or more dependencies: {ex}");
                }
            }

            // At this point the filters affect only the install directory, not which version is
            // installed.
            var installResult = await InstallPlugin(entry, task, filters, isDependency);
            if (!installResult.Status)
            {
                return installResult;
            }

            return ActionResult.Success;
        }


        /// <summary>
        /// Sends a GET to the download URL only to read the Content-Type media type. An error
        /// status or a missing header gives an empty string.
        /// </summary>
        private async Task<string> GetMimeTypeFromURI(string uri)
        {
            var httpResponse = await HttpClient.GetAsync(uri);

            if (!httpResponse.IsSuccessStatusCode)
            {
                return string.Empty;
            }

            return httpResponse.Content.Headers.ContentType?.MediaType ?? string.Empty;
        }

        /// <summary>
        /// Installs a plugin or mod directly, without handling dependencies.
        /// </summary>
        /// <param name="entry">The ModrinthEntry to install.</param>
        /// <param name="filters">The filters to apply to the install.</param>
        /// <param name="isDependency">Whether the entry is installed as a dependency, which raises its own install events.</param>
        /// <returns>An ActionResult indicating if the installation was successful, including an error message if needed.</returns>
        private async Task<ActionResult> InstallPlugin(ModrinthEntry entry, RunningTask task, Dictionary<string, string>? filters = null, bool isDependency = false)
        {
            // Only these media types count as direct downloads. A URL that answers with anything
            // else, or with an error status, is refused before any file is written.
            string[] acceptableContentTypes = ["application/zip", "application/x-zip-compressed", "application/octet-stream", "application/x-java-archive", "application/java-archive"];

            // The primary file's URL decides what is downloaded; an entry with no version or no
            // primary file fails here.
            var primaryFile = entry.VersionInfo?.PrimaryFile;
            var downloadUrl = primaryFile?.Url ?? string.Empty;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return ActionResult.FailureReason($"No download URL found for entry {entry.Name} - it may need to be installed manually.");
            }

            var contentType = await GetMimeTypeFromURI(downloadUrl);
            if (!acceptableContentTypes.Contains(contentType, StringComparer.OrdinalIgnoreCase))
            {
                return ActionResult.FailureReason($"Plugin is not available via direct download and must be installed manually.");
            }

            // This extension is used only when the file name has none. Zip types map to ".zip" and
            // every other accepted type to ".jar".
            var extension = contentType switch
            {
                "application/zip" or "application/x-zip-compressed" => ".zip",
                "application/octet-stream" or "application/x-java-archive" or "application/java-archive" => ".jar",
                _ => ".jar",
            };

            // The primary file's own name is preferred, then the last segment of the URL.
            var fileName = primaryFile?.FileName ?? Path.GetFileName(downloadUrl);
            var extractedExtension = Path.GetExtension(fileName);

            // With no usable extension, the name is rebuilt from the entry name: "My Plugin!"
            // becomes "My_Plugin_" plus the extension from the media type, for example
            // "My_Plugin_.jar".
            if (string.IsNullOrWhiteSpace(extractedExtension) || !extractedExtension.StartsWith('.'))
            {
                var safeName = pluginNameSanitizer().Replace(entry.Name, "_");
                extractedExtension = extension;
                fileName = $"{safeName}{extractedExtension}";
            }

            // The entry id plus a new GUID keeps concurrent or repeated downloads of the same
            // entry apart in the temp folder.
            var tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{extractedExtension}");

            // Progress is reported on the task. A false result means no usable file, and any
            // existing install is left as it was.
            var downloadResult = await Utilities.DownloadFileWithProgressAsync(downloadUrl, tempPath, task, false, UserAgent);

            if (!downloadResult)
            {
                return ActionResult.FailureReason($"Failed to download {entry.Name}");
            }

            // A dependency raises its own events here, after a successful download; the root's
            // events are raised by InstallEntryInternal.
            if (isDependency)
            {
                BeforeInstallEntry?.Invoke(entry, new EventArgs<IStoreEntry>(entry));
            }

            // An update replaces the files and the record of the installed version.
            if (FindInstalledItem(entry.Id) != null)
            {
                // Removal comes after the download, so a failed download leaves the old version
                // installed. A failure after this point leaves the entry removed.
                var removed = await DeleteEntry(entry.Id);
                if (!removed.Status)
                {
                    File.Delete(tempPath);
                    return removed;
                }
            }

            if (OperatingSystem.IsWindows())
            {
                // Marks the download as temporary on Windows; the jar branch clears this after the
                // move.
                File.SetAttributes(tempPath, FileAttributes.Temporary);
            }

            // Filters and the project's loaders take part in the directory choice here, while
            // DeleteEntry and SetEntryDisabled look only at the project type.
            var installDirName = GetInstallDirName(entry.Project.ProjectType, filters, entry.Project);
            var destinationRoot = Path.Combine(App.BaseDirectory, installDirName);
            var installedFiles = new List<string>();

            if (extractedExtension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(destinationRoot);

                try
                {
                    var extracted = new List<string>();
                    // Each extracted path is recorded under the install directory name, such as
                    // "plugins/config/x.yml", so DeleteEntry resolves it against the application
                    // root.
                    await Utilities.ExtractZipArchiveAsync(tempPath, destinationRoot, extractedFileFullPaths: extracted);

                    installedFiles.AddRange(extracted.Select(path => Path.Combine(installDirName, path)));
                }
                catch (Exception ex)
                {
                    File.Delete(tempPath);
                    // On failure the task is ended here, and the failure is also returned to the
                    // caller.
                    task?.End(TaskState.Failure, $"Failed to extract {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to extract {entry.Name}: {ex.Message}");
                }
            }
            else if (extractedExtension.Equals(".jar", StringComparison.OrdinalIgnoreCase))
            {
                var installDir = Path.GetFullPath(destinationRoot);
                var dest = Path.GetFullPath(Path.Combine(installDir, fileName));
                // The trailing separator stops a sibling such as "plugins2" from matching
                // "plugins". A file name like "../x.jar" resolves outside the install directory
                // and is refused.
                var installDirPrefix = Path.TrimEndingDirectorySeparator(installDir) + Path.DirectorySeparatorChar;

                if (!dest.StartsWith(installDirPrefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    File.Delete(tempPath);
                    task?.End(TaskState.Failure, $"Failed to install {entry.Name}: file {fileName} is not in the install directory.");
                    return ActionResult.FailureReason($"File {fileName} is not in the install directory.");
                }

                try
                {
                    Directory.CreateDirectory(installDir);

                    // overwrite replaces any existing file of the same name, including one that
                    // came from another entry.
                    File.Move(tempPath, dest, overwrite: true);
                    // The path is recorded with the directory name, so it contains a separator.
                    installedFiles.Add(Path.Combine(installDirName, fileName));

                    if (OperatingSystem.IsWindows())
                    {
                        File.SetAttributes(dest, FileAttributes.Normal);
                    }
                }
                catch (Exception ex)
                {
                    File.Delete(tempPath);
                    task?.End(TaskState.Failure, $"Failed to install {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to install {entry.Name}: {ex.Message}");
                }
            }
            else
            {
                // Any other extension, such as ".txt", is refused, and the temp file is removed.
                File.Delete(tempPath);
                task?.End(TaskState.Failure, $"Failed to install entry {entry.Name} - file extension ({extractedExtension}) is not a supported type.");
                return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {extractedExtension}");
            }

            // One record is written per install. StoreName is the class name, "ModrinthStore".
            var installEntry = new InstalledItem
            {
                EntryId = entry.Id,
                StoreName = nameof(ModrinthStore),
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = installedFiles
            };

            // The record is written only after the files are in place.
            datastore.Add(installEntry);

            // Deleting the temp file after a move is a no-op. After a zip extraction it removes
            // the downloaded archive.
            File.Delete(tempPath);

            if (isDependency)
            {
                AfterInstallEntry?.Invoke(entry, new EventArgs<IStoreEntry>(entry));
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Moves an installed entry's files between the active and disabled directories and stores
        /// the new Disabled flag. A call that matches the current flag changes nothing.
        /// </summary>
        public override Task SetEntryDisabled(string id, bool disabled)
        {
            var installEntry = FindInstalledItem(id);

            if (installEntry == null)
            {
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));
            }

            if (installEntry.Disabled == disabled)
            {
                return Task.FromResult(ActionResult.Success);
            }

            // Only the cache is consulted. If the entry is not cached, the project type is null
            // and "plugins" and "plugins.disabled" are used.
            var typedEntry = EntryCache.TryGetValue(id, out var cachedEntry) ? cachedEntry : null;

            var activeDirName = GetInstallDirName(typedEntry?.Project.ProjectType);
            var disabledDirName = GetDisabledInstallDirName(typedEntry?.Project.ProjectType) ?? DisabledPluginsDir;
            var activeDir = Path.Combine(App.BaseDirectory, activeDirName);
            var disabledDir = Path.Combine(App.BaseDirectory, disabledDirName);

            // The flag is set on the record before any file moves, and the record is saved at the
            // end.
            installEntry.Disabled = disabled;

            if (disabled)
            {
                if (!Directory.Exists(disabledDir))
                {
                    Directory.CreateDirectory(disabledDir);
                }

                var filesToMove = installEntry.EntryInstalledFiles ?? [];
                foreach (var relativePath in filesToMove)
                {
                    // Recorded paths are not rewritten after a move. A path that contains a
                    // separator still points at the original location, where enabling puts the
                    // file back.
                    var source = relativePath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0
                        ? Path.Combine(App.BaseDirectory, relativePath)
                        : Path.Combine(activeDir, relativePath);
                    // Files land directly in the disabled directory by file name, so
                    // "plugins/config/x.yml" becomes "plugins.disabled/x.yml".
                    var destination = Path.Combine(disabledDir, Path.GetFileName(source));

                    // Missing source files are skipped.
                    if (File.Exists(source))
                    {
                        File.Move(source, destination, overwrite: true);
                    }
                }
            }
            else
            {
                if (!Directory.Exists(activeDir))
                {
                    Directory.CreateDirectory(activeDir);
                }

                var filesToMove = installEntry.EntryInstalledFiles ?? [];
                foreach (var relativePath in filesToMove)
                {
                    var destination = relativePath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0
                        ? Path.Combine(App.BaseDirectory, relativePath)
                        : Path.Combine(activeDir, relativePath);
                    // The source is found by file name in the disabled directory, matching the
                    // flat layout used when disabling.
                    var source = Path.Combine(disabledDir, Path.GetFileName(destination));
                    // Recreates nested directories from zip installs before the file moves back.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                    if (File.Exists(source))
                    {
                        File.Move(source, destination, overwrite: true);
                    }
                }
            }

            // The record is saved even when some listed files were missing.
            datastore.Update(installEntry);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Works like GetEntry but asks the versions endpoint only for versions that match the
        /// filters. The result is neither cached nor given install info.
        /// </summary>
        private async Task<ModrinthEntry?> GetEntryWithFilters(string id, Dictionary<string, string>? filters)
        {
            var response = await HttpClient.GetAsync(ApiBase + "/project/" + id);
            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync();
            var project = JsonConvert.DeserializeObject<ModrinthProject>(content);

            if (project == null)
                return null;

            var queryParams = new List<string> { "include_changelog=false" };

            // Filter values are sent as one-element JSON arrays: "1.20.1" becomes ["1.20.1"],
            // escaped into game_versions=%5B%221.20.1%22%5D.
            if (filters?.TryGetValue("GameVersions", out var version) == true && !string.IsNullOrWhiteSpace(version))
            {
                var versionsJson = JsonConvert.SerializeObject(new[] { version });
                queryParams.Add($"game_versions={Uri.EscapeDataString(versionsJson)}");
            }

            if (filters?.TryGetValue("ModLoaders", out var loader) == true && !string.IsNullOrWhiteSpace(loader))
            {
                var loadersJson = JsonConvert.SerializeObject(new[] { loader });
                queryParams.Add($"loaders={Uri.EscapeDataString(loadersJson)}");
            }

            // The Type filter has no effect on which version is chosen.
            var versionsUrl = $"{ApiBase}/project/{id}/version?{string.Join("&", queryParams)}";

            var versionsResponse = await HttpClient.GetAsync(versionsUrl);
            if (!versionsResponse.IsSuccessStatusCode)
                return null;

            var versionsContent = await versionsResponse.Content.ReadAsStringAsync();
            var versions = JsonConvert.DeserializeObject<List<ModrinthVersion>>(versionsContent);

            if (versions == null || versions.Count == 0)
                return null;

            // Among the matching versions, the newest by DatePublished wins. No match returns
            // null, which InstallEntryWithFilters turns into an unfiltered lookup.
            return new ModrinthEntry(project, versions.OrderByDescending(v => v.DatePublished).FirstOrDefault());
        }

        /// <summary>
        /// Maps filters to search facet groups, one single-item group per set filter. Blank values
        /// are ignored, and the loader is matched as a category facet.
        /// </summary>
        private static List<List<string>> BuildSearchFacets(Dictionary<string, string>? filters, bool includeType = true)
        {
            var facetGroups = new List<List<string>>();

            if (filters == null || filters.Count == 0)
            {
                return facetGroups;
            }

            if (filters.TryGetValue("GameVersions", out var version) && !string.IsNullOrWhiteSpace(version))
            {
                facetGroups.Add(new List<string> { $"versions:{version}" });
            }

            if (filters.TryGetValue("ModLoaders", out var loader) && !string.IsNullOrWhiteSpace(loader))
            {
                facetGroups.Add(new List<string> { $"categories:{loader}" });
            }

            // includeType is false for category browsing, which adds its own project_type facet.
            if (filters.TryGetValue("Type", out var projectType) && !string.IsNullOrWhiteSpace(projectType) && includeType)
            {
                facetGroups.Add(new List<string> { $"project_type:{projectType}" });
            }

            return facetGroups;
        }

        public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0,
            int pageSize = 50)
        {
            return await SearchWithFilters(entryType, searchTerm, null, page, pageSize);
        }

        /// <summary>
        /// The search term is URL-escaped, and the filters, the Type filter included, are added as
        /// facets.
        /// </summary>
        public override async Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0,
            int pageSize = 50)
        {
            var url = $"{ApiBase}/search?query={Uri.EscapeDataString(searchTerm)}&limit={pageSize}&offset={page * pageSize}";

            var facetGroups = BuildSearchFacets(filters);
            if (facetGroups.Count > 0)
            {
                var facetsJson = JsonConvert.SerializeObject(facetGroups);
                url += $"&facets={Uri.EscapeDataString(facetsJson)}";
            }

            var response = await HttpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            var result = JsonConvert.DeserializeObject<ModrinthResult<ModrinthProject>>(responseContent);
            if (result == null || result.Hits == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var entries = await ConvertResultToEntries(result);

            return new PagedRecords<IStoreEntry>(result.Count, page, pageSize, entries);
        }

        /// <summary>
        /// Returns game version names newest first and caches them on success.
        /// </summary>
        public async Task<IEnumerable<string>> GetVersionOptions()
        {
            if (OptionsCache.TryGetValue("GameVersions", out var cachedVersions))
            {
                return cachedVersions;
            }

            try
            {
                var versionsResponse = await HttpClient.GetAsync(ApiBase + "/tag/game_version");
                if (versionsResponse.IsSuccessStatusCode)
                {
                    var versionsContent = await versionsResponse.Content.ReadAsStringAsync();
                    var versions = JsonConvert.DeserializeObject<ModrinthGameVersion[]>(versionsContent);

                    // If the body parses to null, a one-item "Error" list is built and cached like
                    // a real result.
                    var versionOptions = versions?.OrderByDescending(v => v.Date)
                        .Select(v => v.Version)
                        .ToList() ?? ["Error"];

                    OptionsCache.Add("GameVersions", versionOptions);

                    return versionOptions;
                }
            }
            catch (Exception)
            {
            }

            // Reached only after a failed status or an exception. cachedVersions is null here
            // because the cache lookup missed, so "Error" is returned without caching and the next
            // call tries again.
            return cachedVersions ?? ["Error"];
        }

        public async Task<IEnumerable<string>> GetLoaderOptions()
        {
            if (OptionsCache.TryGetValue("ModLoaders", out var cachedLoaders))
            {
                return cachedLoaders;
            }

            try
            {
                var loadersResponse = await HttpClient.GetAsync(ApiBase + "/tag/loader");
                if (loadersResponse.IsSuccessStatusCode)
                {
                    var loadersContent = await loadersResponse.Content.ReadAsStringAsync();
                    var loaders = JsonConvert.DeserializeObject<ModrinthLoaders[]>(loadersContent);

                    // Loader names are sorted alphabetically, and the same "Error" fallback as for
                    // game versions applies.
                    var loaderOptions = loaders?.OrderBy(v => v.Name)
                        .Select(v => v.Name)
                        .ToList() ?? ["Error"];

                    OptionsCache.Add("ModLoaders", loaderOptions);

                    return loaderOptions;
                }
            }
            catch (Exception)
            {
            }

            return cachedLoaders ?? ["Error"];
        }

        public async Task<IEnumerable<string>> GetProjectTypeOptions()
        {
            if (OptionsCache.TryGetValue("ProjectTypes", out var cachedProjectTypes))
            {
                return cachedProjectTypes;
            }
            try
            {
                var projectTypesResponse = await HttpClient.GetAsync(ApiBase + "/tag/project_type");
                if (projectTypesResponse.IsSuccessStatusCode)
                {
                    var projectTypesContent = await projectTypesResponse.Content.ReadAsStringAsync();
                    var projectTypes = JsonConvert.DeserializeObject<List<string>>(projectTypesContent);

                    // The endpoint returns plain strings; excluded types are removed and the rest
                    // are sorted.
                    var projectTypeOptions = projectTypes?.Where(v => !ExcludedProjectTypes.Contains(v))
                        .OrderBy(v => v)
                        .ToList() ?? ["Error"];

                    OptionsCache.Add("ProjectTypes", projectTypeOptions);

                    return projectTypeOptions;
                }
            }
            catch (Exception)
            {
            }

            return cachedProjectTypes ?? ["Error"];
        }

        public override IEnumerable<string> GetSupportedFilterKeys()
        {
            return SupportedFilterKeys;
        }

        public override async Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey)
        {
            // An unknown key yields an empty list.
            return filterKey switch
            {
                "GameVersions" => await GetVersionOptions(),
                "ModLoaders" => await GetLoaderOptions(),
                "Type" => await GetProjectTypeOptions(),
                _ => []
            };
        }


        /// <summary>
        /// Chooses "plugins" or "mods" in this order: a plugin loader in the ModLoaders filter,
        /// then any plugin loader among the project's loaders, then the project type. A "mod"
        /// project with loaders ["fabric"] goes to "mods" and with ["fabric","paper"] to "plugins";
        /// a null type goes to "plugins".
        /// </summary>
        private static string GetInstallDirName(string? projectType, Dictionary<string, string>? filters = null, ModrinthProject? project = null)
        {
            if (filters?.TryGetValue("ModLoaders", out var loader) == true &&
                !string.IsNullOrWhiteSpace(loader) &&
                IsPluginLoader(loader))
            {
                return PluginsDir;
            }

            if (project?.Loaders?.Count > 0)
            {
                var hasPluginLoader = project.Loaders.Any(IsPluginLoader);
                if (hasPluginLoader)
                {
                    return PluginsDir;
                }
            }

            // The comparison ignores case, so "Mod" also maps to "mods".
            return projectType?.ToLowerInvariant() == "mod" ? ModsDir : PluginsDir;
        }

        private static bool IsPluginLoader(string loader)
        {
            if (string.IsNullOrEmpty(loader)) return false;

            var pluginLoaders = new[] { "bukkit", "spigot", "paper", "purpur", "sponge", "folia", "velocity", "bungeecord", "waterfall" };
            // A case-insensitive substring match, so "Paper" and any name containing "paper" count
            // as plugin loaders.
            return pluginLoaders.Any(pl => loader.Contains(pl, StringComparison.OrdinalIgnoreCase));
        }

        private static string? GetDisabledInstallDirName(string? projectType)
        {
            // Follows the last rule of GetInstallDirName, without loaders or filters.
            return projectType?.ToLowerInvariant() == "mod" ? DisabledModsDir : DisabledPluginsDir;
        }

        /// <summary>
        /// Matches each character that is not an ASCII letter, digit, underscore or hyphen;
        /// InstallPlugin replaces each match with "_".
        /// </summary>
        [GeneratedRegex(@"[^a-zA-Z0-9_\-]")]
        private static partial Regex pluginNameSanitizer();
    }
}
