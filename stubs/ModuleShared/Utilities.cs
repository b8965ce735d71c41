// Stand-in for the host application's shared utilities: the two that the store plug-in calls.
using System.IO.Compression;

namespace ModuleShared
{
    public static class Utilities
    {
        private static readonly HttpClient Client = new();

        /// <summary>Downloads url to path, sending userAgent. True on success; false on an HTTP error unless throwOnError.</summary>
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask task, bool throwOnError, string userAgent)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(userAgent);
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                if (throwOnError)
                {
                    response.EnsureSuccessStatusCode();
                }
                return false;
            }

            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file);
            return true;
        }

        /// <summary>Extracts the archive into destination and lists the extracted files' paths relative to it.</summary>
        public static Task ExtractZipArchiveAsync(string archive, string destination, List<string> extractedFileFullPaths)
        {
            using var zip = ZipFile.OpenRead(archive);
            zip.ExtractToDirectory(destination, overwriteFiles: true);
            extractedFileFullPaths.AddRange(zip.Entries
                .Where(e => e.Name.Length > 0)
                .Select(e => e.FullName.Replace('/', Path.DirectorySeparatorChar)));
            return Task.CompletedTask;
        }
    }
}
