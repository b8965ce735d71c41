/*
 * Maps Modrinth JSON onto classes through Newtonsoft.Json attributes, and wraps a project with its
 * chosen version as a store entry. ModrinthProject reads both shapes a project can arrive in:
 * private write-only properties carrying JsonProperty take the alternative names and pass their
 * values on to the public ones. ModrinthVersion picks its primary file, and ModrinthResult holds
 * one page of search hits with their total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace StorePlugin.Stores
{
    /// <summary>A Modrinth project with the version that the store offers of it.</summary>
    internal class ModrinthEntry : IStoreEntry
    {
        public ModrinthEntry(ModrinthProject project, ModrinthVersion? version)
        {
            Project = project;
            VersionInfo = version;
        }

        public ModrinthProject Project { get; }
        public ModrinthVersion? VersionInfo { get; }
        public string Id => Project.ProjectId;
        public string Name => Project.Title;
        /// <summary>
        /// An entry without a version reports an empty version string.
        /// </summary>
        public string Version => VersionInfo?.VersionNumber ?? "";
        public bool IsInstalled { get; set; }
    }

    /// <summary>A project, read from a search hit or from the project itself.</summary>
    internal class ModrinthProject
    {
        [JsonProperty("project_id")]
        public string ProjectId { get; set; } = "";

        // A project names its id "id", a search hit "project_id".
        [JsonProperty("id")]
        private string Id
        {
            // Writes through to ProjectId, so whichever of id and project_id comes last in the
            // JSON wins.
            set => ProjectId = value;
        }

        [JsonProperty("project_type")]
        public string ProjectType { get; set; } = "";

        [JsonProperty("loaders")]
        public List<string>? Loaders { get; set; }

        // A search hit has no "loaders": its loaders are listed among its "categories".
        [JsonProperty("categories")]
        private List<string>? Categories
        {
            // If loaders is read first, categories is ignored. If categories comes first, it fills
            // Loaders until a later loaders property overwrites it.
            set => Loaders ??= value;
        }

        [JsonProperty("title")]
        public string Title { get; set; } = "";
    }

    internal class ModrinthVersion
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("project_id")]
        public string ProjectId { get; set; } = "";

        [JsonProperty("version_number")]
        public string VersionNumber { get; set; } = "";

        [JsonProperty("date_published")]
        public DateTime DatePublished { get; set; }

        [JsonProperty("dependencies")]
        public List<ModrinthDependency>? Dependencies { get; set; }

        [JsonProperty("files")]
        public List<ModrinthFile>? Files { get; set; }

        /// <summary>
        /// Prefers the file flagged primary, else the first file, and gives null when there are no
        /// files. With files [sources, main (primary)], it gives main.
        /// </summary>
        public ModrinthFile? PrimaryFile => Files?.FirstOrDefault(f => f.Primary) ?? Files?.FirstOrDefault();
    }

    internal class ModrinthDependency
    {
        [JsonProperty("project_id")]
        public string? ProjectId { get; set; }

        [JsonProperty("version_id")]
        public string? VersionId { get; set; }

        [JsonProperty("dependency_type")]
        public string DependencyType { get; set; } = "";
    }

    internal class ModrinthFile
    {
        [JsonProperty("url")]
        public string Url { get; set; } = "";

        [JsonProperty("filename")]
        public string? FileName { get; set; }

        [JsonProperty("primary")]
        public bool Primary { get; set; }
    }

    internal class ModrinthResult<T>
    {
        [JsonProperty("hits")]
        public List<T> Hits { get; set; } = new();

        /// <summary>
        /// The total across all pages, not the number of Hits.
        /// </summary>
        [JsonProperty("total_hits")]
        public int Count { get; set; }
    }

    internal class ModrinthCategory
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("project_type")]
        public string ProjectType { get; set; } = "";

        [JsonProperty("icon")]
        public string Icon { get; set; } = "";
    }

    internal class ModrinthGameVersion
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("date")]
        public DateTime Date { get; set; }
    }

    internal class ModrinthLoaders
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
    }
}
