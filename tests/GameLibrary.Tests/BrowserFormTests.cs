/*
 * Drives the online and update browser windows only through their controls, finding them by
 * AccessibleName or button text, against a TestCatalog served on loopback. Each test shows the
 * form, clicks with PerformClick and then polls with TestUi.Wait until the background work shows
 * up in the status label or the list. Only after that does it check the library store on disk and
 * count how often the reload callback ran. The licence callback given to the form decides whether
 * a download may start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Lanrilia.Online;
using Xunit;

public class BrowserFormTests
{
    [Fact]
    public void OnlineBrowserInstallsTheChosenFileOnlyWithALicence()
    {
        using (var catalog = new TestCatalog())
        {
            CatalogFile good = catalog.AddFile("fling", "Foo.exe", "EXE", new byte[] { 1, 2, 3 });
            CatalogFile bad = catalog.AddFile("fling", "Broken.exe", "EXE", new byte[] { 4, 5 });
            // Gives Broken.exe a recorded hash that differs from its content's, so downloading it
            // fails the hash check.
            bad.Sha256 = new string('0', 64);
            catalog.AddItem("fling", new CatalogItem { Title = "Foo Broken", Version = "v1", Files = new List<CatalogFile> { bad } });
            catalog.AddItem("fling", new CatalogItem { Title = "Foo Game", Version = "v1", Page = "https://example.com/foo", Files = new List<CatalogFile> { good } });
            var store = new LibraryStore(catalog.Root);
            bool licensed = false;
            int asked = 0, reloads = 0;
            // The counters record each licence question and each library reload. The final null
            // means no name is searched when the form is shown.
            using (var form = new OnlineBrowserForm(catalog.Sources(), store, () => { asked++; return licensed; }, () => reloads++, null))
            {
                form.Show();
                // The search box is the only editable TextBox on the form.
                TestUi.Find<TextBox>(form, t => !t.ReadOnly).Text = "Foo";
                Button("搜索", form).PerformClick();
                ListView results = TestUi.Find<ListView>(form, l => l.AccessibleName == "搜索结果");
                // Both items contain "Foo", so the list must reach two rows before the test goes
                // on.
                TestUi.Wait(() => results.Items.Count == 2);
                Label status = TestUi.Find<Label>(form, l => l.AccessibleName == "状态");
                Button download = Button("下载入库", form);

                // Refused licence: nothing starts.
                Choose(form, results, "Foo Game");
                download.PerformClick();
                // Pumps messages for 300 ms so that any download started by mistake would have
                // time to show. The assertions then see one licence question and an empty store.
                TestUi.Pump(300);
                Assert.Equal(1, asked);
                Assert.Empty(store.Load());

                // A failed download ends as a message in the window and installs nothing.
                licensed = true;
                Choose(form, results, "Foo Broken");
                download.PerformClick();
                TestUi.Wait(() => status.Text.StartsWith("下载失败"));
                // After a failure the download button is enabled again, so the next download in
                // this test can start.
                Assert.True(download.Enabled);
                Assert.Empty(store.Load());

                Choose(form, results, "Foo Game");
                download.PerformClick();
                TestUi.Wait(() => status.Text.StartsWith("已入库"));
                GameInfo entry = store.Load().Single();
                Assert.Equal("Foo Game", entry.Title);
                Assert.Equal("fling", entry.SourceId);
                Assert.StartsWith("Trainers", entry.RelativeExe);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(catalog.Root, entry.RelativeExe)));
                // Only the successful install reloads the library; the refused and failed attempts
                // did not.
                Assert.Equal(1, reloads);
            }
        }
    }

    [Fact]
    public void OnlineBrowserOpenedForAGameSearchesItsNameWhenShown()
    {
        using (var catalog = new TestCatalog())
        {
            catalog.AddItem("fling", new CatalogItem { Title = "Foo Game", Files = new List<CatalogFile>() });
            catalog.AddItem("fling", new CatalogItem { Title = "Bar Game", Files = new List<CatalogFile>() });
            var fling = catalog.Sources().Where(s => s.Id == "fling").ToList();
            // Passing "Foo" as the last argument searches that name as soon as the form is shown.
            using (var form = new OnlineBrowserForm(fling, new LibraryStore(catalog.Root), () => true, () => { }, "Foo"))
            {
                form.Show();
                ListView results = TestUi.Find<ListView>(form, l => l.AccessibleName == "搜索结果");
                TestUi.Wait(() => results.Items.Count > 0);
                // Bar Game is missing from the results, which shows the search used the given name
                // rather than listing everything.
                Assert.Equal("Foo Game", results.Items.Cast<ListViewItem>().Single().Text);
                Assert.False(TestUi.Find<ComboBox>(form, c => true).Visible);
            }
        }
    }

    [Fact]
    public void UpdateBrowserReplacesTheEntryWithTheNewVersion()
    {
        using (var catalog = new TestCatalog())
        {
            CatalogFile old = catalog.AddFile("fling", "Foo-1.exe", "EXE", new byte[] { 1 });
            // Install is handed this file directly, not through a search, so the test sets its Url
            // to the full server address that a search result would otherwise carry.
            old.Url = catalog.Server.BaseUrl + "fling/files/Foo-1.exe";
            CatalogFile fresh = catalog.AddFile("fling", "Foo-2.exe", "EXE", new byte[] { 2, 2 });
            catalog.AddItem("fling", new CatalogItem { Title = "Foo Game", Version = "v2", Page = "https://example.com/foo", Files = new List<CatalogFile> { fresh } });
            List<ITrainerSource> sources = catalog.Sources();
            var store = new LibraryStore(catalog.Root);
            // Installs v1 under the same Page as the catalogue's v2 item, so that CheckUpdates
            // reports it as having an update.
            store.Install(sources[0], new CatalogItem { Title = "Foo Game", Version = "v1", Page = "https://example.com/foo" }, old, null, null, CancellationToken.None);
            List<UpdateCandidate> candidates = store.CheckUpdates(store.Load(), sources, CancellationToken.None, null);
            int reloads = 0;
            using (var form = new UpdateBrowserForm(candidates, sources, store, () => true, () => reloads++))
            {
                form.Show();
                ListView list = TestUi.Find<ListView>(form, l => l.AccessibleName == "更新结果");
                // The sixth column holds each row's update status.
                Assert.Equal("有更新", list.Items[0].SubItems[5].Text);
                Choose(form, list, "Foo Game");
                Button("下载更新", form).PerformClick();
                Label status = TestUi.Find<Label>(form, l => l.AccessibleName == "状态");
                TestUi.Wait(() => status.Text.StartsWith("已更新"));
                GameInfo entry = store.Load().Single();
                Assert.Equal("v2", entry.Version);
                Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(Path.Combine(catalog.Root, entry.RelativeExe)));
                Assert.Equal("已更新", list.Items[0].SubItems[5].Text);
                Assert.Equal(1, reloads);
            }
        }
    }

    /// <summary>Selects the row titled title in list, then the first file of its details.</summary>
    private static void Choose(Form form, ListView list, string title)
    {
        list.Items.Cast<ListViewItem>().Single(i => i.Text == title).Selected = true;
        // Gives the selection time to fill the "文件" list before that list's first file is chosen.
        TestUi.Pump(50);
        TestUi.Find<ListView>(form, l => l.AccessibleName == "文件").Items[0].Selected = true;
    }

    private static Button Button(string text, Form form)
    {
        return TestUi.Find<Button>(form, b => b.Text == text);
    }
}
