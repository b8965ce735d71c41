// The host's part: creates the ModuleShared stand-in services over the server folder given as the
// first argument, creates PluginMain and runs the commands typed on standard input against its store.
using ModuleShared;
using StorePlugin;

const string Commands = "commands: stores | categories | browse <categoryId> [<type>] [page=N] [Key=value...] | search <term> [page=N] [Key=value...]"
    + " | filters | entry <id> | install <id> [Key=value...] | uninstall <id> | disable <id> | enable <id> | quit";

// The first argument names the server folder, else the current directory. It is made absolute so
// the printed path is complete, and it is created if missing; CreateDirectory does nothing when
// the folder already exists.
var serverDir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Directory.CreateDirectory(serverDir);
var plugin = new PluginMain(new ApplicationWrapper(serverDir), new RunningTasksManager(), new InMemoryDataStore());
// Every command below works on the first store only; PrintStores alone walks all of them.
var store = plugin.Stores[0];
// An empty marker instance, passed wherever a store call needs an entry type.
var entryType = new PluginEntryType();

void PrintStores()
{
    foreach (var s in plugin.Stores)
    {
        // Each capability is paired with its label, so the lines below print only the labels whose
        // flag is true.
        var can = new[] { ("install", s.CanInstall), ("uninstall", s.CanUninstall), ("update", s.CanUpdate), ("enable/disable", s.CanEnableDisable) };
        Console.WriteLine($"{s.Name}: {s.Description}");
        Console.WriteLine($"  can: {string.Join(", ", can.Where(c => c.Item2).Select(c => c.Item1))}{(s.Unavailable ? " (unavailable)" : "")}");
    }
}

void PrintEntry(IStoreEntry e) => Console.WriteLine($"{e.Id}  {e.Name}  {e.Version}  {(e.IsInstalled ? "installed" : "not installed")}");

void PrintPage(PagedRecords<IStoreEntry> page)
{
    Console.WriteLine($"total {page.Total}, page {page.Page}");
    foreach (var e in page.Records)
    {
        PrintEntry(e);
    }
}

async Task PrintResult(Task result)
{
    // Awaiting first lets the pattern below read Result. SetEntryDisabled returns a plain Task, so
    // it always prints ok once it completes.
    await result;
    Console.WriteLine(result is Task<ActionResult> { Result: { Status: false } r } ? "failed: " + r.Reason : "ok");
}

Console.WriteLine($"Server folder: {serverDir}");
PrintStores();
Console.WriteLine(Commands);

string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    // Key=value words are the store's filters, except page=N; the other words are the arguments.
    var filters = words.Skip(1).Where(w => w.Contains('=')).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
    // page=N is taken out so that it is not passed as a filter; without it, the first page, 0, is
    // asked for. For example, "browse utility plugin page=1 GameVersions=1.21" gives filters
    // {GameVersions: 1.21}, page 1 and rest [utility, plugin].
    var page = filters.Remove("page", out var pageText) ? int.Parse(pageText) : 0;
    var rest = words.Skip(1).Where(w => !w.Contains('=')).ToArray();
    // The first plain word is the id or category id, or empty. The commands that need one check
    // rest.Length first and otherwise fall to the default branch, which prints the command list.
    var id = rest.FirstOrDefault() ?? "";

    switch (words[0])
    {
        case "stores":
            PrintStores();
            break;
        case "categories":
            foreach (var c in await store.GetCategories(entryType))
            {
                Console.WriteLine($"{c.Id}  [{c.Type}]  {c.Name} - {c.Description}");
            }
            break;
        case "browse" when rest.Length > 0:
            // The optional second plain word is the category type; it is empty when left out.
            PrintPage(await store.GetEntriesForCategoryWithFilters(entryType, id, rest.ElementAtOrDefault(1) ?? "", filters, page));
            break;
        case "search":
            PrintPage(await store.SearchWithFilters(entryType, string.Join(' ', rest), filters, page));
            break;
        case "filters":
            foreach (var key in store.GetSupportedFilterKeys())
            {
                Console.WriteLine($"{key}: {string.Join(", ", await store.GetAvailableFilterValues(key))}");
            }
            break;
        case "entry" when rest.Length > 0:
            if (await store.GetEntry(id) is { } entry)
            {
                PrintEntry(entry);
            }
            else
            {
                Console.WriteLine($"no entry {id}");
            }
            break;
        case "install" when rest.Length > 0:
            // The returned task may still be Running; waiting for Ended makes the printed state
            // and message final.
            var task = await store.InstallEntryWithFilters(id, filters);
            await task.Ended;
            Console.WriteLine($"{task.Title} {task.State} {task.Message}");
            break;
        case "uninstall" when rest.Length > 0:
            await PrintResult(store.DeleteEntry(id));
            break;
        // The when clause covers both patterns, so enable or disable without an id also falls to
        // the default branch.
        case "disable" or "enable" when rest.Length > 0:
            await PrintResult(store.SetEntryDisabled(id, words[0] == "disable"));
            break;
        default:
            Console.WriteLine(Commands);
            break;
    }
}

internal class PluginEntryType : IStoreEntryType
{
}
