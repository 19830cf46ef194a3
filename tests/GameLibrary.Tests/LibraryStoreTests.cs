/*
 * Exercises LibraryStore on a library root holding library.json and a Trainers folder. It covers
 * importing local files and zips, installing from a catalogue source, checking for updates and
 * loading the manifest. Sources are TestCatalog's loopback ones, reached through the real Search.
 * Manifests are written directly with JavaScriptSerializer, so a test can start from any set of
 * entries. The failure tests check that the manifest and the Trainers folder are left as they
 * were, and that no .tmp file remains in the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Lanrilia.Online;
using Xunit;

public class LibraryStoreTests
{
    /// <summary>
    /// The date the store is expected to stamp. It is formatted with the invariant culture so the
    /// digits and separators match whatever culture the test runs under.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    [Fact]
    public void ImportExtractsZipIntoItsOwnFolder()
    {
        using (var catalog = new TestCatalog())
        {
            // The zip holds a readme, a CT and an EXE. The whole zip is extracted, and the EXE
            // becomes the entry's program.
            string zip = Zip(Path.Combine(TestPaths.NewFolder(), "pack.zip"), "readme.txt", "bin/Foo.ct", "bin/Foo.exe");
            var store = new LibraryStore(catalog.Root);
            store.Import(zip, "Foo/Bar");
            // A second import of the same title lands in "Foo_Bar (2)". The "/" becomes "_" in the
            // folder name only, and the title keeps it.
            store.Import(zip, "Foo/Bar");

            List<GameInfo> games = store.Load();
            Assert.Equal(Path.Combine("Trainers", "Foo_Bar", "bin", "Foo.exe"), games[0].RelativeExe);
            Assert.Equal(Path.Combine("Trainers", "Foo_Bar (2)", "bin", "Foo.exe"), games[1].RelativeExe);
            // Each entry's content is its own name, so reading "bin/Foo.exe" proves the right
            // entry was extracted to that path.
            Assert.Equal("bin/Foo.exe", File.ReadAllText(Path.Combine(catalog.Root, games[0].RelativeExe)));
            Assert.True(File.Exists(Path.Combine(catalog.Root, "Trainers", "Foo_Bar", "readme.txt")));
            Assert.Equal("Foo/Bar", games[0].Title);
            Assert.Equal("ZIP", games[0].ResourceKind);
            Assert.Equal(Today, games[0].AddedDate);
            Assert.Matches("^[0-9a-f]{64}$", games[0].Sha256);
            // A new entry has no image; RelativeImage is stored as "", not null.
            Assert.Equal("", games[0].RelativeImage);
        }
    }

    [Fact]
    public void InstallDownloadsFromSourceAndReplacesKeepingAddedDate()
    {
        using (var catalog = new TestCatalog())
        {
            byte[] content = Encoding.UTF8.GetBytes("trainer v2");
            ITrainerSource fling;
            CatalogItem item = Publish(catalog, content, null, out fling);
            var old = new GameInfo { Title = "Foo", RelativeExe = "Trainers/Foo/old.exe", AddedDate = "2020-01-02", SourceId = "fling" };
            WriteManifest(catalog.Root, old);
            var store = new LibraryStore(catalog.Root);

            // Passing old replaces it. The single entry keeps AddedDate 2020-01-02 and takes its
            // version, download count and hash from the catalogue item and file.
            GameInfo installed = store.Install(fling, item, item.Files[0], old, null, CancellationToken.None);
            GameInfo listed = store.Load().Single();
            Assert.Equal(installed.RelativeExe, listed.RelativeExe);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(catalog.Root, listed.RelativeExe)));
            Assert.Equal("2020-01-02", listed.AddedDate);
            Assert.Equal(Today, listed.SnapshotDate);
            Assert.Equal("fling", listed.SourceId);
            Assert.Equal("EXE", listed.ResourceKind);
            Assert.Equal("v2", listed.Version);
            Assert.Equal(345, listed.Downloads);
            Assert.Equal(item.Files[0].Sha256, listed.Sha256);

            // Passing null as the existing entry adds a second entry, dated today.
            GameInfo added = store.Install(fling, item, item.Files[0], null, null, CancellationToken.None);
            Assert.Equal(2, store.Load().Count);
            Assert.Equal(Today, added.AddedDate);
            Assert.Empty(Directory.GetFiles(catalog.Root, "*.tmp"));
        }
    }

    [Fact]
    public void CheckUpdatesComparesEachGameWithItsOwnSource()
    {
        using (var catalog = new TestCatalog())
        {
            // The catalogue holds Foo at v3 and Bar at v1 with a new page.
            catalog.AddItem("fling", new CatalogItem { Title = "Foo 修改器", Subtitle = "Foo", Version = "v3", Page = "p/foo" });
            catalog.AddItem("fling", new CatalogItem { Title = "Bar Trainer", Subtitle = "Bar", Version = "v1", Updated = "2024-01-01", Page = "p/bar-new" });
            // A source whose server is gone, so its search fails.
            var down = new TestCatalog();
            ITrainerSource fearless = down.Sources().First(s => s.Id == "fearless");
            down.Dispose();
            // Only the three games with a SourceId that names a source get checked. "FLING" still
            // finds the fling source, while Local, with no source, and Other, with an unknown
            // source, are skipped.
            WriteManifest(catalog.Root,
                new GameInfo { Title = "Foo", Subtitle = "Foo", Version = "v2", Page = "p/foo", SourceId = "FLING", RelativeExe = "a.exe" },
                new GameInfo { Title = "Bar", Subtitle = "Bar", Version = "v1", Updated = "2024-01-01", Page = "p/bar-old", SourceId = "fling", RelativeExe = "b.exe" },
                new GameInfo { Title = "Baz", SourceId = "fearless", RelativeExe = "c.ct" },
                new GameInfo { Title = "Local", RelativeExe = "d.exe" },
                new GameInfo { Title = "Other", SourceId = "gone", RelativeExe = "e.exe" });
            var providers = new List<ITrainerSource> { catalog.Sources().First(s => s.Id == "fling"), fearless };
            var store = new LibraryStore(catalog.Root);
            var log = new Log();

            List<UpdateCandidate> result = store.CheckUpdates(store.Load(), providers, CancellationToken.None, log);
            Assert.Equal(new[] { "Foo", "Bar", "Baz" }, result.Select(c => c.Game.Title));
            Assert.True(result[0].HasUpdate);
            Assert.Equal("v3", result[0].Latest.Version);
            // Bar has the same version and date as the catalogue item, so it has no update. Latest
            // still carries the catalogue's newer page.
            Assert.False(result[1].HasUpdate);
            Assert.Equal("p/bar-new", result[1].Latest.Page);
            Assert.NotNull(result[2].Error);
            // Progress counts only the checked games, so the last message reads 3/3.
            Assert.Equal("正在检查 3/3：Baz", log.Messages.Last());
            List<GameInfo> games = store.Load();
            Assert.All(games.Take(3), g => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d$", g.LastChecked));
            Assert.All(games.Skip(3), g => Assert.Null(g.LastChecked));

            // A token that is already cancelled throws before any game is checked.
            Assert.Throws<OperationCanceledException>(() => store.CheckUpdates(games, providers, new CancellationToken(true), null));
        }
    }

    [Fact]
    public void ImportRefusesUnsafeZipZipWithoutProgramAndUnknownExtension()
    {
        string root = NewRoot();
        string folder = TestPaths.NewFolder();
        var store = new LibraryStore(root);
        string escape = Zip(Path.Combine(folder, "escape.zip"), "ok.exe", "../evil.exe");
        string empty = Zip(Path.Combine(folder, "empty.zip"), "readme.txt");
        string text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, "notes");

        // An entry path leading out of the extraction folder refuses the whole zip, so ok.exe is
        // not kept either. The message names the bad entry.
        Assert.Contains("../evil.exe", Assert.Throws<InvalidDataException>(() => store.Import(escape, "A")).Message);
        // A zip with no EXE or CT file is refused, as is a plain file with any other extension.
        Assert.Contains("EXE 或 CT", Assert.Throws<InvalidDataException>(() => store.Import(empty, "B")).Message);
        Assert.Throws<InvalidDataException>(() => store.Import(text, "C"));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(root, "library.json")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Trainers")));
    }

    [Fact]
    public void RefusedCommitLeavesManifestAndRemovesCopiedFiles()
    {
        string root = NewRoot();
        string exe = Path.Combine(TestPaths.NewFolder(), "Foo.exe");
        File.WriteAllText(exe, "trainer");
        // A BeforeCommit callback that returns false makes Import throw and delete the files it
        // had already copied.
        var store = new LibraryStore(root) { BeforeCommit = () => false };

        Assert.Throws<InvalidOperationException>(() => store.Import(exe, "Foo"));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(root, "library.json")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Trainers")));
    }

    [Fact]
    public void LoadRejectsMissingOrInvalidManifest()
    {
        string root = TestPaths.NewFolder();
        string path = Path.Combine(root, "library.json");
        var store = new LibraryStore(root);

        // A missing manifest throws FileNotFoundException. Bad JSON, or an entry without
        // RelativeExe, throws InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => store.Load());
        File.WriteAllText(path, "{not json");
        Assert.Throws<InvalidDataException>(() => store.Load());
        File.WriteAllText(path, "[{\"Title\":\"Foo\"}]");
        Assert.Throws<InvalidDataException>(() => store.Load());
        File.WriteAllText(path, "[{\"Title\":\"Foo\",\"RelativeExe\":\"a.exe\"}]");
        Assert.Equal("", store.Load().Single().RelativeImage);
    }

    [Fact]
    public void InstallRefusesDownloadWithWrongSha256()
    {
        using (var catalog = new TestCatalog())
        {
            ITrainerSource fling;
            // Publishes a hash that differs from the content's, so Install must refuse the
            // download.
            CatalogItem item = Publish(catalog, Encoding.UTF8.GetBytes("tampered"), new string('0', 64), out fling);
            var store = new LibraryStore(catalog.Root);

            Assert.Throws<InvalidDataException>(() => store.Install(fling, item, item.Files[0], null, null, CancellationToken.None));
            Assert.Equal("[]", File.ReadAllText(Path.Combine(catalog.Root, "library.json")));
            // The refused install does not even create the Trainers folder.
            Assert.False(Directory.Exists(Path.Combine(catalog.Root, "Trainers")));
            Assert.Empty(Directory.GetFiles(catalog.Root, "*.tmp"));
        }
    }

    /// <summary>Publishes "Foo" with one EXE on the stand-in's fling source and finds it through the real search.</summary>
    private static CatalogItem Publish(TestCatalog catalog, byte[] content, string sha, out ITrainerSource fling)
    {
        CatalogFile file = catalog.AddFile("fling", "Foo Trainer.exe", "EXE", content);
        // A null sha keeps the hash that AddFile gave the file.
        if (sha != null) file.Sha256 = sha;
        catalog.AddItem("fling", new CatalogItem { Title = "Foo", Version = "v2", Page = "p/foo", Downloads = 345, Files = new List<CatalogFile> { file } });
        fling = catalog.Sources().First(s => s.Id == "fling");
        // Going through Search gives back the item with its file's full download URL.
        return fling.Search("Foo", 1, CancellationToken.None).Items.Single();
    }

    private static string NewRoot()
    {
        string root = TestPaths.NewFolder();
        // Starts each failure test from an empty manifest and an empty Trainers folder, which the
        // tests then compare against.
        File.WriteAllText(Path.Combine(root, "library.json"), "[]");
        Directory.CreateDirectory(Path.Combine(root, "Trainers"));
        return root;
    }

    private static void WriteManifest(string root, params GameInfo[] games)
    {
        File.WriteAllText(Path.Combine(root, "library.json"), new JavaScriptSerializer().Serialize(games));
    }

    /// <summary>Writes a zip whose entries hold their own names.</summary>
    private static string Zip(string path, params string[] entries)
    {
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string name in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        return path;
    }

    private sealed class Log : IProgress<DownloadProgress>
    {
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Keeps the messages in the order they were reported, so a test can check the last one.
        /// </summary>
        public void Report(DownloadProgress value) { Messages.Add(value.Message); }
    }
}
