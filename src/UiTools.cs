/*
 * Reads and writes two JSON files under a root folder: the list of enabled trainer source ids and
 * the startup and CE settings. It also provides shared WinForms helpers and a dialog that edits
 * both files. The dialog writes each file through SaveJson, which writes a temporary file and then
 * swaps it in. It updates the caller's settings objects only after both writes succeed, and it
 * rewrites the previous source list if the second write fails. A per-source reachability check
 * runs on a background task and reports back through Post, which drops the result if the form is
 * gone; closing the form cancels a check that is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Lanrilia.Online;

internal sealed class SourceSettings
{
    public List<string> EnabledIds { get; set; }

    /// <summary>
    /// With no file, every known provider id is enabled. With a file, ids are kept in file order,
    /// unknown ids are dropped and duplicates are removed. For example, a file with ["a","x","a"]
    /// and providers a and b gives ["a"]. A null object, a missing list, or a list that is empty
    /// after filtering throws. Read and parse errors are not caught and reach the caller.
    /// </summary>
    public static SourceSettings Load(string root, IEnumerable<ITrainerSource> providers)
    {
        List<string> known = providers.Select(delegate(ITrainerSource p) { return p.Id; }).ToList();
        string path = Path.Combine(root, "sources.json");
        if (!File.Exists(path))
        {
            return new SourceSettings { EnabledIds = known };
        }

        SourceSettings settings = new JavaScriptSerializer().Deserialize<SourceSettings>(File.ReadAllText(path));
        if (settings == null || settings.EnabledIds == null)
        {
            throw new InvalidDataException("来源配置无效，请在来源管理中重新保存。");
        }

        settings.EnabledIds = settings.EnabledIds.Where(delegate(string id) { return known.Contains(id); }).Distinct().ToList();
        if (settings.EnabledIds.Count == 0)
        {
            throw new InvalidDataException("来源配置没有启用的来源，请在来源管理中选择至少一个来源。");
        }

        return settings;
    }

    public void Save(string root)
    {
        UiTools.SaveJson(Path.Combine(root, "sources.json"), this);
    }
}

internal sealed class OnlineSettings
{
    public bool CheckOnStartup { get; set; }
    public string CheatEnginePath { get; set; }

    /// <summary>
    /// A missing file gives defaults: startup checking on and an empty CE path. A file that omits
    /// CheckOnStartup deserializes it as false, and an omitted CheatEnginePath stays null, which
    /// the dialog turns into an empty string.
    /// </summary>
    public static OnlineSettings Load(string root)
    {
        string path = Path.Combine(root, "settings.json");
        if (!File.Exists(path))
        {
            return new OnlineSettings { CheckOnStartup = true, CheatEnginePath = "" };
        }

        OnlineSettings settings = new JavaScriptSerializer().Deserialize<OnlineSettings>(File.ReadAllText(path));
        if (settings == null)
        {
            throw new InvalidDataException("设置文件无效，请检查 settings.json。");
        }

        return settings;
    }

    public void Save(string root)
    {
        UiTools.SaveJson(Path.Combine(root, "settings.json"), this);
    }
}

internal static class UiTools
{
    /// <summary>
    /// Serializes to a uniquely named sibling file as UTF-8 without a BOM. It then either replaces
    /// the existing target or moves the temporary file into place, so the target is never left
    /// half-written. The finally block removes the temporary file only when the replace or move did
    /// not consume it; the exception still reaches the caller.
    /// </summary>
    public static void SaveJson(string path, object state)
    {
        string temporary = path + ".new-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(state), new System.Text.UTF8Encoding(false));
        try
        {
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public static void OpenUrl(IWin32Window owner, string url)
    {
        Uri uri;
        // Accepts only absolute http or https addresses. Anything else gets a warning box, and
        // nothing is started.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
        {
            MessageBox.Show(owner, "来源页面地址无效。", "无法打开", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Shell execution hands the URL to the system's default handler. A failure is shown to
            // the user instead of being thrown.
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "打开页面失败：" + ex.Message, "来源页面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Background work is allowed to finish, but it must not marshal into a control whose
    // form/handle is gone. BeginInvoke is safe after the check and the delegate rechecks
    // disposal immediately before touching the UI.
    public static void Post(Control control, Action action)
    {
        // If the handle is destroyed between the check and BeginInvoke, the
        // InvalidOperationException is swallowed and the action is silently dropped.
        try
        {
            if (!control.IsDisposed && !control.Disposing && control.IsHandleCreated)
            {
                control.BeginInvoke(new Action(delegate
                {
                    if (!control.IsDisposed && !control.Disposing)
                    {
                        action();
                    }
                }));
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    public static Button Button(string text, bool primary, Font font)
    {
        // The height is fixed at 34 with AutoSize off, so each caller sets the width itself.
        Button button = HubForm.CreateButton(text, primary, font);
        button.AutoSize = false;
        button.Height = 34;
        return button;
    }

    public static ListView List()
    {
        return new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            GridLines = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Palette.Ink
        };
    }

    /// <summary>
    /// The font comes from the form's own FontCollection, which the form is responsible for
    /// disposing.
    /// </summary>
    public static void Style(Form f, string title, Size size, FontCollection fonts)
    {
        f.Text = "引路修改器 · " + title;
        f.Size = size;
        f.MinimumSize = new Size(920, 640);
        f.StartPosition = FormStartPosition.CenterParent;
        f.BackColor = Palette.Canvas;
        f.ForeColor = Palette.Ink;
        f.Font = fonts.Get(9.0f, false);
        f.AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>
    /// Matching ignores case. Null or any other value falls through to the generic label.
    /// </summary>
    public static string Kind(string kind)
    {
        if (string.Equals(kind, "CT", StringComparison.OrdinalIgnoreCase)) return "CE 脚本（CT）";
        if (string.Equals(kind, "EXE", StringComparison.OrdinalIgnoreCase)) return "独立修改器（EXE）";
        if (string.Equals(kind, "ZIP", StringComparison.OrdinalIgnoreCase)) return "压缩包（ZIP，验证并解压入库）";
        return "文件类型以附件为准";
    }

    public static bool ValidCe(string path)
    {
        return CeEnvironment.IsProgram(path);
    }
}

internal sealed class SourcesForm : Form
{
    private readonly CheckedListBox choices;
    private readonly List<ITrainerSource> providers;
    private readonly string root;
    private readonly SourceSettings sourceSettings;
    private readonly FontCollection fonts = new FontCollection();
    private readonly OnlineSettings settings;
    private readonly CheckBox startup;
    private readonly TextBox ce;
    private readonly Label liveStatus;
    /// <summary>
    /// This is non-null exactly while a source check is running. It serves both as the busy flag
    /// and as the source of the cancellation token.
    /// </summary>
    private CancellationTokenSource probe;

    public SourcesForm(string root, List<ITrainerSource> providers, SourceSettings sourceSettings, OnlineSettings settings)
    {
        this.root = root;
        this.providers = providers;
        this.sourceSettings = sourceSettings;
        this.settings = settings;
        UiTools.Style(this, "来源与设置", new Size(970, 700), fonts);

        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 2 is the only percentage row and takes all remaining height, so its 0 entry is
        // ignored.
        int[] rows = { 40, 68, 0, 44, 42, 72, 48 };
        for (int i = 0; i < rows.Length; i++) panel.RowStyles.Add(new RowStyle(i == 2 ? SizeType.Percent : SizeType.Absolute, i == 2 ? 100 : rows[i]));
        Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "选择公开来源，按需获取工具", Font = fonts.Get(17, true), Dock = DockStyle.Fill }, 0, 0);
        panel.Controls.Add(new Label { Text = "来源开关控制在线搜索和更新检查；至少启用一个来源。第三方工具的作者、署名和使用条件保留。公开可下载不代表获得商业再分发授权。可用性以实际查询结果为准。", Dock = DockStyle.Fill, ForeColor = Palette.Muted }, 0, 1);
        choices = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BackColor = Color.White, ForeColor = Palette.Ink };
        // Items are added in provider order, so a list index maps directly to providers[index] in
        // the click handlers and in save.
        foreach (ITrainerSource source in providers) choices.Items.Add(source.Name + "   ·   " + source.HomePage, sourceSettings.EnabledIds.Contains(source.Id));
        panel.Controls.Add(choices, 0, 2);
        FlowLayoutPanel links = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) };
        Button open = UiTools.Button("打开来源主页", false, fonts.Get(9.0f, false)); open.Width = 145;
        open.Click += delegate { if (choices.SelectedIndex >= 0) UiTools.OpenUrl(this, providers[choices.SelectedIndex].HomePage); };
        links.Controls.Add(open);
        Button check = UiTools.Button("检查选中来源", false, fonts.Get(9.0f, false)); check.Width = 145;
        liveStatus = new Label { Text = "尚未检查网络可用性", AutoSize = false, AutoEllipsis = true, Size = new Size(430, 26), ForeColor = Palette.Muted, Margin = new Padding(8, 8, 0, 0) };
        links.Controls.Add(check);
        links.Controls.Add(liveStatus);
        // The status label gets the panel width minus 330 for the two buttons, but never less than
        // 120. For example, a 900-pixel panel gives a 570-pixel label.
        links.Resize += delegate { liveStatus.Width = Math.Max(120, links.Width - 330); };
        panel.Controls.Add(links, 0, 3);
        check.Click += delegate
        {
            // Does nothing with no selection or while an earlier check is still in flight.
            if (choices.SelectedIndex < 0 || probe != null) return;
            ITrainerSource provider = providers[choices.SelectedIndex];
            probe = new CancellationTokenSource();
            CancellationToken token = probe.Token;
            check.Enabled = false;
            liveStatus.Text = "正在请求 " + provider.Name + "…";
            Task.Factory.StartNew(delegate
            {
                string message;
                try
                {
                    // An empty-query search serves as a reachability test. Any exception,
                    // including one caused by cancellation, becomes the status text.
                    CatalogSearchResult result = provider.Search("", 1, token);
                    message = result.Items.Count > 0 ? "可访问 · 返回 " + result.Items.Count + " 条 · " + result.Notice
                        : "可访问 · 未返回条目 · " + result.Notice;
                }
                catch (Exception ex)
                {
                    message = "查询失败：" + ex.Message;
                }
                // Runs on the UI thread only if the form still exists. It re-enables the button
                // and releases the token source so another check can start.
                UiTools.Post(this, delegate { check.Enabled = true; liveStatus.Text = message; probe.Dispose(); probe = null; });
            });
        };
        startup = new CheckBox { Text = "启动时后台检查已安装工具的更新（只检查，不自动下载或运行）", Checked = settings.CheckOnStartup, Dock = DockStyle.Fill };
        panel.Controls.Add(startup, 0, 4);
        TableLayoutPanel cePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        cePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        cePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        cePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        cePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        cePanel.Controls.Add(new Label { Text = "脚本版需要 CE。点击右侧按钮：官网下载、装好后自动识别；填入后保存设置。", Dock = DockStyle.Fill, ForeColor = Palette.Muted }, 0, 0);
        cePanel.SetColumnSpan(cePanel.GetControlFromPosition(0, 0), 2);
        // Read-only, so the path changes only through the CE setup dialog.
        ce = new TextBox { Text = settings.CheatEnginePath ?? "", ReadOnly = true, Dock = DockStyle.Fill };
        cePanel.Controls.Add(ce, 0, 1);
        Button cePicker = UiTools.Button("安装 / 配置 CE", false, fonts.Get(8.5f, false));
        cePicker.Dock = DockStyle.Fill;
        cePicker.Click += delegate
        {
            using (CeSetupForm setup = new CeSetupForm(ce.Text))
            {
                if (setup.ShowDialog(this) == DialogResult.OK) ce.Text = setup.SelectedPath;
            }
        };
        cePanel.Controls.Add(cePicker, 1, 1);
        panel.Controls.Add(cePanel, 0, 5);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        Button save = UiTools.Button("保存设置", true, fonts.Get(9.0f, true)); save.Width = 120;
        save.Click += delegate
        {
            // Checked positions are turned back into provider ids through the shared list order.
            List<string> enabled = choices.CheckedIndices.Cast<int>().Select(delegate(int i) { return providers[i].Id; }).ToList();
            if (enabled.Count == 0)
            {
                MessageBox.Show(this, "至少启用一个来源。", "来源管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SourceSettings newSources = new SourceSettings { EnabledIds = enabled };
            OnlineSettings newSettings = new OnlineSettings { CheckOnStartup = startup.Checked, CheatEnginePath = ce.Text };
            // Records whether sources.json has already been overwritten, which decides whether the
            // catch block must restore it.
            bool sourcesWritten = false;
            try
            {
                newSources.Save(root);
                sourcesWritten = true;
                newSettings.Save(root);
                // The caller's shared objects change only after both files are written, so a
                // failed save leaves them untouched.
                sourceSettings.EnabledIds = enabled;
                settings.CheckOnStartup = newSettings.CheckOnStartup;
                settings.CheatEnginePath = newSettings.CheatEnginePath;
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                string recovery = "";
                if (sourcesWritten)
                {
                    // Writes the still-unchanged in-memory source list back to disk, so
                    // sources.json matches the settings.json that was not replaced. If this also
                    // fails, the message tells the user to recheck.
                    try { sourceSettings.Save(root); }
                    catch { recovery = "\r\n来源开关未能恢复，请重开此窗口核对后重新保存。"; }
                }
                MessageBox.Show(this, "设置保存失败，CE 配置未生效：" + ex.Message + recovery, "来源管理", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        buttons.Controls.Add(save);
        Button cancel = UiTools.Button("取消", false, fonts.Get(9.0f, false)); cancel.Width = 90;
        cancel.Click += delegate { Close(); };
        buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 0, 6);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Signals the token passed to Search. The result, if any, is then discarded by Post once
        // the form is disposed.
        if (probe != null) probe.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first so the controls using these fonts are released before the fonts
        // themselves.
        base.Dispose(disposing);
        if (disposing) fonts.Dispose();
    }
}
