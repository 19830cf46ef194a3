/*
 * Checks how source and online settings load defaults, filter ids, save atomically and refuse an
 * empty source selection. The app root is a TestCatalog or a fresh folder. Every check works
 * through the settings files on disk and the sources form.
 */
using System.IO;
using System.Windows.Forms;
using Lanrilia.Online;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SourceSettingsEnableAllWhenMissingDropUnknownAndRepeatedIdsAndRefuseNone()
    {
        using (var catalog = new TestCatalog())
        {
            var sources = catalog.Sources();
            string path = Path.Combine(catalog.Root, "sources.json");
            // With no sources.json, every source is enabled, in the order CatalogSources gives
            // them.
            Assert.Equal(new[] { "fling", "fearless" }, SourceSettings.Load(catalog.Root, sources).EnabledIds);

            File.WriteAllText(path, "{\"EnabledIds\":[\"gone\",\"fearless\",\"fearless\"]}");
            // The unknown id is dropped and the repeated id is kept once, leaving one entry.
            Assert.Equal(new[] { "fearless" }, SourceSettings.Load(catalog.Root, sources).EnabledIds);

            File.WriteAllText(path, "{\"EnabledIds\":[\"gone\"]}");
            // When filtering leaves no source, Load throws instead of returning an empty list.
            Assert.Throws<InvalidDataException>(() => SourceSettings.Load(catalog.Root, sources));
        }
    }

    [Fact]
    public void MissingSettingsGiveStartupChecksAndNoCePath()
    {
        OnlineSettings settings = OnlineSettings.Load(TestPaths.NewFolder());
        Assert.True(settings.CheckOnStartup);
        Assert.Equal("", settings.CheatEnginePath);
    }

    [Fact]
    public void SaveJsonReplacesTheWholeFileAndLeavesNoTemporaryFile()
    {
        string folder = TestPaths.NewFolder(), path = Path.Combine(folder, "settings.json");
        // The old content has 4098 characters, more than the new JSON, so any leftover tail would
        // break the exact comparison.
        File.WriteAllText(path, new string(' ', 4096) + "{}");
        UiTools.SaveJson(path, new OnlineSettings { CheckOnStartup = false, CheatEnginePath = "" });
        Assert.Equal("{\"CheckOnStartup\":false,\"CheatEnginePath\":\"\"}", File.ReadAllText(path));
        // Only the target file remains, so no temporary file is left behind.
        Assert.Equal(new[] { path }, Directory.GetFiles(folder));
    }

    [Fact]
    public void SourcesFormRefusesToSaveWithNoSourceAndWritesNothing()
    {
        using (var catalog = new TestCatalog())
        {
            var sources = catalog.Sources();
            using (var form = new SourcesForm(catalog.Root, sources, SourceSettings.Load(catalog.Root, sources), OnlineSettings.Load(catalog.Root)))
            {
                form.Show();
                var choices = TestUi.Find<CheckedListBox>(form, c => true);
                for (int i = 0; i < choices.Items.Count; i++) choices.SetItemChecked(i, false);
                bool told = false;
                TestUi.WhileOpen(() => TestUi.Find<Button>(form, b => b.Text == "保存设置").PerformClick(), shown =>
                {
                    // The sources form is already open and is passed over, so the next form is the
                    // refusal box.
                    if (shown == form) return false;
                    told = shown.Text == "来源管理";
                    shown.Close();
                    return true;
                });
                Assert.True(told);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
            }
            // Neither file exists afterwards, because the save was refused before anything was
            // written.
            Assert.False(File.Exists(Path.Combine(catalog.Root, "sources.json")));
            Assert.False(File.Exists(Path.Combine(catalog.Root, "settings.json")));
        }
    }
}
