using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The texts the library shows for an entry, and the name key that pairs a script with its normal
/// version.
/// </summary>
internal static class GameDisplay
{
    private static readonly string[] IgnoredWords = { "trainer", "修改器", "普通版", "脚本版" };

    public static bool IsScript(GameInfo game)
    {
        return string.Equals(game.ResourceKind, "CT", StringComparison.OrdinalIgnoreCase)
            || (game.RelativeExe ?? "").EndsWith(".ct", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower-cases the name, drops the words that only say what kind of tool it is, and keeps
    /// letters and digits, so "艾尔登法环 脚本版" and "艾尔登法环" give the same key. Null gives "".
    /// </summary>
    public static string MatchName(string name)
    {
        if (name == null) return "";
        string lower = name.ToLowerInvariant();
        foreach (string word in IgnoredWords) lower = lower.Replace(word, "");
        var key = new StringBuilder(lower.Length);
        foreach (char c in lower)
            if (char.IsLetterOrDigit(c)) key.Append(c);
        return key.ToString();
    }

    public static string Title(GameInfo game)
    {
        string name = string.IsNullOrWhiteSpace(game.Title) ? game.Subtitle ?? "" : game.Title;
        return IsScript(game) ? name + "（脚本版）" : name;
    }

    /// <summary>
    /// A script without a usable Cheat Engine gets "使用说明", which leads to ShowScriptHelp.
    /// </summary>
    public static string LaunchLabel(GameInfo game, bool ceReady)
    {
        if (!IsScript(game)) return "启动修改器";
        return ceReady ? "用 CE 打开" : "使用说明";
    }
}

/// <summary>
/// One entry in the main window's card list. HubForm.ResizeCards sets only its width and margin,
/// so the height is fixed and the children follow the width. The launch button is a direct child
/// with the entry in its Tag, which is how UpdateLicenseIndicator finds it; the card owns the image.
/// </summary>
internal sealed class GameCard : BufferedPanel
{
    public const int CardHeight = 276;
    private const int ImageHeight = 122, Inset = 14;
    private readonly GameInfo game;
    private readonly Button launchButton, detailsButton;
    private readonly Font letterFont;
    private Image image;

    public GameCard(GameInfo game, FontCollection fonts, Image image, bool ceReady, EventHandler launch, EventHandler details)
    {
        this.game = game;
        this.image = image;
        letterFont = fonts.Get(28f, true);
        Size = new Size(286, CardHeight);
        BackColor = Color.White;

        int x = Inset + 2;
        if (game.RecentYear) x = AddTag("近一年精选", Palette.Blue, Color.White, fonts, x);
        if (HubForm.ParseUpdate(game.AddedDate) >= DateTime.Today.AddDays(-30)) AddTag("新入库", Palette.Cyan, Palette.Navy, fonts, x);

        int y = ImageHeight + 10;
        AddText(GameDisplay.Title(game), fonts.Get(10.5f, true), Palette.Ink, ref y, 26);
        AddText(game.Subtitle, fonts.Get(8.5f), Palette.Muted, ref y, 21);
        AddText("适配版本 " + (string.IsNullOrWhiteSpace(game.Version) ? "未标注" : game.Version) + "  ·  更新 "
            + (string.IsNullOrWhiteSpace(game.Updated) ? "未记录" : game.Updated), fonts.Get(8f), Palette.Muted, ref y, 21);
        AddText(string.IsNullOrWhiteSpace(game.Category) ? "未分类" : game.Category, fonts.Get(8f, true), Palette.Blue, ref y, 21);

        launchButton = HubForm.CreateButton(GameDisplay.LaunchLabel(game, ceReady), true, fonts.Get(9f, true));
        launchButton.Tag = game;
        launchButton.Click += launch;
        detailsButton = HubForm.CreateButton("来源与说明", false, fonts.Get(8.5f));
        detailsButton.Click += details;
        Controls.Add(launchButton);
        Controls.Add(detailsButton);
        PlaceButtons();
    }

    private int AddTag(string text, Color back, Color fore, FontCollection fonts, int x)
    {
        var tag = new Label { Text = text, AutoSize = true, Font = fonts.Get(7.5f, true), BackColor = back, ForeColor = fore,
            Padding = new Padding(5, 2, 5, 2), Location = new Point(x, 10) };
        Controls.Add(tag);
        return tag.Right + 6;
    }

    private void AddText(string text, Font font, Color color, ref int y, int height)
    {
        Controls.Add(new Label { Text = text ?? "", Font = font, ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true,
            Bounds = new Rectangle(Inset, y, Width - 2 * Inset, height), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
        y += height;
    }

    /// <summary>The launch button takes three fifths of the row and the details button the rest.</summary>
    private void PlaceButtons()
    {
        if (launchButton == null) return;
        int row = Width - 2 * Inset, top = Height - 34 - Inset, launchWidth = row * 3 / 5;
        launchButton.SetBounds(Inset, top, launchWidth, 34);
        detailsButton.SetBounds(Inset + launchWidth + 8, top, row - launchWidth - 8, 34);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        PlaceButtons();
    }

    /// <summary>
    /// Draws the image over the top of the card, cropped to fill it, or a plain area with the
    /// first letter of the name when there is none, and a one-pixel frame round the card.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        var area = new Rectangle(1, 1, Width - 2, ImageHeight);
        if (image != null && image.Width > 0 && image.Height > 0)
        {
            float scale = Math.Max((float)area.Width / image.Width, (float)area.Height / image.Height);
            float width = area.Width / scale, height = area.Height / scale;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, area, new RectangleF((image.Width - width) / 2, (image.Height - height) / 2, width, height), GraphicsUnit.Pixel);
        }
        else
        {
            using (var fill = new LinearGradientBrush(area, Color.FromArgb(232, 240, 252), Color.FromArgb(214, 228, 248), 35f))
                g.FillRectangle(fill, area);
            string title = GameDisplay.Title(game);
            TextRenderer.DrawText(g, title.Length > 0 ? title.Substring(0, 1).ToUpperInvariant() : "?", letterFont, area,
                Color.FromArgb(150, 172, 204), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        using (var pen = new Pen(Palette.Line))
            g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && image != null)
        {
            image.Dispose();
            image = null;
        }
    }
}
