// Stand-in for the Modrinth API v2: a small web app, bound to loopback, that answers every request
// of the store plug-in by computing it from a JSON data file (its first argument, else the
// modrinth-data.json shipped beside it). ../../../shared/modrinth-api.md describes both.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

StubApi.Create(args).Run();

public static class StubApi
{
    /// <summary>Builds the app; args are the data file's path, if any, then ASP.NET's own options such as --urls.</summary>
    public static WebApplication Create(string[] args)
    {
        var hasPath = args.Length > 0 && !args[0].StartsWith('-');
        var data = JsonNode.Parse(File.ReadAllText(hasPath ? args[0] : Path.Combine(AppContext.BaseDirectory, "modrinth-data.json")))!;
        var builder = WebApplication.CreateBuilder(hasPath ? args[1..] : args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        IEnumerable<JsonNode> Items(string name) => data[name]!.AsArray()!;
        JsonNode? Project(string id) => Items("projects").FirstOrDefault(p => (string?)p["id"] == id || (string?)p["slug"] == id);

        // File urls that begin with "/" are served here, so they get this stub's own address.
        JsonNode WithHost(JsonNode version, HttpRequest request)
        {
            var copy = version.DeepClone();
            foreach (var file in copy["files"]!.AsArray())
            {
                var url = (string)file!["url"]!;
                file["url"] = url.StartsWith('/') ? $"{request.Scheme}://{request.Host}{url}" : url;
            }
            return copy;
        }

        app.MapGet("/tag/category", () => data["categories"]);
        app.MapGet("/tag/loader", () => data["loaders"]);
        app.MapGet("/tag/game_version", () => data["game_versions"]);
        app.MapGet("/tag/project_type", () => data["project_types"]);

        app.MapGet("/search", (string? query, string? facets, string? index, int? offset, int? limit) =>
        {
            // Facet strings inside a group are ORed, the groups are ANDed.
            var groups = facets == null ? [] : JsonSerializer.Deserialize<string[][]>(facets)!;
            var hits = Items("projects")
                .Where(p => string.IsNullOrEmpty(query) || ((string)p["title"]! + "\n" + (string?)p["description"]).Contains(query, StringComparison.OrdinalIgnoreCase))
                .Where(p => groups.All(group => group.Any(facet => HasFacet(p, facet))));
            // Only index=downloads reorders the hits; any other index keeps the data file's order.
            // Modrinth also ranks by relevance, its default, and by follows, newest and updated.
            if (index == "downloads")
            {
                hits = hits.OrderByDescending(p => (long)p["downloads"]!);
            }

            var all = hits.ToList();
            return Results.Json(new
            {
                hits = all.Skip(offset ?? 0).Take(limit ?? 10).Select(p => new
                {
                    project_id = (string?)p["id"],
                    project_type = (string?)p["project_type"],
                    slug = (string?)p["slug"],
                    title = (string?)p["title"],
                    description = (string?)p["description"],
                    categories = SearchCategories(p),
                    versions = Values(p, "game_versions"),
                    downloads = (long?)p["downloads"],
                }),
                offset = offset ?? 0,
                limit = limit ?? 10,
                total_hits = all.Count,
            });
        });

        app.MapGet("/project/{id}", (string id) => Project(id) is { } project ? Results.Json(project) : Results.NotFound());

        app.MapGet("/project/{id}/version", (HttpRequest request, string id, string? loaders, string? game_versions) =>
        {
            if (Project(id) is not { } project)
            {
                return Results.NotFound();
            }

            // A version is kept when it lists any of the values of each filter given.
            bool AnyOf(JsonNode version, string name, string? filter) =>
                filter == null || JsonSerializer.Deserialize<string[]>(filter)!.Intersect(Values(version, name)).Any();
            return Results.Json(Items("versions")
                .Where(v => (string?)v["project_id"] == (string?)project["id"] && AnyOf(v, "loaders", loaders) && AnyOf(v, "game_versions", game_versions))
                .Select(v => WithHost(v, request)));
        });

        app.MapGet("/version/{id}", (HttpRequest request, string id) =>
            Items("versions").FirstOrDefault(v => (string?)v["id"] == id) is { } version ? Results.Json(WithHost(version, request)) : Results.NotFound());

        app.MapGet("/{**path}", (HttpRequest request) =>
        {
            var file = Items("versions").SelectMany(v => v["files"]!.AsArray()).FirstOrDefault(f => (string?)f!["url"] == request.Path.Value);
            if (file == null)
            {
                return Results.NotFound();
            }

            var name = (string)file["filename"]!;
            switch (Path.GetExtension(name))
            {
                case ".jar":
                    // Modrinth serves real files from its CDN. Here a .jar holds just its file
                    // name as UTF-8 text, and a .zip holds one entry per listed path, each
                    // containing its own path.
                    return Results.Bytes(Encoding.UTF8.GetBytes(name), "application/java-archive");
                case ".zip":
                    var stream = new MemoryStream();
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                    {
                        foreach (var path in Values(file, "entries"))
                        {
                            using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                            writer.Write(path);
                        }
                    }
                    return Results.Bytes(stream.ToArray(), "application/zip");
                default:
                    return Results.Text($"<html><body>Download {name} from its author's site.</body></html>", "text/html");
            }
        });

        return app;
    }

    private static IEnumerable<string> Values(JsonNode node, string name) => node[name]?.AsArray().Select(v => (string)v!) ?? [];

    // In search, a project's loaders count as categories.
    private static IEnumerable<string> SearchCategories(JsonNode project) => Values(project, "categories").Concat(Values(project, "loaders"));

    private static bool HasFacet(JsonNode project, string facet)
    {
        var parts = facet.Split(':', 2);
        var value = parts[1];
        return parts[0] switch
        {
            "categories" => SearchCategories(project).Contains(value),
            "versions" => Values(project, "game_versions").Contains(value),
            "project_type" => (string?)project["project_type"] == value,
            _ => false,
        };
    }
}
