/*
 * Pins down, through table-driven cases, how library entries are shown and how Cheat Engine is
 * found. GameDisplay turns a GameInfo into a title, a match name, a script flag and a launch
 * label. GameCard builds a card's labels and buttons from those and raises the click handlers it
 * was given. CeEnvironment accepts a program only by its file name, and searches a preferred path,
 * then that path's folder, then Cheat Engine folders under the given program roots.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class GameDisplayTests
{
    [Theory]
    [InlineData("CT", "Trainers/a.exe", true)]
    [InlineData("ct", null, true)]
    [InlineData("EXE", "Trainers/a/Table.CT", true)]
    [InlineData("EXE", "Trainers/a.exe", false)]
    [InlineData(null, null, false)]
    public void IsScript_ByKindOrCtFile(string kind, string exe, bool expected)
    {
        // A .CT file counts as a script even when the kind says EXE. A null kind with a null path
        // is not a script.
        Assert.Equal(expected, GameDisplay.IsScript(new GameInfo { ResourceKind = kind, RelativeExe = exe }));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData(" · - ", "")]
    [InlineData("艾尔登法环 脚本版", "艾尔登法环")]
    [InlineData("艾尔登法环修改器（普通版）", "艾尔登法环")]
    [InlineData("ELDEN RING: Trainer v1.2", "eldenringv12")]
    public void MatchName_KeepsLowerCaseLettersAndDigitsWithoutKindWords(string name, string expected)
    {
        // Lower-cases, drops spaces and punctuation, and removes kind words. For example, "ELDEN
        // RING: Trainer v1.2" loses "Trainer", ":", " " and "." and becomes "eldenringv12", while
        // "修改器（普通版）" is stripped from the Chinese name.
        Assert.Equal(expected, GameDisplay.MatchName(name));
    }

    [Theory]
    [InlineData("艾尔登法环", "Elden Ring", "EXE", "艾尔登法环")]
    [InlineData("艾尔登法环", "Elden Ring", "CT", "艾尔登法环（脚本版）")]
    [InlineData(" ", "Elden Ring", "EXE", "Elden Ring")]
    [InlineData(null, null, "EXE", "")]
    public void Title_FallsBackToSubtitleAndMarksScripts(string title, string subtitle, string kind, string expected)
    {
        // A title of only whitespace falls back to the subtitle, and a CT entry gets "（脚本版）"
        // appended. With both title and subtitle null, the result is "".
        Assert.Equal(expected, GameDisplay.Title(new GameInfo { Title = title, Subtitle = subtitle, ResourceKind = kind }));
    }

    [Theory]
    [InlineData("CT", false, "使用说明")]
    [InlineData("CT", true, "用 CE 打开")]
    [InlineData("EXE", false, "启动修改器")]
    public void LaunchLabel_DependsOnScriptAndCe(string kind, bool ceReady, string expected)
    {
        // Script entries read "使用说明" until CE is ready and then "用 CE 打开". EXE entries always read
        // "启动修改器" in these cases.
        Assert.Equal(expected, GameDisplay.LaunchLabel(new GameInfo { ResourceKind = kind }, ceReady));
    }
}

public class GameCardTests
{
    [Fact]
    public void LaunchButton_IsFoundAsUpdateLicenseIndicatorFindsIt()
    {
        var game = new GameInfo { Title = "艾尔登法环", Subtitle = "Elden Ring", ResourceKind = "CT", RelativeExe = "Trainers/e.ct",
            RecentYear = true, AddedDate = DateTime.Today.ToString("yyyy-MM-dd") };
        int launched = 0, details = 0;
        var image = new Bitmap(64, 32);
        using (var fonts = new FontCollection())
        {
            // A CT game with the fourth argument false gets the same label that LaunchLabel gives
            // when CE is not ready.
            var card = new GameCard(game, fonts, image, false, (s, e) => launched++, (s, e) => details++);
            // The loop of HubForm.UpdateLicenseIndicator: direct children, a Button with a GameInfo Tag.
            var launch = card.Controls.OfType<Button>().Where(b => b.Tag is GameInfo).ToList();
            Assert.Single(launch);
            Assert.Same(game, launch[0].Tag);
            Assert.Equal("使用说明", launch[0].Text);
            // Each click must reach only its own handler, once.
            launch[0].PerformClick();
            card.Controls.OfType<Button>().Single(b => b.Text == "来源与说明").PerformClick();
            Assert.Equal(1, launched);
            Assert.Equal(1, details);
            string[] texts = card.Controls.OfType<Label>().Select(l => l.Text).ToArray();
            Assert.Contains("艾尔登法环（脚本版）", texts);
            // RecentYear gives "近一年精选", and an AddedDate of today gives "新入库".
            Assert.Contains("近一年精选", texts);
            Assert.Contains("新入库", texts);

            // ResizeCards sets only the width: the height stays and the buttons follow.
            card.Width = 420;
            Assert.Equal(GameCard.CardHeight, card.Height);
            // Every button keeps at least 8 px between itself and the right edge of the widened
            // card.
            Assert.True(card.Controls.OfType<Button>().All(b => b.Right <= card.Width - 8));
            using (var shot = new Bitmap(card.Width, card.Height)) card.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
            card.Dispose();
        }
        // The card owned the image and disposed it with itself.
        Assert.Throws<ArgumentException>(() => image.Width);
    }

    [Fact]
    public void Card_WithoutImageOrNewTags_ShowsPlainArea()
    {
        // An entry added 31 days ago already falls outside the "新入库" tag, and RecentYear is left
        // false.
        var game = new GameInfo { Title = "空洞骑士", ResourceKind = "EXE", AddedDate = DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd") };
        using (var fonts = new FontCollection())
        using (var card = new GameCard(game, fonts, null, true, null, null))
        using (var shot = new Bitmap(card.Width, card.Height))
        {
            card.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
            string[] texts = card.Controls.OfType<Label>().Select(l => l.Text).ToArray();
            Assert.DoesNotContain("新入库", texts);
            Assert.DoesNotContain("近一年精选", texts);
            Assert.Equal("启动修改器", card.Controls.OfType<Button>().Single(b => b.Tag == game).Text);
        }
    }
}

public class CeEnvironmentTests
{
    /// <summary>
    /// Creates an empty file, so IsProgram and FindInstalled can judge only by path and name.
    /// </summary>
    private static string Touch(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// Only the exact names cheatengine-x86_64.exe and cheatengine-i386.exe pass, in any letter
    /// case. An extra prefix, another extension or the installer's name is refused.
    /// </summary>
    [Theory]
    [InlineData("cheatengine-x86_64.exe", true)]
    [InlineData("CheatEngine-i386.EXE", true)]
    [InlineData("CheatEngine75.exe", false)]
    [InlineData("cheatengine-x86_64.txt", false)]
    [InlineData("notcheatengine-x86_64.exe", false)]
    public void IsProgram_OnlyInstalledProgramNames(string name, bool expected)
    {
        Assert.Equal(expected, CeEnvironment.IsProgram(Touch(TestPaths.NewFolder(), name)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("a\0b")]
    [InlineData("missing/cheatengine-x86_64.exe")]
    public void IsProgram_BadOrMissingPathIsFalse(string path)
    {
        // A null path, an empty path, a path with a NUL character or a missing file gives false
        // without throwing. A folder list holding only null and "" yields null.
        Assert.False(CeEnvironment.IsProgram(path));
        Assert.Null(CeEnvironment.FindInstalled(path, new string[] { null, "" }));
    }

    [Fact]
    public void FindInstalled_PreferredThenItsFolderThenCheatEngineFolders()
    {
        string root = TestPaths.NewFolder(), programs = Path.Combine(root, "Program Files");
        string chosen = Touch(Path.Combine(root, "chosen"), "cheatengine-i386.exe");
        // A preferred path that is itself a program is returned as it is, before any folder is
        // searched.
        Assert.Equal(chosen, CeEnvironment.FindInstalled(chosen, new[] { programs }));

        // Beside the installer: the plain x86_64 build on a 64-bit system, else the shortest name.
        string folder = Path.Combine(root, "beside");
        // The installer is not a program, so the search turns to its folder. On a 32-bit system
        // the shortest name wins: cheatengine-i386.exe has 20 characters, against 22 and 32 for
        // the others.
        string installer = Touch(folder, "CheatEngine75.exe");
        Touch(folder, "cheatengine-i386.exe");
        Touch(folder, "cheatengine-x86_64-SSE4-AVX2.exe");
        string plain = Touch(folder, "cheatengine-x86_64.exe");
        Assert.Equal(Environment.Is64BitOperatingSystem ? plain : Path.Combine(folder, "cheatengine-i386.exe"),
            CeEnvironment.FindInstalled(installer, new[] { programs }));

        // The program folder does not exist yet, so a null preferred path finds nothing.
        Assert.Null(CeEnvironment.FindInstalled(null, new[] { programs }));
        Touch(Path.Combine(programs, "Other"), "cheatengine-x86_64.exe");
        Touch(Path.Combine(programs, "Cheat Engine 7.4"), "cheatengine-x86_64.exe");
        string newest = Touch(Path.Combine(programs, "Cheat Engine 7.5"), "cheatengine-x86_64.exe");
        // The preferred path lies in a missing folder, so the search falls through to the program
        // roots. There "Other" is ignored although it holds a program file, 7.5 is chosen over
        // 7.4, and the null and repeated roots in the list do no harm.
        Assert.Equal(newest, CeEnvironment.FindInstalled(Path.Combine(root, "gone", "x.exe"), new[] { null, programs, programs }));
    }
}
