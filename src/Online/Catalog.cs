/*
 * Carries data between a trainer source and the library. A source's Search returns one page of
 * CatalogItems, each listing CatalogFiles, whose Url and Sha256 are then used to download and
 * check a file. Download reports its steps as DownloadProgress messages. An update check pairs
 * each installed GameInfo with the newest catalogue item found for it as an UpdateCandidate.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lanrilia.Online
{
    /// <summary>
    /// A public source of trainers or scripts: searched page by page, its files downloaded on demand.
    /// </summary>
    internal interface ITrainerSource
    {
        string Id { get; }
        string Name { get; }
        string HomePage { get; }
        /// <summary>
        /// Pages count from 1. The tests expect a search to throw when the source answers with a
        /// non-OK status, with the status, such as 404, in the message.
        /// </summary>
        CatalogSearchResult Search(string query, int page, CancellationToken token);
        void Download(CatalogFile file, string destination, IProgress<DownloadProgress> progress, CancellationToken token);
    }

    internal sealed class CatalogSearchResult
    {
        public List<CatalogItem> Items { get; set; }
        public string Notice { get; set; }
        /// <summary>
        /// True while results remain past this page. With ten items a page, 11 matches give true on
        /// page 1 and false on page 2.
        /// </summary>
        public bool HasMore { get; set; }
    }

    internal sealed class CatalogItem
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Summary { get; set; }
        public string Category { get; set; }
        public string Version { get; set; }
        public string Updated { get; set; }
        public string Author { get; set; }
        public string Page { get; set; }
        public string Notes { get; set; }
        public int Options { get; set; }
        public long Downloads { get; set; }
        public bool RequiresExtraComponent { get; set; }
        public List<CatalogFile> Files { get; set; }
    }

    internal sealed class CatalogFile
    {
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>"CT", "EXE" or "ZIP", as UiTools.Kind reads it.</summary>
        public string Kind { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Hex SHA-256 of the file's bytes. The tests expect Install to refuse a download whose
        /// bytes hash to anything else.
        /// </summary>
        public string Sha256 { get; set; }
    }

    internal sealed class DownloadProgress
    {
        public string Message { get; set; }
    }

    internal sealed class UpdateCandidate
    {
        public GameInfo Game { get; set; }
        public CatalogItem Latest { get; set; }
        /// <summary>
        /// True when the source holds a newer version. When that source's search failed, Error
        /// holds the message instead.
        /// </summary>
        public bool HasUpdate { get; set; }
        public string Error { get; set; }
    }
}
