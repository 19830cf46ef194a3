/*
 * Drives the app's forms without a user through TestUi, covering startup refusal, source
 * management, CE confirmation and the support contact line. Each test builds its own folders or
 * catalog and shows a real form. It finds controls by type or caption text, clicks them, and then
 * asserts on DialogResult and on what reached disk. Message boxes are caught through
 * TestUi.WhileOpen, whose callback closes a box and returns true once it has handled it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lanrilia.Online;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void MainRefusesToStartWhileTheKeyIsThePlaceholder()
    {
        string shown = null;
        // Main is static and non-public, so it is reached by reflection and invoked with a null
        // target and no arguments.
        MethodInfo main = typeof(HubForm).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        TestUi.WhileOpen(() => main.Invoke(null, null), form =>
        {
            // Mono draws a message box's text itself and keeps it in this field.
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            // Returning false passes over forms that lack the field, so only a message box is read
            // and closed.
            if (text == null) return false;
            // Caption and body are joined with a bar so that one assertion checks both.
            shown = form.Text + "|" + text.GetValue(form);
            form.Close();
            return true;
        });
        Assert.Equal("引路修改器|授权服务尚未配置，请使用已配置正式服务的发行版本。", shown);
        // Once the box is dismissed, no HubForm may be among the open forms, so Main must stop
        // rather than show the hub.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is HubForm);
    }

    [Fact]
    public void SourcesFormChecksTheSelectedSourceAndSavesBothSettings()
    {
        using (var catalog = new TestCatalog())
        {
            // One item in the first source gives the reachability check a known count of 1 to
            // report.
            catalog.AddItem("fling", new CatalogItem { Title = "Foo Game" });
            var sources = catalog.Sources();
            var sourceSettings = SourceSettings.Load(catalog.Root, sources);
            var settings = OnlineSettings.Load(catalog.Root);
            using (var form = new SourcesForm(catalog.Root, sources, sourceSettings, settings))
            {
                form.Show();
                var choices = TestUi.Find<CheckedListBox>(form, c => true);
                // Selection is what the check button acts on. Checked state is separate and stays
                // as loaded.
                choices.SelectedIndex = 0;
                TestUi.Find<Button>(form, b => b.Text == "检查选中来源").PerformClick();
                // The check completes later than the click, so the test waits for any status label
                // before asserting its full text.
                TestUi.Wait(() => TestUi.Find<Label>(form, l => l.Text.StartsWith("可访问")) != null);
                Assert.NotNull(TestUi.Find<Label>(form, l => l.Text.StartsWith("可访问 · 返回 1 条")));

                // Unchecking the second source and the startup box changes both settings before
                // the save.
                choices.SetItemChecked(1, false);
                TestUi.Find<CheckBox>(form, c => true).Checked = false;
                TestUi.Find<Button>(form, b => b.Text == "保存设置").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            Assert.Equal(new[] { "fling" }, SourceSettings.Load(catalog.Root, sources).EnabledIds);
            Assert.False(OnlineSettings.Load(catalog.Root).CheckOnStartup);
            // The SourceSettings instance passed to the form is updated in memory as well as on
            // disk.
            Assert.Equal(new[] { "fling" }, sourceSettings.EnabledIds);
        }
    }

    [Fact]
    public void CeSetupFindsTheCurrentProgramConfirmsItAndRefusesItOnceRemoved()
    {
        // An empty file with this name is enough for the form to accept it, so only its existence
        // matters here.
        string program = Path.Combine(TestPaths.NewFolder(), "cheatengine-x86_64.exe");
        File.WriteAllText(program, "");
        using (var form = new CeSetupForm(program))
        {
            form.Show();
            Button use = TestUi.Find<Button>(form, b => b.Text == "确认使用 CE");
            // The confirm button is enabled only after the form finds the program, which may
            // happen after Show returns, hence the wait.
            TestUi.Wait(() => use.Enabled);
            use.PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(program, form.SelectedPath);
        }
        using (var form = new CeSetupForm(program))
        {
            form.Show();
            Button use = TestUi.Find<Button>(form, b => b.Text == "确认使用 CE");
            TestUi.Wait(() => use.Enabled);
            // Deleting after the button is already enabled shows that the click checks the file
            // again instead of trusting the earlier lookup.
            File.Delete(program);
            use.PerformClick();
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            Assert.Null(form.SelectedPath);
            Assert.False(use.Enabled);
        }
    }

    [Fact]
    public void SupportContactShowsTheFirstContactAndFallsBackOnAnInvalidFile()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support-contact.json");
        // With no file beside the test binaries, Summary gives this default.
        Assert.Equal("购买卡密 / 激活咨询 / 售后", SupportContact.Summary);
        try
        {
            File.WriteAllText(path, "{\"contacts\":[{\"label\":\"微信\",\"value\":\" lanrilia \"}],\"note\":\"\"}");
            // Whitespace around the value is trimmed, and the empty note adds nothing. Summary is
            // read after each write, so it must reflect the current file.
            Assert.Equal("微信：lanrilia", SupportContact.Summary);
            foreach (string refused in new[]
            {
                "{\"contacts\":[{\"label\":\"微信\",\"value\":\"a\\nb\"}]}",
                "{\"contacts\":[" + string.Join(",", Enumerable.Repeat("{\"label\":\"QQ\",\"value\":\"1\"}", 6)) + "]}",
                "{\"contacts\":[{\"label\":\"QQ\",\"value\":\"1\"}],\"padding\":\"" + new string('中', 5000) + "\"}" + new string(' ', 2000),
            })
            {
                // A value with a line break, six contacts, or a file padded with 5000 three-byte
                // UTF-8 characters plus 2000 trailing spaces must each bring back the default, not
                // a partial result.
                File.WriteAllText(path, refused);
                Assert.Equal("购买卡密 / 激活咨询 / 售后", SupportContact.Summary);
            }
        }
        finally
        {
            // Deleting in finally restores the default for other tests even when an assertion
            // fails.
            File.Delete(path);
        }
    }
}
