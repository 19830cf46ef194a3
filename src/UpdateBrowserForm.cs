using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lanrilia.Online;

/// <summary>
/// The result of 「检查更新」: every checked entry beside its source's latest version, and a chosen
/// file of a changed entry downloaded to replace it. Nothing is downloaded until 下载更新.
/// </summary>
internal sealed class UpdateBrowserForm : CatalogBrowserForm
{
    public UpdateBrowserForm(List<UpdateCandidate> candidates, List<ITrainerSource> providers, LibraryStore store, Func<bool> ensureLicense, Action reload)
        : base("检查更新", "下载更新", candidates.Count(c => c.HasUpdate) + " 项有更新 · 选择条目和文件后下载更新；只替换所选条目。")
    {
        list.AccessibleName = "更新结果";
        list.Columns.Add("名称", 190);
        list.Columns.Add("本地版本", 90);
        list.Columns.Add("本地日期", 85);
        list.Columns.Add("来源版本", 90);
        list.Columns.Add("来源日期", 85);
        list.Columns.Add("状态", 110);
        foreach (UpdateCandidate candidate in candidates)
        {
            ListViewItem row = new ListViewItem(Enumerable.Repeat("", 6).ToArray()) { Tag = candidate };
            Fill(row, candidate.Error ?? (candidate.HasUpdate ? "有更新" : "无变化"));
            list.Items.Add(row);
        }
        list.SelectedIndexChanged += delegate { Display(Selected() == null ? null : Selected().Latest); };
        action.Click += delegate
        {
            UpdateCandidate candidate = Selected();
            if (candidate == null || !candidate.HasUpdate) { status.Text = "请选择一项有更新的条目。"; return; }
            // The entry is updated through the source it came from.
            ITrainerSource provider = providers.FirstOrDefault(p => string.Equals(p.Id, candidate.Game.SourceId, StringComparison.OrdinalIgnoreCase));
            if (provider == null) { status.Text = "找不到该条目的来源：" + candidate.Game.SourceId; return; }
            ListViewItem row = list.SelectedItems[0];
            Download(ensureLicense,
                delegate(CatalogFile file, IProgress<DownloadProgress> progress) { return store.Install(provider, candidate.Latest, file, candidate.Game, progress, closing.Token); },
                delegate(GameInfo game)
                {
                    // The candidate now stands for the new entry, so it is not offered again.
                    candidate.Game = game;
                    candidate.HasUpdate = false;
                    Fill(row, "已更新");
                    reload();
                    status.Text = "已更新：" + game.Title;
                });
        };
    }

    private UpdateCandidate Selected()
    {
        return list.SelectedItems.Count == 0 ? null : (UpdateCandidate)list.SelectedItems[0].Tag;
    }

    private static void Fill(ListViewItem row, string state)
    {
        UpdateCandidate candidate = (UpdateCandidate)row.Tag;
        CatalogItem latest = candidate.Latest ?? new CatalogItem();
        string[] cells = { candidate.Game.Title, candidate.Game.Version, candidate.Game.Updated, latest.Version, latest.Updated, state };
        for (int i = 0; i < cells.Length; i++) row.SubItems[i].Text = cells[i] ?? "";
    }
}
