using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Lanrilia.Online;

/// <summary>
/// The local library: library.json in the root plus the files under Trainers. Import and
/// CheckUpdates run on worker tasks, so nothing here touches the UI, and every write goes through
/// Commit, which rereads the manifest so a change made meanwhile by another window is kept.
/// </summary>
internal sealed class LibraryStore
{
    private readonly string root;
    private readonly string manifest;
    /// <summary>
    /// Serialises commits and folder creation between the worker tasks of the hub and its child
    /// windows, so two writes never read the same manifest or claim the same folder.
    /// </summary>
    private readonly object gate = new object();

    public LibraryStore(string root)
    {
        this.root = root;
        manifest = Path.Combine(root, "library.json");
    }

    /// <summary>
    /// Asked by every commit just before saving; false refuses the write (the hub returns false
    /// once it is closing or the licence is no longer valid).
    /// </summary>
    public Func<bool> BeforeCommit { get; set; }

    /// <summary>
    /// Throws FileNotFoundException when the manifest is missing and InvalidDataException when it
    /// cannot be read or an entry lacks Title or RelativeExe; Main turns these into its messages.
    /// </summary>
    public List<GameInfo> Load()
    {
        if (!File.Exists(manifest)) throw new FileNotFoundException("清单缺失。", manifest);
        List<GameInfo> games;
        try
        {
            games = new JavaScriptSerializer().Deserialize<List<GameInfo>>(File.ReadAllText(manifest));
        }
        catch (Exception exception)
        {
            // The serializer reports bad JSON and bad field values with several exception types.
            throw new InvalidDataException("清单无效：" + exception.Message, exception);
        }
        if (games == null || games.Any(g => g == null || string.IsNullOrWhiteSpace(g.Title) || string.IsNullOrWhiteSpace(g.RelativeExe)))
        {
            throw new InvalidDataException("清单无效：条目缺少标题或文件路径。");
        }
        // RefreshCards combines RelativeImage with a path, which a null would break.
        foreach (GameInfo game in games) game.RelativeImage = game.RelativeImage ?? "";
        return games;
    }

    /// <summary>
    /// Copies an .exe or .ct, or checks and extracts a .zip, into a new folder under Trainers and
    /// adds its entry. Other extensions throw InvalidDataException.
    /// </summary>
    public void Import(string path, string title)
    {
        string kind = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        var entry = new GameInfo
        {
            Title = title, ResourceKind = kind, AddedDate = Today(), Sha256 = Sha256(path), RelativeImage = ""
        };
        string folder;
        entry.RelativeExe = Place(path, Path.GetFileName(path), kind, title, out folder);
        Commit(games => games.Add(entry), folder);
    }

