/*
 * Runs every store job as the host would, through PluginMain. It checks the results, the files
 * under a temporary server folder and the InstalledItem records in an in-memory datastore. xUnit
 * builds a new instance for each test, so each test gets its own folder and datastore, removed in
 * Dispose, while one StubApiFixture instance is shared by the whole class. NewStore builds another
 * store over the same folder and datastore to play the host after a restart. Install waits for the
 * job's Ended task so that the checks see its finished state.
 */
using ModuleShared;

namespace StorePlugin.Tests;

/// <summary>Each job of the store, through PluginMain as the host uses it, over a fresh server folder.</summary>
public sealed class StoreJobTests : IClassFixture<StubApiFixture>, IDisposable
{
    private static readonly IStoreEntryType EntryType = new PluginEntryType();
    private readonly StubApiFixture _api;
    private readonly string _dir = Directory.CreateTempSubdirectory("store-test").FullName;
    private readonly InMemoryDataStore _data = new();
    private readonly StoreBase _store;

    public StoreJobTests(StubApiFixture api)
    {
        _api = api;
        _store = NewStore();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    // A store as the host creates it after a restart: same folder and datastore, empty caches.
    private StoreBase NewStore() => new PluginMain(new ApplicationWrapper(_dir), new RunningTasksManager(), _data).Stores[0];

    private async Task<RunningTask> Install(string id, Dictionary<string, string>? filters = null)
    {
        var task = await _store.InstallEntryWithFilters(id, filters ?? []);
        await task.Ended;
        return task;
    }

    private bool Has(string path) => File.Exists(Path.Combine(_dir, path));

    private List<InstalledItem> Records => _data.Query<InstalledItem>().ToList();

    private static string[] Ids(PagedRecords<IStoreEntry> page) => page.Records.Select(e => e.Id).ToArray();

    [Fact]
    public async Task Categories_AreMetaThenModCategoriesAsModAndPlugin_OrMetaAloneWhileApiIsDown()
    {
        var categories = await _store.GetCategories(EntryType);

        // Meta categories have an empty type, so they appear as "__POPULAR__/". Each other
        // category appears once per type it is listed for, and economy appears only as plugin.
        Assert.Equal(["__POPULAR__/", "__INSTALLED__/", "adventure/mod", "adventure/plugin", "economy/plugin", "utility/mod", "utility/plugin"],
            categories.Select(c => $"{c.Id}/{c.Type}"));

        // A fresh store, so that its answer cannot come from a cache filled by the first call.
        var store = NewStore();
        await _api.StopAsync();
        try
        {
            Assert.Equal(["__POPULAR__", "__INSTALLED__"], (await store.GetCategories(EntryType)).Select(c => c.Id));
        }
        finally
        {
            // Restarted in finally so that the other tests sharing the fixture still have an API
            // when the assertion fails.
            await _api.StartAsync();
        }

        // The same store must reach the API again once it is back, so its failed fetch is expected
        // not to stick.
        Assert.Equal(categories.Count(), (await store.GetCategories(EntryType)).Count());
    }

    [Fact]
    public async Task Browse_PopularKeepsDownloadOrderAndPages_AndCategoryOfType()
    {
        // A cached entry comes back before the others are fetched: it must not jump the order.
        await _store.GetEntry("LbVault1");

        // The defaults are page 0 and size 50, so all seven entries come back in download order.
        var popular = await _store.GetEntriesForCategory(EntryType, "__POPULAR__");
        // Page 1 of size 2 skips two entries and takes the third and fourth, while Total still
        // counts all seven.
        var second = await _store.GetEntriesForCategory(EntryType, "__POPULAR__", "", page: 1, pageSize: 2);

        Assert.Equal(["LbCore01", "PpPlg001", "FbMod001", "HtOnly01", "ZpPack01", "LbVault1", "NoVer001"], Ids(popular));
        Assert.Equal(["FbMod001", "HtOnly01"], Ids(second));
        Assert.Equal(7, second.Total);
        Assert.Equal(["LbCore01"], Ids(await _store.GetEntriesForCategory(EntryType, "utility", "plugin")));
    }

    [Fact]
    public async Task Browse_InstalledTakesPageAndSize_AndMarksEntriesInstalledAfterRestart()
    {
        await Install("FbMod001");
        await Install("LbCore01");

        // Page 1 of size 1 is the second install record, LbCore01. Asking a new store shows that
        // the installed flag comes from the datastore.
        var page = await NewStore().GetEntriesForCategory(EntryType, "__INSTALLED__", "", page: 1, pageSize: 1);

        Assert.Equal(2, page.Total);
        var entry = Assert.Single(page.Records);
        Assert.Equal("LbCore01", entry.Id);
        Assert.True(entry.IsInstalled);
    }

    [Fact]
    public async Task Search_ByTermAndByFilters_WithTotal()
    {
        var byTerm = await _store.Search(EntryType, "lib");
        // The three filters combine: only entries matching every one of them remain.
        var byFilters = await _store.SearchWithFilters(EntryType, "", new() { ["GameVersions"] = "1.21", ["ModLoaders"] = "spigot", ["Type"] = "plugin" });

        Assert.Equal(["LbCore01", "LbVault1"], Ids(byTerm));
        Assert.Equal(2, byTerm.Total);
        Assert.Equal(["LbCore01"], Ids(byFilters));
        Assert.Equal(1, byFilters.Total);
    }

    [Fact]
    public async Task Entry_HasNewestVersion_AndUnknownOrVersionlessIsNull()
    {
        var entry = await _store.GetEntry("FbMod001");

        Assert.Equal(("Trail Map", "1.1.0", false), (entry!.Name, entry.Version, entry.IsInstalled));
        Assert.Null(await _store.GetEntry("nope"));
        // A project without any version counts as unknown rather than as an entry with an empty
        // version.
        Assert.Null(await _store.GetEntry("NoVer001"));
    }

    [Fact]
    public async Task Install_PutsFilesWhereTypeLoadersOrFilterSay_AndExtractsZip()
    {
        // Entries first seen in a listing are routed as when fetched alone.
        await _store.GetEntriesForCategory(EntryType, "__POPULAR__");
        Assert.Equal(TaskState.Success, (await Install("FbMod001")).State);
        await Install("ZpPack01");

        Assert.True(Has("mods/trail-map-1.1.0.jar"));
        // Only the version's primary file is installed; the sources jar stays out.
        Assert.False(Has("mods/trail-map-1.1.0-sources.jar"));
        // The record's paths are relative to the server folder.
        Assert.Equal([Path.Combine("plugins", "WorldTools.jar"), Path.Combine("plugins", "WorldTools", "config.yml")],
            Records.Single(r => r.EntryId == "ZpPack01").EntryInstalledFiles!);
        Assert.True(Has("plugins/WorldTools/config.yml"));

        // No fabric version matches "paper": the latest is taken, into the folder the filter names.
        await _store.DeleteEntry("FbMod001");
        await Install("FbMod001", new() { ["ModLoaders"] = "paper" });
        Assert.True(Has("plugins/trail-map-1.1.0.jar"));
    }

    [Fact]
    public async Task Install_RequiredDependenciesFirst_ByProjectOrVersionId_SkippingInstalledOnes()
    {
        await Install("LbCore01");
        // The installed dependency's record is kept, so the check below can show it is neither
        // replaced nor duplicated.
        var coreRecord = Records.Single();

        var task = await Install("PpPlg001");

        Assert.Equal(TaskState.Success, task.State);
        // Records appear in the order they are added, so the dependencies are expected to be
        // recorded before the entry that needs them.
        Assert.Equal(["LbCore01", "LbVault1", "PpPlg001"], Records.Select(r => r.EntryId));
        Assert.Same(coreRecord, Records[0]);
        Assert.True(Has("plugins/vault-lib-3.0.0.jar"));
        Assert.True(Has("plugins/shop-keeper-2.0.0.jar"));
    }

    [Fact]
    public async Task Install_FailsForHtmlOnlyFileAndUnknownId()
    {
        var manual = await Install("HtOnly01");
        var unknown = await Install("nope");

        Assert.Equal(TaskState.Failure, manual.State);
        Assert.Contains("installed manually", manual.Message);
        Assert.Equal(TaskState.Failure, unknown.State);
        // A failed install leaves no record behind.
        Assert.Empty(Records);
    }

    [Fact]
    public async Task Install_WithFiltersTakesMatchingVersion_AndInstallingAgainUpdates()
    {
        await Install("FbMod001", new() { ["GameVersions"] = "1.20.1" });
        Assert.Equal("1.0.0", Records.Single().InstalledVersion);
        Assert.True(Has("mods/trail-map-1.0.0.jar"));

        // Installing an installed entry again without filters updates it to the newest version:
        // the record stays single and the old file is removed.
        var update = await Install("FbMod001");

        Assert.Equal(TaskState.Success, update.State);
        Assert.Equal("1.1.0", Records.Single().InstalledVersion);
        Assert.True(Has("mods/trail-map-1.1.0.jar"));
        Assert.False(Has("mods/trail-map-1.0.0.jar"));
    }

    [Fact]
    public async Task Uninstall_RemovesFilesAndRecord_AndFailsWhenNotInstalled()
    {
        await Install("ZpPack01");

        Assert.True((await _store.DeleteEntry("ZpPack01")).Status);
        Assert.False(Has("plugins/WorldTools.jar") || Has("plugins/WorldTools/config.yml"));
        Assert.Empty(Records);
        // Once the record is gone, deleting again reports failure instead of succeeding quietly.
        Assert.False((await _store.DeleteEntry("ZpPack01")).Status);
    }

    [Fact]
    public async Task Disable_MovesFilesToDisabledFolder_AndEnableBringsThemBack()
    {
        await Install("LbCore01");

        await _store.SetEntryDisabled("LbCore01", true);
        Assert.True(Records.Single().Disabled);
        // Disabled files move to a sibling folder named after the original with .disabled added.
        Assert.True(Has("plugins.disabled/core-lib-1.0.0.jar"));
        Assert.False(Has("plugins/core-lib-1.0.0.jar"));

        await _store.SetEntryDisabled("LbCore01", false);
        Assert.False(Records.Single().Disabled);
        Assert.True(Has("plugins/core-lib-1.0.0.jar"));
        Assert.False(Has("plugins.disabled/core-lib-1.0.0.jar"));
    }

    [Fact]
    public async Task Filters_GameVersionsNewestFirst_LoadersByName_TypesWithoutExcluded()
    {
        Assert.Equal(["GameVersions", "ModLoaders", "Type"], _store.GetSupportedFilterKeys());
        Assert.Equal(["1.21", "1.20.1", "1.19.4"], await _store.GetAvailableFilterValues("GameVersions"));
        Assert.Equal(["fabric", "forge", "paper", "spigot"], await _store.GetAvailableFilterValues("ModLoaders"));
        Assert.Equal(["mod", "plugin"], await _store.GetAvailableFilterValues("Type"));
    }

    private sealed class PluginEntryType : IStoreEntryType
    {
    }
}
