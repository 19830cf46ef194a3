/*
 * Searches and downloads through the real catalogue sources, created by TestCatalog.Sources,
 * against items and files served on loopback. These tests pin down search, paging and errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrilia.Online;
using Xunit;

public class CatalogSourceTests
{
    [Fact]
    public void SearchFiltersPagesAndAnswersTheEmptyCheck()
    {
        using (var catalog = new TestCatalog())
        {
            CatalogFile file = catalog.AddFile("fling", "Hollow Knight Trainer.zip", "ZIP", new byte[] { 1, 2, 3 });
            catalog.AddItem("fling", new CatalogItem { Title = "Hollow Knight", Summary = "+12 项", Files = new System.Collections.Generic.List<CatalogFile> { file } });
            // Eleven items whose subtitles contain "Elden" make two pages of ten; only Hollow
            // Knight matches the first query.
            for (int i = 0; i < 11; i++)
                catalog.AddItem("fling", new CatalogItem { Title = "Game " + i, Subtitle = "Elden 第 " + i + " 版" });
            ITrainerSource fling = catalog.Sources().Single(s => s.Id == "fling");

            // A query in mixed letter case still finds "Hollow Knight".
            CatalogSearchResult knight = fling.Search("hollow KNIGHT", 1, CancellationToken.None);
            Assert.Equal("Hollow Knight", knight.Items.Single().Title);
            Assert.False(knight.HasMore);
            // The file's plain name comes back as a full URL with its spaces escaped as %20.
            Assert.Equal(catalog.Server.BaseUrl + "fling/files/Hollow%20Knight%20Trainer.zip", knight.Items[0].Files.Single().Url);
            Assert.Equal(file.Sha256, knight.Items[0].Files[0].Sha256);

            CatalogSearchResult first = fling.Search("elden", 1, CancellationToken.None);
            CatalogSearchResult second = fling.Search("elden", 2, CancellationToken.None);
            Assert.True(first.HasMore);
            Assert.Equal(10, first.Items.Count);
            Assert.False(second.HasMore);
            // Page 2 holds only the eleventh match, and its notice counts all 11.
            Assert.Equal("Game 10", second.Items.Single().Title);
            Assert.Contains("11", second.Notice);

            // An empty query matches every item: 1 + 11 = 12 in total, ten of them on page 1.
            CatalogSearchResult all = fling.Search("", 1, CancellationToken.None);
            Assert.Equal(10, all.Items.Count);
            Assert.Contains("12", all.Notice);
        }
    }

    [Fact]
    public void NonOkStatusThrowsWithTheStatus()
    {
        using (var catalog = new TestCatalog())
        {
            // "fearless" has no items.json on the stand-in, so its search answers 404.
            ITrainerSource fearless = catalog.Sources().Single(s => s.Id == "fearless");
            Exception error = Assert.ThrowsAny<Exception>(() => fearless.Search("", 1, CancellationToken.None));
            Assert.Contains("404", error.Message);
        }
    }

    [Fact]
    public void MissingSourcesFileGivesNoSources()
    {
        string root = TestPaths.NewFolder();
        // A root without a sources file gives an empty list rather than an error.
        try { Assert.Empty(CatalogSources.Create(root)); }
        finally { Directory.Delete(root, true); }
    }
}