    /// <summary>
    /// Downloads into a temporary file under the root, checks its Sha256 when the catalogue gives
    /// one, then installs it as Import does. With replacing, the entry at replacing's RelativeExe
    /// is replaced and keeps its AddedDate; when that entry is gone the new one is added.
    /// </summary>
    public GameInfo Install(ITrainerSource source, CatalogItem item, CatalogFile file, GameInfo replacing, IProgress<DownloadProgress> progress, CancellationToken token)
    {
        string temporary = Path.Combine(root, "download-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            source.Download(file, temporary, progress, token);
            string sha = Sha256(temporary);
            if (!string.IsNullOrEmpty(file.Sha256) && !string.Equals(sha, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("下载文件的 SHA-256 与来源不一致，未入库。");
            }
            var entry = new GameInfo
            {
                Title = item.Title, Subtitle = item.Subtitle, Summary = item.Summary, Category = item.Category,
                Version = item.Version, Updated = item.Updated, Author = item.Author, Page = item.Page,
                Notes = item.Notes, Options = item.Options, Downloads = item.Downloads,
                RequiresExtraComponent = item.RequiresExtraComponent, SourceId = source.Id,
                ResourceKind = file.Kind, SnapshotDate = Today(), LastChecked = Now(), AddedDate = Today(),
                Sha256 = sha, RelativeImage = ""
            };
            string folder;
            entry.RelativeExe = Place(temporary, file.Name, file.Kind.ToUpperInvariant(), item.Title, out folder);
            Commit(games =>
            {
                int index = replacing == null ? -1 : games.FindIndex(g => g.RelativeExe == replacing.RelativeExe);
                if (index < 0)
                {
                    games.Add(entry);
                    return;
                }
                entry.AddedDate = games[index].AddedDate;
                games[index] = entry;
            }, folder);
            return entry;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Searches each game's own source (enabled providers only; local imports have no SourceId)
    /// and compares the matching item. A failing source only marks its candidate; cancellation
    /// throws. The checked entries get LastChecked in one commit.
    /// </summary>
    public List<UpdateCandidate> CheckUpdates(List<GameInfo> games, List<ITrainerSource> providers, CancellationToken token, IProgress<DownloadProgress> progress)
    {
        var checkedGames = games.Where(g => providers.Any(p => string.Equals(p.Id, g.SourceId, StringComparison.OrdinalIgnoreCase))).ToList();
        var candidates = new List<UpdateCandidate>();
        for (int i = 0; i < checkedGames.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            GameInfo game = checkedGames[i];
            ITrainerSource source = providers.First(p => string.Equals(p.Id, game.SourceId, StringComparison.OrdinalIgnoreCase));
            if (progress != null) progress.Report(new DownloadProgress { Message = "正在检查 " + (i + 1) + "/" + checkedGames.Count + "：" + game.Title });
            var candidate = new UpdateCandidate { Game = game };
            try
            {
                string query = string.IsNullOrWhiteSpace(game.Subtitle) ? game.Title : game.Subtitle;
                List<CatalogItem> items = source.Search(query, 1, token).Items ?? new List<CatalogItem>();
                string name = GameDisplay.MatchName(game.Title);
                candidate.Latest = items.FirstOrDefault(item => !string.IsNullOrEmpty(game.Page) && item.Page == game.Page)
                    ?? items.FirstOrDefault(item => name.Length > 0 && GameDisplay.MatchName(item.Title) == name);
                candidate.HasUpdate = candidate.Latest != null
                    && ((candidate.Latest.Version ?? "") != (game.Version ?? "") || (candidate.Latest.Updated ?? "") != (game.Updated ?? ""));
            }
            catch (Exception exception)
            {
                // A cancelled request may surface as a network error and a timeout as a
                // cancellation, so the token alone decides whether the whole check stops.
                token.ThrowIfCancellationRequested();
                candidate.Error = exception.Message;
            }
            candidates.Add(candidate);
        }
        if (checkedGames.Count > 0)
        {
            string now = Now();
            var checkedExes = new HashSet<string>(checkedGames.Select(g => g.RelativeExe));
            Commit(list => { foreach (GameInfo game in list.Where(g => checkedExes.Contains(g.RelativeExe))) game.LastChecked = now; }, null);
        }
        return candidates;
    }

    /// <summary>
    /// The single write path: rereads the manifest, applies change, asks BeforeCommit and saves.
    /// When anything fails, including a refusal, the folder this call filled (if any) is removed
    /// so no unlisted files stay behind.
    /// </summary>
    private void Commit(Action<List<GameInfo>> change, string copiedFolder)
    {
        lock (gate)
        {
            try
            {
                List<GameInfo> games = Load();
                change(games);
                if (BeforeCommit != null && !BeforeCommit())
                {
                    throw new InvalidOperationException("工具库正在关闭或授权已失效，本次更改未保存。");
                }
                UiTools.SaveJson(manifest, games);
            }
            catch
            {
                if (copiedFolder != null && Directory.Exists(copiedFolder)) Directory.Delete(copiedFolder, true);
                throw;
            }
        }
    }

    /// <summary>
    /// Puts file into a new folder Trainers/&lt;title&gt; and returns the program's path relative to
    /// the root. A zip must keep every entry inside that folder and hold an .exe or .ct; its first
    /// .exe, else its first .ct, becomes the program. On failure the new folder is removed.
    /// </summary>
    private string Place(string file, string fileName, string kind, string title, out string folder)
    {
        if (kind != "EXE" && kind != "CT" && kind != "ZIP")
        {
            throw new InvalidDataException("不支持的文件类型：" + kind + "，只能导入 EXE、CT 或 ZIP。");
        }
        string folderName = Clean(title);
        lock (gate)
        {
            for (int n = 2; Directory.Exists(Path.Combine(root, "Trainers", folderName)); n++) folderName = Clean(title) + " (" + n + ")";
            folder = Path.Combine(root, "Trainers", folderName);
            Directory.CreateDirectory(folder);
        }
        try
        {
            string program = Clean(fileName);
            if (kind == "ZIP")
            {
                program = CheckZip(file, folder);
                ZipFile.ExtractToDirectory(file, folder);
            }
            else
            {
                File.Copy(file, Path.Combine(folder, program));
            }
            return Path.Combine("Trainers", folderName, program.Replace('/', Path.DirectorySeparatorChar));
        }
        catch
        {
            Directory.Delete(folder, true);
            throw;
        }
    }

    /// <summary>Returns the entry name of the zip's program, throwing InvalidDataException for an unsafe or program-less archive.</summary>
    private static string CheckZip(string file, string folder)
    {
        string inside = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(file))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (!Path.GetFullPath(Path.Combine(folder, entry.FullName)).StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("压缩包条目会解压到工具目录之外：" + entry.FullName);
                }
            }
            string program = archive.Entries.Select(e => e.FullName).FirstOrDefault(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.Select(e => e.FullName).FirstOrDefault(n => n.EndsWith(".ct", StringComparison.OrdinalIgnoreCase));
            if (program == null) throw new InvalidDataException("压缩包内没有 EXE 或 CT 文件。");
            return program;
        }
    }

    /// <summary>Replaces the characters a file name cannot hold.</summary>
    private static string Clean(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }

    private static string Today()
    {
        return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string Now()
    {
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
