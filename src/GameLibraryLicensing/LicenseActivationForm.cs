using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GameLibraryLicensing
{
  /// <summary>
  /// The card dialog in front of the library. It only drives the client: whether the program may go
  /// on is always read back from client.Status(), never from the dialog's result.
  /// </summary>
  internal sealed class LicenseActivationForm : Form
  {
    private readonly GameLicenseClient client;
    private readonly FontCollection fonts = new FontCollection();
    private readonly Label message;
    private readonly TextBox card;
    private readonly Button activate;

    /// <summary>
    /// A cached lease is refreshed before asking for a card, so an expired offline lease on a
    /// machine that is online again does not need the card a second time.
    /// </summary>
    public static bool EnsureActivated(IWin32Window owner, GameLicenseClient client)
    {
      if (client.Status().Valid) return true;
      if (client.HasCached && client.Refresh().Valid) return true;
      using (LicenseActivationForm form = new LicenseActivationForm(client))
      {
        // Main has no window yet, so there the dialog is the program's only taskbar entry.
        form.ShowInTaskbar = owner == null;
        if (owner == null) form.ShowDialog();
        else form.ShowDialog(owner);
      }
      return client.Status().Valid;
    }

    private LicenseActivationForm(GameLicenseClient client)
    {
      this.client = client;
      Text = "引路修改器 · 激活永久卡";
      StartPosition = FormStartPosition.CenterParent;
      AutoScaleDimensions = new SizeF(96, 96);
      AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(560, 300);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      BackColor = Palette.Canvas;
      ForeColor = Palette.Ink;
      Font = fonts.Get(9f);
      string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Library.ico");
      if (File.Exists(icon))
      {
        try { Icon iconFile = new Icon(icon); Icon = iconFile; Disposed += delegate { iconFile.Dispose(); }; }
        catch { }
      }

      TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 5 };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
      Controls.Add(root);
      root.Controls.Add(new Label { Text = "激活永久卡", Font = fonts.Get(17f, true), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
      message = new Label { Text = client.Status().Message, Dock = DockStyle.Fill, ForeColor = Palette.Muted, Margin = new Padding(0, 6, 0, 0) };
      root.Controls.Add(message, 0, 1);
      card = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ForeColor = Palette.Ink, Font = fonts.Get(11f), Margin = new Padding(0, 2, 0, 6) };
      root.Controls.Add(card, 0, 2);

      TableLayoutPanel contactRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
      contactRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
      contactRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      Button contact = UiTools.Button("联系购买 / 售后", false, fonts.Get(9f));
      contact.Dock = DockStyle.Fill;
      contact.Margin = new Padding(0, 0, 0, 8);
      contact.Click += delegate { SupportContact.Show(this); };
      contactRow.Controls.Add(contact, 0, 0);
      contactRow.Controls.Add(new Label { Text = SupportContact.Summary, Dock = DockStyle.Fill, ForeColor = Palette.Muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(10, 0, 0, 8) }, 1, 0);
      root.Controls.Add(contactRow, 0, 3);

      FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
      Button cancel = UiTools.Button("取消", false, fonts.Get(9f));
      cancel.Width = 100;
      cancel.Margin = Padding.Empty;
      cancel.DialogResult = DialogResult.Cancel;
      activate = UiTools.Button("激活", true, fonts.Get(9f));
      activate.Width = 110;
      activate.Margin = new Padding(0, 0, 10, 0);
      activate.Click += delegate { StartActivation(); };
      buttons.Controls.Add(cancel);
      buttons.Controls.Add(activate);
      root.Controls.Add(buttons, 0, 4);
      AcceptButton = activate;
      CancelButton = cancel;
    }

    /// <summary>
    /// The request can take up to 13 s, so it runs on a task; the button stays disabled meanwhile so
    /// a second activation cannot queue behind it. As in HubForm.RefreshLicense, an unexpected
    /// exception becomes an invalid "server_rejected" status so the button always comes back.
    /// </summary>
    private void StartActivation()
    {
      string text = card.Text;
      activate.Enabled = false;
      activate.Text = "激活中…";
      Task.Run(() =>
      {
        LicenseStatus status;
        try { status = client.Activate(text); }
        catch (Exception) { status = new LicenseStatus(false, "server_rejected", null, 0L); }
        UiTools.Post(this, () => Finish(status));
      });
    }

    private void Finish(LicenseStatus status)
    {
      if (status.Valid)
      {
        DialogResult = DialogResult.OK;
        return;
      }
      message.Text = status.Message;
      message.ForeColor = Palette.Ink;
      activate.Text = "激活";
      activate.Enabled = true;
    }

    /// <summary>
    /// The fonts are disposed only after base.Dispose, because the child controls disposed there
    /// still hold fonts from this collection.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing) fonts.Dispose();
    }
  }
}
