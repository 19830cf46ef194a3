using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lanrilia.Online;

/// <summary>
/// Searches the public sources page by page and installs a chosen file of a result into the
/// library. Opened by 「在线找游戏」 with the enabled sources, and by OpenOnlineForGame with only
/// the "fling" source and a game name that is searched as soon as the window is shown.
/// </summary>
internal sealed class OnlineBrowserForm : CatalogBrowserForm
{
    private readonly List<ITrainerSource> sources;
    private readonly string query;
    private readonly ComboBox sourceChoice;
    private readonly TextBox searchBox;
    private readonly Button searchButton, nextButton;
    /// <summary>The source, query and page the shown results came from, so 下一页 and 下载入库
    /// stay with them even if the choice or the box has changed since.</summary>
    private ITrainerSource shownSource;
    private string shownQuery;
    private int shownPage;
    private bool hasMore, searching;

    public OnlineBrowserForm(List<ITrainerSource> sources, LibraryStore store, Func<bool> ensureLicense, Action reload, string query)
        : base("在线找游戏", "下载入库", "输入游戏名后搜索；结果以来源实际返回为准。")
    {
        this.sources = sources;
        this.query = query;
        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // The source choice is shown only when there is something to choose; its items are in
        // sources order, so its index is an index into sources.
        sourceChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Margin = new Padding(0, 6, 8, 0), AccessibleName = "来源" };
        foreach (ITrainerSource source in sources) sourceChoice.Items.Add(source.Name);
        sourceChoice.SelectedIndex = 0;
        sourceChoice.Visible = sources.Count > 1;
        bar.Controls.Add(sourceChoice);
        searchBox = new TextBox { Text = query ?? "", Width = 380, Margin = new Padding(0, 6, 8, 0), AccessibleName = "搜索内容" };
        bar.Controls.Add(searchBox);
        searchButton = UiTools.Button("搜索", true, fonts.Get(9.0f, true)); searchButton.Width = 90;
        searchButton.Click += delegate { Search(sources[sourceChoice.SelectedIndex], searchBox.Text.Trim(), 1); };
        bar.Controls.Add(searchButton);
        nextButton = UiTools.Button("下一页", false, fonts.Get(9.0f, false)); nextButton.Width = 90; nextButton.Enabled = false;
        nextButton.Click += delegate { Search(shownSource, shownQuery, shownPage + 1); };
        bar.Controls.Add(nextButton);
        AcceptButton = searchButton;
        AddBar(bar);

        list.AccessibleName = "搜索结果";
        list.Columns.Add("名称", 230);
        list.Columns.Add("版本", 110);
        list.Columns.Add("更新日期", 95);
        list.Columns.Add("作者", 80);
        list.Columns.Add("下载量", 70, HorizontalAlignment.Right);
        list.SelectedIndexChanged += delegate { Display(list.SelectedItems.Count == 0 ? null : (CatalogItem)list.SelectedItems[0].Tag); };
        action.Click += delegate
        {
            if (Item == null) { status.Text = "请先选择一个搜索结果。"; return; }
            ITrainerSource source = shownSource;
            CatalogItem item = Item;
            Download(ensureLicense,
                delegate(CatalogFile file, IProgress<DownloadProgress> progress) { return store.Install(source, item, file, null, progress, closing.Token); },
                delegate(GameInfo game) { reload(); status.Text = "已入库：" + game.Title; });
        };
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (query != null) Search(sources[0], query, 1);
    }

    /// <summary>
    /// One search at a time: a click while one runs is ignored. The page replaces the shown
    /// results, and 下一页 is enabled only when the source says there is more.
    /// </summary>
    private void Search(ITrainerSource source, string text, int page)
    {
        if (searching) return;
        searching = true;
        searchButton.Enabled = false; nextButton.Enabled = false;
        status.Text = "正在搜索 " + source.Name + "…";
        CancellationToken token = closing.Token;
        Task.Factory.StartNew(delegate
        {
            CatalogSearchResult result = null;
            string error = null;
            try { result = source.Search(text, page, token); }
            catch (Exception ex) { error = "搜索失败：" + ex.Message; }
            UiTools.Post(this, delegate
            {
                searching = false;
                searchButton.Enabled = true;
                if (error != null) { status.Text = error; nextButton.Enabled = hasMore; return; }
                shownSource = source; shownQuery = text; shownPage = page;
                hasMore = result.HasMore;
                nextButton.Enabled = hasMore;
                list.BeginUpdate();
                list.Items.Clear();
                foreach (CatalogItem item in result.Items)
                {
                    list.Items.Add(new ListViewItem(new[] { item.Title, item.Version, item.Updated, item.Author, item.Downloads.ToString("N0") }) { Tag = item });
                }
                list.EndUpdate();
                Display(null);
                status.Text = source.Name + " · " + (string.IsNullOrEmpty(result.Notice) ? "第 " + page + " 页 · " + result.Items.Count + " 条" : result.Notice);
            });
        });
    }
}

/// <summary>
/// The frame both browser windows share: a heading, an optional bar, a status line, the window's
/// list on the left and, on the right, the selected catalogue item's details and files with
/// 打开来源页面 and the window's download button. Closing the window cancels its work.
/// </summary>
internal abstract class CatalogBrowserForm : Form
{
    protected readonly FontCollection fonts = new FontCollection();
    /// <summary>Cancelled when the window closes; every search and download uses its token.</summary>
    protected readonly CancellationTokenSource closing = new CancellationTokenSource();
    protected readonly Label status;
    protected readonly ListView list;
    /// <summary>The download button; the window wires its click to Download.</summary>
    protected readonly Button action;
    private readonly TableLayoutPanel panel;
    private readonly TextBox text;
    private readonly ListView files;

