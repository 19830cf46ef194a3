using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;

/// <summary>
/// Main window. It can only be constructed with a valid licence and holds the in-memory library
/// list, which is reloaded wholesale from LibraryStore after online, update and import actions.
/// </summary>
internal sealed class HubForm : Form
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] // Used for the modern Dark Titlebar when launching the app on Windows 10/11.
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// The handle must exist before DWM attributes can be set. The second attribute id is tried
    /// only when the first returns a nonzero HRESULT.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Must be a local variable because the API takes it by ref.
            int dark = 1;
            if (DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int));
        }
        catch { /* some Windows builds do not expose this attribute */ }
    }
    private const string PRODUCTION_LICENSE_URL = "https://license.example/game-library-license";
    private const string PRODUCTION_PUBLIC_KEY = "REPLACE_WITH_LICENSE_PUBLIC_KEY";

    private readonly GameLibraryLicensing.GameLicenseClient licenseClient;
    private readonly GameLibraryLicensing.LicenseSession licenseSession;
    private readonly Label licenseStatusLabel;
    private readonly Button refreshLicenseButton;
    private readonly List<GameInfo> games;
    private readonly FlowLayoutPanel cards;
    private readonly TextBox searchBox;
    private readonly Label resultLabel, countLabel, sectionTitle, emptyLabel;
    private readonly Panel sidebar;
    private readonly FontCollection fonts = new FontCollection();
    private readonly List<Button> navigation = new List<Button>();
    /// <summary>
    /// This string doubles as the search box's empty state. RefreshCards and the focus handlers
    /// compare against it.
    /// </summary>
    private readonly string placeholder = "搜索中文名、英文名或功能";
    /// <summary>
    /// Compared as literals against nav button Tag values and CategoryGroup results. Renaming one
    /// string means renaming all of them.
    /// </summary>
    private string categoryFilter = "全部游戏";
    /// <summary>
    /// Only "更新" and "热度" are used. Any value other than "更新" sorts by downloads.
    /// </summary>
    private string sortMode = "更新";
    private bool recentYearOnly;
    /// <summary>
    /// Debounce for typing: RefreshCards runs 180 ms after the last keystroke.
    /// </summary>
    private readonly System.Windows.Forms.Timer searchDelay = new System.Windows.Forms.Timer { Interval = 180 };
    private Button hotSortButton, recentSortButton;
    private bool layingOutCards;
    private readonly string appRoot;
    private readonly LibraryStore libraryStore;
    private readonly List<Lanrilia.Online.ITrainerSource> sourceProviders;
    private SourceSettings sourceSettings;
    private readonly OnlineSettings onlineSettings;
    private Button onlineButton, updateButton, importButton, sourcesButton;
    private CancellationTokenSource updateCancellation;
    /// <summary>
    /// Volatile because it is read by the BeforeCommit callback, which LibraryStore may call from
    /// the worker tasks started in ImportLocal and StartUpdateCheck.
    /// </summary>
    private volatile bool closing;

    /// <summary>
    /// Throws InvalidOperationException when the client is missing or invalid, or when no source
    /// providers exist. Main shows that message. Exceptions from OnlineSettings.Load and
    /// libraryStore.Load propagate to Main's handlers.
    /// </summary>
    public HubForm(GameLibraryLicensing.GameLicenseClient licenseClient)
    {
        if (licenseClient == null || !licenseClient.Status().Valid)
        {
            throw new InvalidOperationException("请先用永久卡激活工具库。");
        }
        this.licenseClient = licenseClient;
        Text = "引路修改器 · 永久授权版";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1080, 730);
        Size = new Size(1260, 860);
        BackColor = Palette.Canvas;
        ForeColor = Palette.Ink;
        Font = fonts.Get(9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        var icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Library.ico");
        if (File.Exists(icon)) { try { Icon = new Icon(icon); } catch { } }
        appRoot = AppDomain.CurrentDomain.BaseDirectory;
        libraryStore = new LibraryStore(appRoot);
        // Every store commit asks this first, so writes are refused once closing has begun or the
        // licence is no longer valid.
        libraryStore.BeforeCommit = () => !closing && this.licenseClient.Status().Valid;
        sourceProviders = Lanrilia.Online.CatalogSources.Create(appRoot);
        if (sourceProviders.Count == 0)
        {
            throw new InvalidOperationException("未找到在线来源实现，请重新解压完整升级包。");
        }
        try
        {
            sourceSettings = SourceSettings.Load(appRoot, sourceProviders);
        }
        catch (Exception exception)
        {
            // The fallback enables every provider for this run only. Nothing is written until the
            // user saves in source settings.
            sourceSettings = new SourceSettings { EnabledIds = sourceProviders.Select(p => p.Id).ToList() };
            MessageBox.Show("来源设置读取失败，本次启用默认来源。请在来源管理中重新保存。\n" + exception.Message,
                "来源设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        onlineSettings = OnlineSettings.Load(appRoot);
        // Loaded before any control reads games.Count, such as countLabel below.
        games = libraryStore.Load();
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(page);
        sidebar = BuildSidebar();
        page.Controls.Add(sidebar, 0, 0);
        var rightSide = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
        rightSide.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rightSide.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        rightSide.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.Controls.Add(rightSide, 1, 0);
        var header = new BufferedPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Palette.Navy };
        header.Controls.Add(MakeLabel("每一程游戏，都有引路", 20, true, Color.White,
            new Rectangle(26, 12, 480, 36)));
        header.Controls.Add(MakeLabel("你的游戏，随时就绪。", 8.5f, false,
            Color.FromArgb(156, 179, 211), new Rectangle(28, 49, 430, 20)));
        licenseStatusLabel = MakeLabel("● 永久卡已激活", 8.5f, true, Palette.Cyan,
            new Rectangle(690, 24, 142, 30));
        licenseStatusLabel.TextAlign = ContentAlignment.MiddleRight;
        refreshLicenseButton = CreateButton("刷新授权", false, fonts.Get(8f));
        refreshLicenseButton.Size = new Size(84, 30);
        refreshLicenseButton.BackColor = Palette.NavyLight;
        refreshLicenseButton.ForeColor = Color.FromArgb(211, 225, 246);
        refreshLicenseButton.FlatAppearance.BorderColor = Color.FromArgb(51, 76, 111);
        refreshLicenseButton.Click += (s, e) => RefreshLicense();
        header.Controls.Add(licenseStatusLabel);
        header.Controls.Add(refreshLicenseButton);
        // Right-aligns the licence controls. For a header 1050 wide, the button sits at x 940 and
        // the label spans 786 to 928, leaving 12px between them.
        header.Resize += (s, e) =>
        {
            refreshLicenseButton.Location = new Point(header.Width - 110, 25);
            licenseStatusLabel.Left = header.Width - 264;
        };
        rightSide.Controls.Add(header, 0, 0);
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Palette.Canvas, ColumnCount = 1, RowCount = 6,
            Padding = new Padding(26, 20, 20, 12), Margin = Padding.Empty };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        rightSide.Controls.Add(content, 0, 1);

        var banner = new LibraryBanner {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0)
        };
        banner.Controls.Add(MakeLabel("把好游戏，放在一起。", 15.5f, true, Palette.Ink,
            new Rectangle(20, 13, 450, 29)));
        banner.Controls.Add(MakeLabel("独立管理 · 便捷查找 · 一键启动", 9f, false,
            Color.FromArgb(94, 118, 151), new Rectangle(21, 46, 430, 23)));
        // "00" pads to at least two digits: 7 shows as "07", 123 as "123".
        countLabel = MakeLabel(games.Count.ToString("00") + "  条", 19f, true, Palette.Blue,
            new Rectangle(740, 11, 128, 35));
        countLabel.TextAlign = ContentAlignment.MiddleRight;
        var libraryCaption = MakeLabel("当前本地游戏库", 8f, false, Color.FromArgb(83, 115, 151),
            new Rectangle(740, 46, 128, 22));
        libraryCaption.TextAlign = ContentAlignment.MiddleRight;
        banner.Controls.Add(countLabel);
        banner.Controls.Add(libraryCaption);
        banner.Resize += (s, e) => { countLabel.Left = banner.Width - 149; libraryCaption.Left = banner.Width - 149; };
        content.Controls.Add(banner, 0, 0);

        var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 4, Margin = new Padding(0, 12, 6, 2) };
        for (int i = 0; i < 4; i++) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        onlineButton = CreateButton("在线找游戏", true, fonts.Get(9f, true));
        onlineButton.Dock = DockStyle.Fill;
        onlineButton.Margin = new Padding(0, 0, 8, 0);
        onlineButton.Click += (s, e) => OpenOnline();
        toolbar.Controls.Add(onlineButton, 0, 0);
        updateButton = CreateButton("检查更新", false, fonts.Get(8.5f));
        updateButton.Dock = DockStyle.Fill;
        updateButton.Margin = new Padding(0, 0, 8, 0);
        updateButton.Click += (s, e) => StartUpdateCheck(true);
        toolbar.Controls.Add(updateButton, 1, 0);
        importButton = CreateButton("导入本地文件", false, fonts.Get(8.5f));
        importButton.Dock = DockStyle.Fill;
        importButton.Margin = new Padding(0, 0, 8, 0);
        importButton.Click += (s, e) => ImportLocal();
        toolbar.Controls.Add(importButton, 2, 0);
        sourcesButton = CreateButton("来源管理与设置", false, fonts.Get(8.5f));
        sourcesButton.Dock = DockStyle.Fill;
        sourcesButton.Margin = Padding.Empty;
        sourcesButton.Click += (s, e) => EditSourceSettings();
        toolbar.Controls.Add(sourcesButton, 3, 0);
        content.Controls.Add(toolbar, 0, 1);

        var filterBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
            Margin = new Padding(0, 14, 6, 10), Padding = Padding.Empty };
        filterBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        var searchPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 10, 0), Padding = new Padding(0) };
        searchPanel.Paint += (s, e) => { using (var pen = new Pen(Palette.Line)) e.Graphics.DrawRectangle(pen, 0, 0, searchPanel.Width - 1, searchPanel.Height - 1); };
        searchPanel.Controls.Add(MakeLabel("⌕", 19.0f, false, Palette.Muted, new Rectangle(9, 0, 27, 35)));
        searchBox = new TextBox { BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Palette.Muted,
            Font = fonts.Get(9), Location = new Point(39, 9), Text = placeholder, AccessibleName = "搜索游戏" };
        searchPanel.Controls.Add(searchBox);
        // Math.Max keeps the width positive when the panel is very narrow.
        searchPanel.Resize += (s, e) => searchBox.Width = Math.Max(20, searchPanel.Width - 50);
        searchBox.GotFocus += (s, e) => { if (searchBox.Text == placeholder) { searchBox.Text = ""; searchBox.ForeColor = Palette.Ink; } };
        searchBox.LostFocus += (s, e) => { if (string.IsNullOrWhiteSpace(searchBox.Text)) { searchBox.Text = placeholder; searchBox.ForeColor = Palette.Muted; } };
        // Stops itself, so each pause produces exactly one refresh.
        searchDelay.Tick += (s, e) => { searchDelay.Stop(); RefreshCards(); };
        // Restarting the timer on every change delays the refresh until typing pauses. The
        // placeholder swaps in the focus handlers also trigger one refresh.
        searchBox.TextChanged += (s, e) => { searchDelay.Stop(); searchDelay.Start(); };
        filterBar.Controls.Add(searchPanel, 0, 0);
        recentSortButton = CreateButton("最近更新", true, fonts.Get(8.5f, true));
        recentSortButton.Dock = DockStyle.Fill;
        recentSortButton.Margin = new Padding(0, 0, 8, 0);
        recentSortButton.Click += (s, e) => { sortMode = "更新"; RefreshCards(); UpdateNavigation(); };
        filterBar.Controls.Add(recentSortButton, 1, 0);
        hotSortButton = CreateButton("下载量快照", false, fonts.Get(8.5f));
        hotSortButton.Dock = DockStyle.Fill;
        hotSortButton.Margin = new Padding(0, 0, 8, 0);
        hotSortButton.Click += (s, e) => { sortMode = "热度"; RefreshCards(); UpdateNavigation(); };
        filterBar.Controls.Add(hotSortButton, 2, 0);
        var openFolder = CreateButton("本地目录  ↗", false, fonts.Get(8.5f));
        openFolder.Dock = DockStyle.Fill; openFolder.Margin = Padding.Empty; openFolder.Click += (s, e) => OpenPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Trainers"));
        filterBar.Controls.Add(openFolder, 3, 0);
        content.Controls.Add(filterBar, 0, 2);

        sectionTitle = MakeLabel("全部游戏", 10f, true, Palette.Ink, Rectangle.Empty);
        sectionTitle.Dock = DockStyle.Fill; sectionTitle.Margin = Padding.Empty;
        content.Controls.Add(sectionTitle, 0, 3);

        var cardArea = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight, BackColor = Palette.Canvas, Padding = new Padding(0, 2, 0, 0), Margin = Padding.Empty };
        cards.SizeChanged += (s, e) => ResizeCards();
        emptyLabel = MakeLabel("没有找到匹配的游戏\n试试中文名、英文名，或切换左侧分类。", 11, false,
            Palette.Muted, Rectangle.Empty);
        emptyLabel.Dock = DockStyle.Fill; emptyLabel.TextAlign = ContentAlignment.MiddleCenter; emptyLabel.Visible = false;
        cardArea.Controls.Add(cards); cardArea.Controls.Add(emptyLabel);
        content.Controls.Add(cardArea, 0, 4);

        resultLabel = MakeLabel("", 7.5f, false, Palette.Muted, Rectangle.Empty);
        resultLabel.Dock = DockStyle.Fill; resultLabel.Margin = Padding.Empty;
        content.Controls.Add(resultLabel, 0, 5);

        UpdateNavigation();
        RefreshCards();
        // The session is created after the first RefreshCards. That call only touches
        // licenseClient, not the session.
        licenseSession = new GameLibraryLicensing.LicenseSession(licenseClient);
        licenseSession.Changed += UpdateLicenseIndicator;
        UpdateLicenseIndicator(licenseClient.Status());
        Shown += (s, e) => { if (onlineSettings.CheckOnStartup) StartUpdateCheck(false); };
    }

    private Label MakeLabel(string text, float size, bool bold, Color color, Rectangle bounds)
    {
        return new Label { Text = text, Font = fonts.Get(size, bold), ForeColor = color, BackColor = Color.Transparent,
            Bounds = bounds, AutoEllipsis = true };
    }

    public static Button CreateButton(string text, bool primary, Font font)
    {
        var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = font,
            ForeColor = primary ? Color.White : Palette.Muted, BackColor = primary ? Palette.Blue : Color.White,
            UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Palette.Line;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(67, 124, 245) : Color.FromArgb(237, 244, 255);
        button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(33, 83, 197) : Color.FromArgb(223, 234, 253);
        return button;
    }

    private Panel BuildSidebar()
    {
        var side = new BufferedPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Palette.Navy };
        var logo = new BrandMark { Location = new Point(22, 26) };
        side.Controls.Add(logo);
        side.Controls.Add(MakeLabel("引路", 19f, true, Color.White, new Rectangle(78, 20, 115, 36)));
        side.Controls.Add(MakeLabel("LANRILIA TRAINER LIBRARY", 6.5f, true,
            Color.FromArgb(128, 158, 198), new Rectangle(79, 57, 124, 16)));
        side.Controls.Add(MakeLabel("修改器", 9f, false, Color.FromArgb(157, 180, 211),
            new Rectangle(22, 85, 160, 22)));
        side.Controls.Add(MakeLabel("我的游戏库", 7.5f, true, Color.FromArgb(117, 143, 179),
            new Rectangle(24, 134, 160, 22)));
        AddNavButton(side, "全部游戏", "全部游戏", 166);
        AddNavButton(side, "近一年精选", "近一年", 211);
        side.Controls.Add(new Panel { BackColor = Color.FromArgb(36, 56, 86), Bounds = new Rectangle(24, 273, 162, 1) });
        side.Controls.Add(MakeLabel("按类型探索", 7.5f, true, Color.FromArgb(117, 143, 179),
            new Rectangle(24, 294, 160, 22)));
        AddNavButton(side, "动作 · 冒险 · 生存", "动作冒险", 326);
        AddNavButton(side, "角色扮演", "角色扮演", 371);
        AddNavButton(side, "策略 · 模拟 · 卡牌", "策略模拟", 416);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 152, BackColor = Palette.Navy };
        var sourceInfo = CreateButton("来源与说明  ↗", false, fonts.Get(8f));
        sourceInfo.SetBounds(22, 12, 166, 34);
        sourceInfo.BackColor = Palette.NavyLight;
        sourceInfo.ForeColor = Color.FromArgb(206, 222, 244);
        sourceInfo.FlatAppearance.BorderColor = Color.FromArgb(42, 66, 103);
        sourceInfo.Click += (s, e) => ShowSources(null);
        footer.Controls.Add(sourceInfo);
        var support = CreateButton("联系购买 / 售后", true, fonts.Get(9f, true));
        support.SetBounds(22, 55, 166, 36);
        support.Click += (s, e) => SupportContact.Show(this);
        footer.Controls.Add(support);
        var supportLabel = MakeLabel(SupportContact.Summary, 8f, false,
            Color.FromArgb(184, 207, 236), new Rectangle(24, 100, 164, 23));
        supportLabel.Cursor = Cursors.Hand;
        supportLabel.Click += (s, e) => SupportContact.Show(this);
        footer.Controls.Add(supportLabel);
        footer.Controls.Add(MakeLabel("LANRILIA  /  PERSONAL LIBRARY", 6.5f, false, Color.FromArgb(82, 113, 156),
            new Rectangle(24, 128, 169, 18)));
        side.Controls.Add(footer);
        return side;
    }

    private void AddNavButton(Panel side, string text, string value, int y)
    {
        // Tag carries the filter value, separate from the indented display text.
        var button = new Button { Text = "    " + text, Tag = value, Bounds = new Rectangle(14, y, 182, 39),
            FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
            Font = fonts.Get(9), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Palette.NavyLight;
        // Picking "近一年" resets the category to all games. Picking any category clears
        // recentYearOnly, so the two filters never combine.
        button.Click += (s, e) => { recentYearOnly = value == "近一年"; categoryFilter = recentYearOnly ? "全部游戏" : value; RefreshCards(); UpdateNavigation(); };
        side.Controls.Add(button);
        navigation.Add(button);
    }

    private void UpdateNavigation()
    {
        if (hotSortButton != null)
        {
            hotSortButton.BackColor = sortMode == "热度" ? Palette.Blue : Color.White;
            hotSortButton.ForeColor = sortMode == "热度" ? Color.White : Palette.Muted;
            hotSortButton.FlatAppearance.BorderSize = sortMode == "热度" ? 0 : 1;
        }
        if (recentSortButton != null)
        {
            recentSortButton.BackColor = sortMode == "更新" ? Palette.Blue : Color.White;
            recentSortButton.ForeColor = sortMode == "更新" ? Color.White : Palette.Muted;
            recentSortButton.FlatAppearance.BorderSize = sortMode == "更新" ? 0 : 1;
        }
        foreach (var button in navigation)
        {
            // With recentYearOnly set, only the "近一年" button is highlighted, even though
            // categoryFilter is "全部游戏".
            bool active = recentYearOnly ? Convert.ToString(button.Tag) == "近一年"
                : Convert.ToString(button.Tag) == categoryFilter;
            button.BackColor = active ? Palette.Blue : Palette.Navy;
            button.ForeColor = active ? Color.White : Color.FromArgb(163, 185, 216);
            button.Font = fonts.Get(9, active);
            button.AccessibleDescription = active ? "当前分类" : "切换分类";
        }
    }

    /// <summary>
    /// Rebuilds every card from scratch. Old cards are disposed so their images and window handles
    /// are released.
    /// </summary>
    private void RefreshCards()
    {
        if (cards == null) return;
        // Stops any pending debounce tick, so an explicit refresh such as a sort click is not
        // followed by a redundant second one.
        searchDelay.Stop();
        cards.SuspendLayout();
        cards.AutoScrollPosition = Point.Empty;
        // Removes from index 0 one at a time, because disposing controls while enumerating
        // Controls would change the collection under the loop.
        while (cards.Controls.Count > 0)
        {
            var old = cards.Controls[0];
            cards.Controls.RemoveAt(0);
            old.Dispose();
        }
        // The placeholder lives in Text itself, so text equal to the placeholder is treated as no
        // query.
        string query = searchBox == null || searchBox.Text == placeholder ? "" : searchBox.Text.Trim();
        // Matches against Title, Subtitle, Summary and Category joined by spaces,
        // case-insensitive. A query like "foo bar" can therefore span the end of one field and the
        // start of the next.
        IEnumerable<GameInfo> filtered = games.Where(g =>
            (!recentYearOnly || g.RecentYear) &&
            (categoryFilter == "全部游戏" || CategoryGroup(g.Category) == categoryFilter) &&
            (query.Length == 0 || (g.Title + " " + g.Subtitle + " " + g.Summary + " " + g.Category)
                .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
        // Dates that fail ParseUpdate become DateTime.MinValue and sort last. Ties are broken by
        // Title.
        filtered = sortMode == "更新"
            ? filtered.OrderByDescending(g => ParseUpdate(g.Updated)).ThenBy(g => g.Title)
            : filtered.OrderByDescending(g => g.Downloads).ThenBy(g => g.Title);
        List<GameInfo> shown = filtered.ToList();
        foreach (GameInfo game in shown)
        {
            Image image = null;
            string imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.RelativeImage);
            // Copies into a new Bitmap and disposes the file-backed image, so the image file is
            // not held open. Any load failure leaves the card without an image.
            if (File.Exists(imagePath)) { try { using (var file = Image.FromFile(imagePath)) image = new Bitmap(file); } catch { } }
            // Each iteration's lambdas capture that iteration's game.
            var card = new GameCard(game, fonts, image, UiTools.ValidCe(onlineSettings.CheatEnginePath), (s, e) => LaunchTrainer(game), (s, e) => ShowSources(game));
                cards.Controls.Add(card);
        }
        cards.Visible = shown.Count > 0;
        emptyLabel.Visible = shown.Count == 0;
        if (shown.Count == 0)
            emptyLabel.Text = games.Count == 0 ? "本地库还没有工具\n点击「在线找游戏」按需下载，或导入自己的 EXE / CT 文件。"
                : recentYearOnly && query.Length == 0 ? "近一年精选尚未收录\n完成来源核实的条目会显示在这里。"
                : "没有找到匹配的游戏\n试试中文名、英文名，或切换左侧分类。";
        sectionTitle.Text = (recentYearOnly ? "近一年精选" : categoryFilter) + "   /   " + shown.Count + " 条" + (query.Length == 0 ? "" : "   ·   搜索结果");
        resultLabel.Text = sortMode == "热度" ? "下载量按来源页面累计快照排序，不代表近一年热度排名。"
            : recentYearOnly ? "近一年新作与近期热门补充 · 具体发行口径见来源与说明"
            : "普通版可独立启动 · 脚本版需要 CE，未配置时点「使用说明」 · 请核对游戏版本";
        cards.ResumeLayout();
        ResizeCards();
        // Newly created cards get their launch button text and enabled state here.
        UpdateLicenseIndicator(licenseClient.Status());
    }

    private void ResizeCards()
    {
        // The guard stops re-entry, because changing widths can toggle the scrollbar and raise
        // SizeChanged again. Widths under 100, such as while minimized, are ignored.
        if (cards == null || layingOutCards || cards.ClientSize.Width < 100) return;
        layingOutCards = true;
        try
        {
            // Fits three cards per row with two 12px gaps. For example, a client width of 900 with
            // a 17px scrollbar gives (900 - 17 - 24) / 3 = 286. The width never drops below 180.
            int width = Math.Max(180, (cards.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 24) / 3);
            cards.SuspendLayout();
            for (int i = 0; i < cards.Controls.Count; i++)
            {
                cards.Controls[i].Width = width;
                // Every third card gets no right margin, so three cards fit per row.
                cards.Controls[i].Margin = new Padding(0, 0, i % 3 == 2 ? 0 : 12, 12);
            }
            cards.ResumeLayout();
        }
        finally
        {
            layingOutCards = false;
        }
    }

    /// <summary>
    /// Folds subcategories into the three sidebar groups. Any other category is returned unchanged.
    /// </summary>
    private static string CategoryGroup(string category)
    {
        if (category == "生存探索") return "动作冒险";
        if (category == "策略卡牌") return "策略模拟";
        if (category == "动作角色扮演") return "角色扮演";
        return category;
    }

    /// <summary>
    /// A null game shows the general library explanation. The local fonts collection shadows the
    /// field and is disposed with the dialog.
    /// </summary>
    private void ShowSources(GameInfo game)
    {
        using (var dialog = new Form())
        using (var fonts = new FontCollection())
        {
            dialog.Text = "引路修改器 · 来源与说明";
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Size = new Size(730, 620); dialog.MinimumSize = new Size(600, 500);
            dialog.BackColor = Palette.Canvas; dialog.Font = fonts.Get(9f);
            dialog.ForeColor = Palette.Ink;
            // Each dialog gets its own copy of the main window's icon.
            if (Icon != null) { var iconCopy = (Icon)Icon.Clone(); dialog.Icon = iconCopy; dialog.Disposed += delegate { iconCopy.Dispose(); }; }
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            dialog.Controls.Add(root);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var headerTitle = new Label { Text = game == null ? "关于游戏库与内容来源" : game.Title,
                Dock = DockStyle.Fill, Font = fonts.Get(16f, true), AutoEllipsis = true };
            root.Controls.Add(headerTitle, 0, 0);
            string text;
            if (game == null)
                text = "引路修改器提供本地工具管理、在线搜索、按需下载、来源版本更新检查及 EXE / CT 导入。客户端代码独立开发。\r\n\r\n各来源的第三方修改器和 CE 脚本归原作者所有。在线页面会显示来源、作者、版本及公开下载附件；仅获取原始文件，不去除原作者署名，不自动运行下载内容。公开可下载不代表取得商业再分发授权。\r\n\r\n「来源管理与设置」控制启用的来源、启动更新检查及 CE 配置。CT 是脚本，需要对应游戏和 Cheat Engine，不能当作独立 EXE 使用。点击「安装 / 配置 CE」可打开官网、自动查找程序位置；安装选项由你在官网向导中确认。\r\n\r\n启动更新检查只读取公开来源，不自动下载。更新需逐条选中并确认附件；请先核对游戏版本。兼容范围、额外组件和实际功能以原作者说明为准。\r\n\r\n「近一年精选」为已核实的入库标签；「新入库」只表示最近 30 天加入本地库。历史下载量是来源页面累计快照，不是本软件用户数或当前热度排名。\r\n\r\n永久卡授权保护本客户端入口，绑定一台电脑并需定期联网续验；第三方原程序独立文件仍可单独运行。本版不含游戏本体。";
            else
                text = "作者：" + (string.IsNullOrWhiteSpace(game.Author) ? "来源页面署名为准" : game.Author)
                + "\r\n来源页面：" + (game.Page ?? "未提供")
                + "\r\n文件类型：" + UiTools.Kind(game.ResourceKind)
                + "\r\n来源标识：" + (game.SourceId ?? "本地导入 / 历史条目")
                + "\r\n最近检查：" + (game.LastChecked ?? "尚未检查")
                + "\r\n\r\n适配版本：" + game.Version + "\r\n更新日期：" + game.Updated
                + (game.Options > 0 ? "\r\n修改功能：" + game.Options + " 项" : "") + "\r\n" + game.Summary
                + "\r\n\r\n版本与使用说明：\r\n" + (string.IsNullOrWhiteSpace(game.Notes)
                    ? "请核对游戏版本，并在离线单机环境使用。" : game.Notes)
                + (game.RequiresExtraComponent ? "\r\n该条目需要额外组件，请先阅读来源页面。" : "")
                + "\r\n\r\n来源下载量快照：" + game.Downloads.ToString("N0")
                + "\r\n快照日期：" + (string.IsNullOrEmpty(game.SnapshotDate) ? "未记录" : game.SnapshotDate)
                + "\r\n热度依据：" + (string.IsNullOrWhiteSpace(game.PopularityEvidence) ? "页面累计下载量，不代表近一年热度排名。" : game.PopularityEvidence)
                + "\r\n收录标签：" + (string.IsNullOrWhiteSpace(game.CatalogTag) ? "本地游戏库" : game.CatalogTag)
                + "\r\n入库日期：" + (string.IsNullOrEmpty(game.AddedDate) ? "未记录" : game.AddedDate)
                + "\r\n\r\n文件签名：" + (game.Signature ?? "未确认")
                + "\r\n文件属性厂商：" + (string.IsNullOrEmpty(game.CompanyName) ? "未标注" : game.CompanyName)
                + "\r\nSHA-256：" + (game.Sha256 ?? "未记录")
                + "\r\n\r\n引路提供目录与启动管理，第三方修改逻辑和署名归原作者。公开下载不代表获得商业再分发授权，实际游戏兼容性需与对应版本核对。";
            text += "\r\n\r\n普通版与脚本版：普通版是可直接启动的 EXE；脚本版是 CT 文件，需要已安装的 Cheat Engine。两者是不同文件。关闭某个来源只影响今后的在线搜索和更新检查，已下载的条目仍保留，不会自动变成普通版。脚本版未配置 Cheat Engine 时，点击卡片上的「使用说明」可切换到已下载的普通版，或打开「安装 / 自动配置 CE」。装好后回到配置窗口即可自动识别，也支持手动选择。";
            var content = new TextBox { Text = text, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                ForeColor = Palette.Ink, Font = fonts.Get(9f) };
            root.Controls.Add(content, 0, 1);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0) };
            var close = CreateButton("关闭", true, fonts.Get(9f, true));
            close.Size = new Size(90, 32); close.Click += (s, e) => dialog.Close(); buttons.Controls.Add(close);
            dialog.CancelButton = close;
            if (game != null)
            {
                var openPage = CreateButton("打开来源页面", false, fonts.Get(9f));
                openPage.Size = new Size(130, 32); openPage.Enabled = !string.IsNullOrWhiteSpace(game.Page);
                openPage.Click += (s, e) => OpenUrl(game.Page);
                buttons.Controls.Add(openPage);
                var openFile = CreateButton("打开文件目录", false, fonts.Get(9f));
                openFile.Size = new Size(130, 32); openFile.Click += (s, e) => OpenPath(Path.GetDirectoryName(GetExePath(game)));
                buttons.Controls.Add(openFile);
            }
            root.Controls.Add(buttons, 0, 2);
            // Do not leave focus in the long text field when this modal opens;
            // focusing it makes the whole explanation look selected/highlighted.
            dialog.Shown += (s, e) => { content.SelectionStart = 0; content.SelectionLength = 0; close.Focus(); };
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Finds launch buttons by a GameInfo in their Tag and ignores any other child. The label
    /// priority is: missing file, then licence state, then the script/CE-specific label.
    /// </summary>
    private void UpdateLicenseIndicator(GameLibraryLicensing.LicenseStatus status)
    {
        if (IsDisposed || licenseStatusLabel == null) return;
        licenseStatusLabel.Text = status.Valid ? "● 永久卡已激活" : "● 授权需验证";
        licenseStatusLabel.ForeColor = status.Valid ? Palette.Cyan : Color.FromArgb(151, 176, 217);
        if (cards != null)
        {
            foreach (Control card in cards.Controls)
            {
                foreach (Control child in card.Controls)
                {
                    var button = child as Button;
                    var game = button == null ? null : button.Tag as GameInfo;
                    if (game == null) continue;
                    button.Enabled = File.Exists(GetExePath(game));
                    button.Text = !button.Enabled ? "文件缺失" : status.Valid ? GameDisplay.LaunchLabel(game, UiTools.ValidCe(onlineSettings.CheatEnginePath))
                        : GameDisplay.IsScript(game) ? "验证后查看" : "验证后启动";
                }
            }
        }
    }

    /// <summary>
    /// The network call runs on the thread pool. Any exception is turned into an invalid
    /// "server_rejected" status, so the button always comes back.
    /// </summary>
    private void RefreshLicense()
    {
        refreshLicenseButton.Enabled = false;
        refreshLicenseButton.Text = "验证中…";
        ThreadPool.QueueUserWorkItem(delegate
        {
            GameLibraryLicensing.LicenseStatus status;
            try { status = licenseClient.Refresh(); }
            catch { status = new GameLibraryLicensing.LicenseStatus(false, "server_rejected", null, 0L); }
            try
            {
                // BeginInvoke needs a live handle. The InvalidOperationException catch covers the
                // form closing between this check and the call.
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                BeginInvoke((Action)delegate
                {
                    if (IsDisposed) return;
                    refreshLicenseButton.Enabled = true;
                    refreshLicenseButton.Text = "刷新授权";
                    // The indicator shows the client's current status, while the message box
                    // reports the status returned by this refresh.
                    UpdateLicenseIndicator(licenseClient.Status());
                    MessageBox.Show(status.Message, "授权验证", MessageBoxButtons.OK,
                        status.Valid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
            }
            catch (InvalidOperationException) { /* The control closed while the request finished. */ }
        });
    }

    /// <summary>
    /// Gate used before every licensed action. The indicator is refreshed from the client's status,
    /// but the decision comes from the session. When the session is invalid the activation form is
    /// shown, and the result is whatever the session reports right after a background refresh is
    /// queued.
    /// </summary>
    private bool EnsureLicenseForLaunch()
    {
        GameLibraryLicensing.LicenseStatus status = licenseClient.Status();
        UpdateLicenseIndicator(status);
        if (licenseSession.IsValid) return true;
        if (!GameLibraryLicensing.LicenseActivationForm.EnsureActivated(this, licenseClient)) return false;
        UpdateLicenseIndicator(licenseClient.Status());
        licenseSession.RefreshInBackground();
        return licenseSession.IsValid;
    }

    /// <summary>
    /// Keeps the providers' own order. Enabled ids with no matching provider are ignored.
    /// </summary>
    private List<Lanrilia.Online.ITrainerSource> EnabledSources()
    {
        return sourceProviders.Where(p => sourceSettings.EnabledIds.Contains(p.Id)).ToList();
    }

    /// <summary>
    /// Clears and refills the same list instance, so copies already taken with ToList are
    /// unaffected. Child forms receive this as a callback, and it does nothing once closing has
    /// started.
    /// </summary>
    private void ReloadLibrary()
    {
        if (closing || IsDisposed) return;
        try
        {
            var loaded = libraryStore.Load();
            games.Clear();
            games.AddRange(loaded);
            countLabel.Text = games.Count.ToString("00") + "  条";
            RefreshCards();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "重新读取本地库失败：" + exception.Message, "游戏库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenOnline()
    {
        if (!EnsureLicenseForLaunch()) return;
        using (var form = new OnlineBrowserForm(EnabledSources(), libraryStore,
            EnsureLicenseForLaunch, ReloadLibrary, null))
        {
            if (Icon != null) { var iconCopy = (Icon)Icon.Clone(); form.Icon = iconCopy; form.Disposed += delegate { iconCopy.Dispose(); }; }
            form.ShowDialog(this);
        }
        // Reloads again after the dialog closes, even if the dialog already called ReloadLibrary.
        ReloadLibrary();
    }

    /// <summary>
    /// Searches only the "fling" source, seeded with a cleaned game name.
    /// </summary>
    private void OpenOnlineForGame(GameInfo game)
    {
        if (!EnsureLicenseForLaunch()) return;
        var fling = sourceProviders.FirstOrDefault(source =>
            string.Equals(source.Id, "fling", StringComparison.OrdinalIgnoreCase));
        if (fling == null)
        {
            MessageBox.Show(this, "当前程序没有普通版在线来源，请重新解压完整升级包。",
                "查找普通版", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string name = string.IsNullOrWhiteSpace(game.Subtitle) ? game.Title : game.Subtitle;
        // Cuts everything from a "·" or "|" that is followed by 版本, v plus a digit, or four
        // digits. For example, "Foo | v1.10 Plus" becomes "Foo".
        name = Regex.Replace(name ?? "", @"\s*[·|]\s*(?:版本|v\d|\d{4}).*$", "", RegexOptions.IgnoreCase);
        // Then drops one trailing word such as Trainer or 修改器, for example "Foo Trainer" becomes
        // "Foo". If nothing is left, the Title is used instead.
        name = Regex.Replace(name, @"\s*(?:Trainer|修改器|普通版|脚本版)\s*$", "", RegexOptions.IgnoreCase).Trim();
        if (string.IsNullOrWhiteSpace(name)) name = game.Title ?? "";
        using (var form = new OnlineBrowserForm(new List<Lanrilia.Online.ITrainerSource> { fling },
            libraryStore, EnsureLicenseForLaunch, ReloadLibrary, name))
        {
            if (Icon != null) { var iconCopy = (Icon)Icon.Clone(); form.Icon = iconCopy; form.Disposed += delegate { iconCopy.Dispose(); }; }
            form.ShowDialog(this);
        }
        ReloadLibrary();
    }

    /// <summary>
    /// Refreshes launch labels afterwards, since they depend on the CE path held in onlineSettings,
    /// which the form receives.
    /// </summary>
    private void EditSourceSettings()
    {
        using (var form = new SourcesForm(appRoot, sourceProviders, sourceSettings, onlineSettings))
        {
            if (Icon != null) { var iconCopy = (Icon)Icon.Clone(); form.Icon = iconCopy; form.Disposed += delegate { iconCopy.Dispose(); }; }
            form.ShowDialog(this);
        }
        UpdateLicenseIndicator(licenseClient.Status());
    }

    /// <summary>
    /// The licence is checked before the file picker and again after the name confirmation, since
    /// either dialog can stay open for a long time. The file is copied by LibraryStore.Import off
    /// the UI thread, and the result is posted back to the form.
    /// </summary>
    private void ImportLocal()
    {
        if (!EnsureLicenseForLaunch()) return;
        string path;
        using (var dialog = new OpenFileDialog
        {
            Filter = "修改器、CE 脚本及依赖包|*.exe;*.ct;*.zip|独立修改器|*.exe|CE 脚本|*.ct|工具依赖包|*.zip",
            CheckFileExists = true, Multiselect = false,
            Title = "选择你有权使用的 EXE / CT / ZIP 文件"
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        string title = Path.GetFileNameWithoutExtension(path);
        using (var confirm = new Form
        {
            Text = "引路修改器 · 导入本地工具", StartPosition = FormStartPosition.CenterParent,
            Size = new Size(590, 290), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, BackColor = Palette.Canvas,
            Font = fonts.Get(9f)
        })
        {
            confirm.Controls.Add(new Label { Text = "工具名称", Bounds = new Rectangle(22, 18, 520, 28), ForeColor = Palette.Ink });
            var name = new TextBox { Text = title, Bounds = new Rectangle(22, 50, 520, 29), MaxLength = 160 };
            confirm.Controls.Add(name);
            confirm.Controls.Add(new Label
            {
                Text = "文件：" + path + "\n\nEXE / CT 单文件复制入库；含依赖文件的工具请选择 ZIP 包。CT 需你已安装 Cheat Engine。导入不会运行文件。",
                Bounds = new Rectangle(22, 91, 520, 84), ForeColor = Palette.Muted, AutoEllipsis = true
            });
            var ok = CreateButton("确认导入", true, fonts.Get(9f, true));
            ok.SetBounds(420, 193, 122, 34);
            ok.Click += delegate
            {
                // An empty name keeps the dialog open and returns focus to the field.
                if (string.IsNullOrWhiteSpace(name.Text)) { name.Focus(); return; }
                title = name.Text.Trim(); confirm.DialogResult = DialogResult.OK; confirm.Close();
            };
            confirm.Controls.Add(ok); confirm.AcceptButton = ok;
            var cancel = CreateButton("取消", false, fonts.Get(9f));
            cancel.SetBounds(311, 193, 99, 34); cancel.Click += (s, e) => confirm.Close();
            confirm.Controls.Add(cancel); confirm.CancelButton = cancel;
            if (confirm.ShowDialog(this) != DialogResult.OK || !EnsureLicenseForLaunch()) return;
        }
        importButton.Enabled = false; importButton.Text = "正在导入…";
        Task.Factory.StartNew(delegate
        {
            string error = null;
            try { libraryStore.Import(path, title); }
            catch (Exception ex) { error = "导入失败：" + ex.Message; }
            UiTools.Post(this, delegate
            {
                importButton.Enabled = true; importButton.Text = "导入本地文件";
                if (error == null) ReloadLibrary();
                else MessageBox.Show(this, error, "本地导入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        });
    }

    /// <summary>
    /// Only one check runs at a time: a non-null updateCancellation means one is in flight. The
    /// startup check (showResults false) never shows the activation form; it just skips when the
    /// licence is invalid.
    /// </summary>
    private void StartUpdateCheck(bool showResults)
    {
        if (closing || updateCancellation != null) return;
        if (showResults ? !EnsureLicenseForLaunch() : !licenseClient.Status().Valid) return;
        // Works on a copy, so ReloadLibrary clearing and refilling games during the check does not
        // affect the worker.
        var snapshot = games.ToList();
        var providers = EnabledSources();
        if (snapshot.Count == 0)
        {
            updateButton.Text = "检查更新";
            if (showResults) MessageBox.Show(this, "本地库还没有工具，先在线下载或导入。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        updateCancellation = new CancellationTokenSource();
        var token = updateCancellation.Token;
        updateButton.Enabled = false; updateButton.Text = "正在检查更新…"; sourcesButton.Enabled = false;
        // Progress<T> is created on the UI thread and captures its synchronization context, so
        // this callback runs on the UI thread. A null message falls back to the default text.
        var reporter = new Progress<Lanrilia.Online.DownloadProgress>(value =>
        {
            if (!closing && !IsDisposed && resultLabel != null)
                resultLabel.Text = value.Message ?? "正在检查来源版本，只检查不下载。";
        });
        Task.Factory.StartNew(delegate
        {
            List<Lanrilia.Online.UpdateCandidate> candidates = null;
            string error = null;
            try { candidates = libraryStore.CheckUpdates(snapshot, providers, token, reporter); }
            catch (OperationCanceledException) { error = "更新检查已取消。"; }
            catch (Exception exception) { error = "检查失败：" + exception.Message; }
            UiTools.Post(this, delegate
            {
                // Cleared inside the UI callback, so a new check can start only after this result
                // has been handled.
                updateCancellation.Dispose();
                updateCancellation = null;
                updateButton.Enabled = true; sourcesButton.Enabled = true;
                if (error != null)
                {
                    updateButton.Text = "检查更新"; resultLabel.Text = error;
                    if (showResults)
                        MessageBox.Show(this, error, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                int changed = candidates.Count(c => c.HasUpdate);
                updateButton.Text = changed > 0 ? "发现 " + changed + " 项变化" : "检查更新";
                ReloadLibrary();
                resultLabel.Text = "来源检查完成 · " + changed + " 项版本变化 · 未下载或运行。点击检查更新查看详细结果。";
                if (showResults && !closing)
                {
                    using (var form = new UpdateBrowserForm(candidates, providers, libraryStore,
                        EnsureLicenseForLaunch, ReloadLibrary))
                    {
                        if (Icon != null) { var iconCopy = (Icon)Icon.Clone(); form.Icon = iconCopy; form.Disposed += delegate { iconCopy.Dispose(); }; }
                        form.ShowDialog(this);
                    }
                    ReloadLibrary();
                }
            });
        });
    }

    /// <summary>
    /// The licence is checked both before and after the confirmation box, because the box can stay
    /// open for any length of time. The CE path is checked again for the same reason.
    /// </summary>
    private void LaunchTrainer(GameInfo game)
    {
        if (!EnsureLicenseForLaunch()) return;
        string path = GetExePath(game);
        if (!File.Exists(path))
        {
            MessageBox.Show("找不到修改器文件：\n" + path, "文件缺失", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Script mode is chosen from the resolved file's extension, not from the entry's metadata.
        bool script = string.Equals(Path.GetExtension(path), ".ct", StringComparison.OrdinalIgnoreCase);
        if (script && !UiTools.ValidCe(onlineSettings.CheatEnginePath) && !ShowScriptHelp(game)) return;
        string caution = string.IsNullOrEmpty(game.Notes) ? "" : "\n\n版本说明：" + game.Notes;
        string message = "将启动：" + GameDisplay.Title(game) + "\n适配版本：" + game.Version + (script
            ? "\n将用 Cheat Engine 打开脚本；还需在其中选择游戏进程。" : "\n这是可独立启动的普通版，无需配置 Cheat Engine。")
            + (game.RequiresExtraComponent ? "\n本条目需要额外组件，请先查看来源与说明。" : "")
            + caution + "\n\n请先打开对应游戏，并在离线单机环境使用。继续启动？";
        if (MessageBox.Show(message, "启动前确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        if (!EnsureLicenseForLaunch()) return;
        if (script && !UiTools.ValidCe(onlineSettings.CheatEnginePath))
        {
            MessageBox.Show(this, "刚才选择的 Cheat Engine 程序已找不到。请再点「使用说明」重新选择，或使用普通版。",
                "程序文件缺失", MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateLicenseIndicator(licenseClient.Status());
            return;
        }
        try
        {
            // The script path is wrapped in quotes so paths with spaces reach Cheat Engine as one
            // argument. The working directory is the trainer's own folder in both cases.
            Process.Start(script
                ? new ProcessStartInfo { FileName = onlineSettings.CheatEnginePath, Arguments = "\"" + path + "\"",
                    WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true }
                : new ProcessStartInfo { FileName = path, WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true });
        }
        catch (Exception exception) { MessageBox.Show("启动失败：" + exception.Message, "无法启动", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Finds a launchable normal version of the same game. A candidate must not be this entry, must
    /// not be a script, must have an .exe path, must exist on disk, and must match on the
    /// normalized title or subtitle. An empty normalized name never counts as a match. Entries from
    /// the "fling" source win, then the newest update date.
    /// </summary>
    private GameInfo FindNormalVersion(GameInfo game)
    {
        string chinese = GameDisplay.MatchName(game.Title);
        string english = GameDisplay.MatchName(game.Subtitle);
        return games
            .Where(candidate => !object.ReferenceEquals(candidate, game) && !GameDisplay.IsScript(candidate)
                && string.Equals(Path.GetExtension(candidate.RelativeExe ?? ""), ".exe", StringComparison.OrdinalIgnoreCase)
                && ((chinese.Length > 0 && GameDisplay.MatchName(candidate.Title) == chinese)
                    || (english.Length > 0 && GameDisplay.MatchName(candidate.Subtitle) == english)))
            .Where(candidate => { try { return File.Exists(GetExePath(candidate)); } catch (IOException) { return false; } catch (ArgumentException) { return false; } })
            .OrderByDescending(candidate => string.Equals(candidate.SourceId, "fling", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(candidate => ParseUpdate(candidate.Updated))
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns true only when the user finished CE setup (OK), the saved CE path is valid and the
    /// licence still holds. Choosing the normal version launches it, or opens the online search,
    /// here and returns false, so the caller stops its own launch.
    /// </summary>
    private bool ShowScriptHelp(GameInfo game)
    {
        GameInfo ready = FindNormalVersion(game);
        DialogResult choice;
        using (var dialog = new Form())
        using (var fonts = new FontCollection())
        {
            dialog.Text = "引路修改器 · 脚本版使用说明";
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Size = new Size(650, 460);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MinimizeBox = false; dialog.MaximizeBox = false;
            dialog.BackColor = Palette.Canvas; dialog.Font = fonts.Get(9f);
            dialog.ForeColor = Palette.Ink;
            if (Icon != null) { var iconCopy = (Icon)Icon.Clone(); dialog.Icon = iconCopy; dialog.Disposed += delegate { iconCopy.Dispose(); }; }
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int height in new[] { 44, 102, 51, 48, 66, 38 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            dialog.Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "想直接使用？选普通版", Dock = DockStyle.Fill, Font = fonts.Get(17f, true), AutoEllipsis = true }, 0, 0);
            string advice = "你打开的是「" + game.Title + "」的脚本版。\r\n它需要 Cheat Engine 配合使用，普通版无需这项配置。\r\n"
                + (ready == null ? "本地还没有同游戏的普通版，可点击下方按钮在线查找。" : "本地已有同游戏普通版，点击下方蓝色按钮即可切换。版本仍需核对。");
            layout.Controls.Add(new Label { Text = advice, Dock = DockStyle.Fill, Font = fonts.Get(10f) }, 0, 1);
            var useNormal = CreateButton(ready == null ? "查找普通版" : "使用已下载的普通版", true, fonts.Get(10f, true));
            useNormal.Dock = DockStyle.Fill; useNormal.Margin = new Padding(0, 0, 0, 10);
            useNormal.Click += (s, e) => { dialog.DialogResult = DialogResult.Yes; dialog.Close(); };
            layout.Controls.Add(useNormal, 0, 2); dialog.AcceptButton = useNormal;
            var setup = CreateButton("安装 / 自动配置 CE，使用脚本版", false, fonts.Get(9f));
            setup.Dock = DockStyle.Fill; setup.Margin = new Padding(0, 0, 0, 8);
            setup.Click += delegate
            {
                using (CeSetupForm assistant = new CeSetupForm(onlineSettings.CheatEnginePath))
                {
                    if (assistant.ShowDialog(dialog) != DialogResult.OK) return;
                    // On a failed save the previous path is restored, so the in-memory setting
                    // keeps matching what is on disk.
                    string previous = onlineSettings.CheatEnginePath;
                    try { onlineSettings.CheatEnginePath = assistant.SelectedPath; onlineSettings.Save(appRoot); }
                    catch (Exception exception)
                    {
                        onlineSettings.CheatEnginePath = previous;
                        MessageBox.Show(dialog, "无法保存程序位置：" + exception.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
            };
            layout.Controls.Add(setup, 0, 3);
            layout.Controls.Add(new Label { Text = "普通版可直接启动；脚本版需先配置 CE，并在 CE 中选择游戏进程。\r\n安装入口会打开官网，装好后自动识别。已有脚本不会因关闭来源而改变。", Dock = DockStyle.Fill, Font = fonts.Get(8.5f), ForeColor = Palette.Muted }, 0, 4);
            var cancel = CreateButton("取消", false, fonts.Get(9f));
            cancel.Dock = DockStyle.Right; cancel.Width = 100;
            cancel.Margin = Padding.Empty;
            cancel.Click += (s, e) => dialog.Close();
            layout.Controls.Add(cancel, 0, 5); dialog.CancelButton = cancel;
            choice = dialog.ShowDialog(this);
        }
        UpdateLicenseIndicator(licenseClient.Status());
        if (choice == DialogResult.Yes)
        {
            // No loop back into this dialog: ready is never a script and always has an .exe path,
            // so LaunchTrainer does not come back here for it.
            if (ready != null) LaunchTrainer(ready); else OpenOnlineForGame(game);
            return false;
        }
        return choice == DialogResult.OK && UiTools.ValidCe(onlineSettings.CheatEnginePath) && EnsureLicenseForLaunch();
    }

    /// <summary>
    /// Resolves an entry's stored relative path against the library root and rejects anything that
    /// lands outside it, throwing InvalidDataException. The separator appended to the root keeps a
    /// sibling such as "C:\LibX\a.exe" from passing as inside "C:\Lib". A path equal to the root
    /// itself is also rejected.
    /// </summary>
    private string GetExePath(GameInfo game)
    {
        string resolved = Path.GetFullPath(Path.Combine(appRoot, game.RelativeExe));
        if (!resolved.StartsWith(Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("本地文件必须位于工具库目录内。");
        return resolved;
    }

    private void OpenUrl(string url)
    {
        UiTools.OpenUrl(this, url);
    }

    /// <summary>
    /// Shell execute opens folders in Explorer and files with their associated program. A missing
    /// path only produces a message.
    /// </summary>
    private void OpenPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            else MessageBox.Show("路径不存在：\n" + path, "未找到", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "无法打开", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Accepts only the three zero-padded formats under the invariant culture. Anything else,
    /// including null or single-digit months, becomes DateTime.MinValue.
    /// </summary>
    internal static DateTime ParseUpdate(string value)
    {
        DateTime parsed;
        return DateTime.TryParseExact(value, new[] { "yyyy.MM.dd", "yyyy-MM-dd", "yyyy/MM/dd" },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out parsed) ? parsed : DateTime.MinValue;
    }

    /// <summary>
    /// Refuses to start while the public key is still the REPLACE_ placeholder. A declined
    /// activation exits quietly. The InvalidOperationException handler is how constructor messages
    /// reach the user.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            if (PRODUCTION_PUBLIC_KEY.StartsWith("REPLACE_", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("授权服务尚未配置，请使用已配置正式服务的发行版本。");
            }
            var licenseClient = new GameLibraryLicensing.GameLicenseClient(
                PRODUCTION_LICENSE_URL,
                PRODUCTION_PUBLIC_KEY,
                AppDomain.CurrentDomain.BaseDirectory
            );
            if (!GameLibraryLicensing.LicenseActivationForm.EnsureActivated(null, licenseClient))
            {
                return;
            }
            Application.Run(new HubForm(licenseClient));
        }
        catch (ArgumentException)
        {
            MessageBox.Show("授权服务配置或设备识别信息无效，请联系发卡方。", "引路修改器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show("无法访问程序目录，请把完整工具库解压到可写目录后重试。", "引路修改器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (FileNotFoundException)
        {
            MessageBox.Show("工具库运行文件或清单缺失，请重新解压完整发行包。", "引路修改器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (InvalidDataException)
        {
            MessageBox.Show("游戏库清单无效，请重新解压完整发行包。", "引路修改器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, "引路修改器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception)
        {
            MessageBox.Show("打开工具库失败，请检查完整发行包和 .NET Framework 4.8 运行环境。", "引路修改器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Sets closing before anything else, so pending UI callbacks and store commits see it, then
    /// cancels any running update check.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        closing = true;
        if (updateCancellation != null) updateCancellation.Cancel();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Unsubscribes from licenseSession before disposing it, so no Changed event reaches a disposed
    /// form. The fonts are disposed only after base.Dispose, because the child controls disposed
    /// there still hold fonts from this collection.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            closing = true;
            if (updateCancellation != null) updateCancellation.Cancel();
            searchDelay.Dispose();
            if (licenseSession != null)
            {
                licenseSession.Changed -= UpdateLicenseIndicator;
                licenseSession.Dispose();
            }
        }
        base.Dispose(disposing);
        if (disposing) fonts.Dispose();
    }
}
