/*
 * Defines what stores and the host exchange: entry and category interfaces, an immutable category
 * class, a page of records with its overall total, and InstalledItem, the datastore's record of
 * one install. IStoreEntryType and IStoreFilterProvider have no members and serve only as markers.
 */
using System;
using System.Collections.Generic;

namespace StorePlugin
{
    public interface IStoreEntry
    {
        string Id { get; }
        string Name { get; }
        string Version { get; }
        /// <summary>
        /// Settable so that a store can mark an entry from its install records after building it.
        /// </summary>
        bool IsInstalled { get; set; }
    }

    public interface IStoreCategory
    {
        string Name { get; }
        string Id { get; }
        string Type { get; }
        string IconName { get; }
        string ImageUrl { get; }
        string SvgIcon { get; }
        string Description { get; }
    }

    /// <summary>The kind of entries that the host asks a store for.</summary>
    public interface IStoreEntryType
    {
    }

    /// <summary>Marks a store whose listings, searches and installs take filters.</summary>
    public interface IStoreFilterProvider
    {
    }

    public class StoreCategoryVM : IStoreCategory
    {
        public StoreCategoryVM(string name, string id, string type, string iconName, string imageUrl, string svgIcon, string description)
        {
            Name = name;
            Id = id;
            Type = type;
            IconName = iconName;
            ImageUrl = imageUrl;
            SvgIcon = svgIcon;
            Description = description;
        }

        public string Name { get; }
        public string Id { get; }
        public string Type { get; }
        public string IconName { get; }
        public string ImageUrl { get; }
        public string SvgIcon { get; }
        public string Description { get; }
    }

    public class PagedRecords<T>
    {
        /// <summary>
        /// Total counts every matching record across all pages; Records holds only the ones on this
        /// page.
        /// </summary>
        public PagedRecords(int total, int page, int pageSize, IReadOnlyList<T> records)
        {
            Total = total;
            Page = page;
            PageSize = pageSize;
            Records = records;
        }

        /// <summary>
        /// Each read builds a new empty page whose total, page and page size are all 0.
        /// </summary>
        public static PagedRecords<T> Empty => new(0, 0, 0, []);

        public int Total { get; }
        public int Page { get; }
        public int PageSize { get; }
        public IReadOnlyList<T> Records { get; }
    }

    /// <summary>The datastore's record of an installed entry.</summary>
    public class InstalledItem
    {
        public string EntryId { get; set; } = "";
        /// <summary>
        /// Compared with the store's runtime class name when StoreBase picks its records.
        /// </summary>
        public string StoreName { get; set; } = "";
        public DateTime InstalledOn { get; set; }
        public string InstalledVersion { get; set; } = "";
        /// <summary>
        /// The paths are relative to the server folder, as the tests expect; for example,
        /// plugins/WorldTools.jar.
        /// </summary>
        public List<string>? EntryInstalledFiles { get; set; }
        public bool Disabled { get; set; }
    }
}