    protected CatalogBrowserForm(string heading, string actionText, string hint)
    {
        UiTools.Style(this, heading, new Size(1100, 720), fonts);
        panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 2, RowCount = 4 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        // Row 1 holds the bar and stays empty until AddBar.
        int[] rows = { 40, 0, 32, 0 };
        for (int i = 0; i < rows.Length; i++) panel.RowStyles.Add(new RowStyle(i == 3 ? SizeType.Percent : SizeType.Absolute, i == 3 ? 100 : rows[i]));
        Controls.Add(panel);
        Label title = new Label { Text = heading, Font = fonts.Get(17, true), Dock = DockStyle.Fill };
        panel.Controls.Add(title, 0, 0);
        panel.SetColumnSpan(title, 2);
        status = new Label { Text = hint, Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Palette.Muted, AccessibleName = "状态" };
        panel.Controls.Add(status, 0, 2);
        panel.SetColumnSpan(status, 2);
        list = UiTools.List();
        panel.Controls.Add(list, 0, 3);

        TableLayoutPanel pane = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(12, 0, 0, 0), ColumnCount = 1, RowCount = 3 };
        pane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pane.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        pane.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "详情" };
        pane.Controls.Add(text, 0, 0);
        files = UiTools.List();
        files.AccessibleName = "文件";
        files.Margin = new Padding(3, 8, 3, 3);
        files.Columns.Add("文件", 170);
        files.Columns.Add("大小", 70, HorizontalAlignment.Right);
        files.Columns.Add("类型", 170);
        pane.Controls.Add(files, 0, 1);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        action = UiTools.Button(actionText, true, fonts.Get(9.0f, true)); action.Width = 120;
        buttons.Controls.Add(action);
        Button open = UiTools.Button("打开来源页面", false, fonts.Get(9.0f, false)); open.Width = 130;
        open.Click += delegate { if (Item != null) UiTools.OpenUrl(this, Item.Page); };
        buttons.Controls.Add(open);
        pane.Controls.Add(buttons, 0, 2);
        panel.Controls.Add(pane, 1, 3);
    }

    /// <summary>The item whose details are shown, null when none is.</summary>
    protected CatalogItem Item { get; private set; }

    protected void AddBar(Control bar)
    {
        panel.RowStyles[1].Height = 46;
        panel.Controls.Add(bar, 0, 1);
        panel.SetColumnSpan(bar, 2);
    }

    /// <summary>Shows an item's details and files; null clears the pane.</summary>
    protected void Display(CatalogItem item)
    {
        Item = item;
        files.Items.Clear();
        if (item == null) { text.Text = ""; return; }
        List<string> lines = new List<string> { item.Title };
        if (!string.IsNullOrEmpty(item.Subtitle)) lines.Add(item.Subtitle);
        lines.Add("版本 " + item.Version + " · 更新 " + item.Updated + " · 作者 " + item.Author);
        if (!string.IsNullOrEmpty(item.Summary)) lines.Add("\r\n" + item.Summary);
        if (!string.IsNullOrEmpty(item.Notes)) lines.Add("\r\n说明：" + item.Notes);
        if (item.RequiresExtraComponent) lines.Add("\r\n本条目需要额外组件，请先打开来源页面查看要求。");
        text.Text = string.Join("\r\n", lines);
        foreach (CatalogFile file in item.Files ?? new List<CatalogFile>())
        {
            files.Items.Add(new ListViewItem(new[] { file.Name, SizeText(file.Size), UiTools.Kind(file.Kind) }) { Tag = file });
        }
    }

    /// <summary>
    /// Installs the chosen file: the licence is checked first (false: nothing happens), then
    /// install runs on a task with its progress in the status line. done gets the new entry on
    /// the UI thread; a failure ends as its message in the status line. The button stays
    /// disabled meanwhile, so one download runs at a time.
    /// </summary>
    protected void Download(Func<bool> ensureLicense, Func<CatalogFile, IProgress<DownloadProgress>, GameInfo> install, Action<GameInfo> done)
    {
        CatalogFile file = files.SelectedItems.Count == 0 ? null : (CatalogFile)files.SelectedItems[0].Tag;
        if (file == null) { status.Text = "请先在文件列表中选择要下载的文件。"; return; }
        if (!ensureLicense()) return;
        action.Enabled = false;
        status.Text = "正在下载 " + file.Name + "…";
        // Created on the UI thread, so its callback runs there. A report arriving after the
        // button is enabled again would overwrite the outcome, so it is dropped.
        Progress<DownloadProgress> progress = new Progress<DownloadProgress>(delegate(DownloadProgress p)
        {
            if (!IsDisposed && !action.Enabled && p.Message != null) status.Text = p.Message;
        });
        Task.Factory.StartNew(delegate
        {
            GameInfo game = null;
            string error = null;
            try { game = install(file, progress); }
            catch (Exception ex) { error = "下载失败：" + ex.Message; }
            UiTools.Post(this, delegate
            {
                action.Enabled = true;
                if (error == null) done(game); else status.Text = error;
            });
        });
    }

    private static string SizeText(long bytes)
    {
        if (bytes <= 0) return "—";
        if (bytes < 1024) return bytes + " B";
        return bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0.0") + " KB" : (bytes / 1048576.0).ToString("0.0") + " MB";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A running search or download stops; its result is then dropped by Post once the form
        // is disposed.
        closing.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Fonts are released after base disposal, once the controls that use them are gone.
        if (disposing) fonts.Dispose();
    }
}
