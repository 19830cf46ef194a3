/// <summary>
/// Holds two dialogs: one that finds a usable CE program path, and one that shows seller contacts
/// read from an optional JSON file next to the executable. The setup dialog runs
/// CeEnvironment.FindInstalled on a background task, using the last known path as a hint, and hands
/// the result to a callback given to UiTools.Post. SetFound and SetNotFound then update the path
/// box, the status label and the confirm button together. A search starts when the form is shown,
/// on each activation, on the re-detect button, and every five seconds while the shown path fails
/// UiTools.ValidCe. SupportContact rereads and checks its file on every access, and any rejection
/// yields an empty list with a default note.
/// </summary>
internal sealed class CeSetupForm : System.Windows.Forms.Form {
 /// <summary>
 /// Fonts are owned by this form; Dispose releases them only after base.Dispose has disposed the
 /// controls that use them.
 /// </summary>
 readonly FontCollection fonts;
 readonly System.Windows.Forms.Label status;
 readonly System.Windows.Forms.TextBox programPath;
 readonly System.Windows.Forms.Button detect;
 readonly System.Windows.Forms.Button use;
 readonly System.Windows.Forms.Timer watch;
 /// <summary>
 /// True from the start of Search until its posted callback runs, so the timer, activation and
 /// button cannot start overlapping searches.
 /// </summary>
 bool searching;
 /// <summary>
 /// Set once a close goes ahead or the form is disposed; after that Search returns at once and
 /// activation no longer starts one.
 /// </summary>
 bool closing;
 /// <summary>
 /// Hint passed to FindInstalled; starts as the constructor argument and is replaced by every path
 /// that SetFound accepts.
 /// </summary>
 string preferred;
 /// <summary>
 /// Set only by the confirm button after it rechecks ValidCe; it stays null if the dialog closes
 /// any other way.
 /// </summary>
 public string SelectedPath { get; private set; }
 public CeSetupForm(string currentPath){
  fonts=new FontCollection(); preferred=currentPath;
  Text="引路修改器 · 安装与配置 CE"; StartPosition=System.Windows.Forms.FormStartPosition.CenterParent; ClientSize=new System.Drawing.Size(740,610);
  MinimumSize=new System.Drawing.Size(700,640); MinimizeBox=false; MaximizeBox=false;
  BackColor=Palette.Canvas; ForeColor=Palette.Ink; Font=fonts.Get(9,false); AutoScaleMode=System.Windows.Forms.AutoScaleMode.Dpi;
  string icon=System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"Assets","Library.ico");
  // If the icon file is missing or fails to load, the default icon stays; a loaded Icon object is
  // disposed together with the form.
  if(System.IO.File.Exists(icon))try{var iconFile=new System.Drawing.Icon(icon); Icon=iconFile; Disposed+=delegate{iconFile.Dispose();};}catch{}
  // Rows from top to bottom: title 42, subtitle 42, download card 172, detection card taking the
  // remaining height, notice 36, buttons 44.
  var root=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(24),ColumnCount=1,RowCount=6};
  root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));
  root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42)); root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42));
  root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,172)); root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
  root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,36)); root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,44));
  Controls.Add(root); root.Controls.Add(new System.Windows.Forms.Label{Text="装好 CE，再打开脚本版",Font=fonts.Get(18,true),Dock=System.Windows.Forms.DockStyle.Fill},0,0);
  root.Controls.Add(new System.Windows.Forms.Label{Text="CE 是运行脚本版所需的程序。已经装过？下方会自动查找。",Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=Palette.Muted},0,1);
  var step1=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(14),BackColor=System.Drawing.Color.White,ColumnCount=1,RowCount=4,Margin=new System.Windows.Forms.Padding(0,0,0,12)};
  step1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100)); step1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,27));
  step1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,33)); step1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,38));
  step1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
  step1.Controls.Add(new System.Windows.Forms.Label{Text="1  还没安装：从官网下载",Dock=System.Windows.Forms.DockStyle.Fill,Font=fonts.Get(10,true)},0,0);
  step1.Controls.Add(new System.Windows.Forms.Label{Text="打开官网，下载 Windows 安装包，按向导完成安装。",Dock=System.Windows.Forms.DockStyle.Fill},0,1);
  // Shell execute lets the system's default handler open the address; if that throws, the message
  // points the user to the copyable box below.
  var download=UiTools.Button("打开 CE 官方下载页",true,fonts.Get(9,true));download.Width=220;download.Dock=System.Windows.Forms.DockStyle.Left;download.Margin=System.Windows.Forms.Padding.Empty;
  download.Click+=delegate{
   try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName="https://www.cheatengine.org/downloads.php",UseShellExecute=true});}
   catch(System.Exception ex){System.Windows.Forms.MessageBox.Show(this,"打开官网失败。可复制下方地址到浏览器。\r\n"+ex.Message,"无法打开官网",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);}
  };
  step1.Controls.Add(download,0,2);
  // A read-only borderless TextBox, rather than a Label, so the user can select and copy the
  // address.
  var website=new System.Windows.Forms.TextBox{Text="https://www.cheatengine.org/downloads.php",ReadOnly=true,BorderStyle=System.Windows.Forms.BorderStyle.None,BackColor=System.Drawing.Color.White,ForeColor=Palette.Muted,Dock=System.Windows.Forms.DockStyle.Fill,Margin=new System.Windows.Forms.Padding(0,8,0,0),AccessibleName="CE 官方下载页地址，可复制"};
  step1.Controls.Add(website,0,3); root.Controls.Add(step1,0,2);
  var step2=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(14),BackColor=System.Drawing.Color.White,ColumnCount=1,RowCount=4,Margin=new System.Windows.Forms.Padding(0,0,0,10)};
  step2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));
  step2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,28)); step2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
  step2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,30)); step2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,40));
  step2.Controls.Add(new System.Windows.Forms.Label{Text="2  安装完成：自动识别程序位置",Dock=System.Windows.Forms.DockStyle.Fill,Font=fonts.Get(10,true)},0,0);
  status=new System.Windows.Forms.Label{Text="正在查找已安装的 CE…",Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=Palette.Muted}; step2.Controls.Add(status,0,1);
  // Its Text is the dialog's real state: the confirm button, the timer and Search all test this
  // value rather than a separate field.
  programPath=new System.Windows.Forms.TextBox{ReadOnly=true,Dock=System.Windows.Forms.DockStyle.Fill,BackColor=Palette.Canvas,AccessibleName="识别到的 CE 程序路径"}; step2.Controls.Add(programPath,0,2);
  var actions2=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,Margin=System.Windows.Forms.Padding.Empty,Padding=new System.Windows.Forms.Padding(0,4,0,0)};
  detect=UiTools.Button("我已装好，重新检测",false,fonts.Get(9,false)); detect.Width=180; detect.Click+=delegate{Search(true);}; actions2.Controls.Add(detect);
  var manual=UiTools.Button("手动选择程序",false,fonts.Get(9,false)); manual.Width=150; manual.Click+=delegate{ChooseProgram();}; actions2.Controls.Add(manual);
  step2.Controls.Add(actions2,0,3); root.Controls.Add(step2,0,3);
  root.Controls.Add(new System.Windows.Forms.Label{Text="官网免费安装包可能有其他软件推荐，请自行确认安装选项。",Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=Palette.Muted,Padding=new System.Windows.Forms.Padding(0,5,0,0)},0,4);
  // Right-to-left flow puts the first-added confirm button at the right edge, with cancel to its
  // left.
  var bottom=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,FlowDirection=System.Windows.Forms.FlowDirection.RightToLeft,Margin=System.Windows.Forms.Padding.Empty};
  // Starts disabled and greyed; only SetFound enables it, and SetNotFound disables it again.
  use=UiTools.Button("确认使用 CE",true,fonts.Get(9,true)); use.Width=168; use.Enabled=false; use.BackColor=Palette.Line; use.ForeColor=Palette.Muted;
  // The path is checked again because the file may have been removed after it was found; on
  // failure the box is cleared and the button disabled.
  use.Click+=delegate{ if(!UiTools.ValidCe(programPath.Text)){SetNotFound("刚才找到的程序已不存在，请重新检测。");return;} SelectedPath=programPath.Text; DialogResult=System.Windows.Forms.DialogResult.OK; Close(); };
  bottom.Controls.Add(use);
  var cancel=UiTools.Button("暂不安装",false,fonts.Get(9,false)); cancel.Width=110; cancel.Click+=delegate{Close();}; bottom.Controls.Add(cancel);
  root.Controls.Add(bottom,0,5); AcceptButton=use; CancelButton=cancel;
  // Every 5000 ms a silent search runs only while the shown path is invalid, for example empty
  // after a failed search, so an install finished elsewhere is still picked up.
  watch=new System.Windows.Forms.Timer(); watch.Interval=5000; watch.Tick+=delegate{ if(!UiTools.ValidCe(programPath.Text))Search(false); };
  // Returning to this window, say after running the installer, triggers a silent search; the
  // handle check skips activations before the form exists.
  Activated+=delegate{ if(!closing && IsHandleCreated)Search(false); };
  // The timer and first search wait until the form is visible, so the status label is on screen
  // while the first result arrives.
  Shown+=delegate{ watch.Start(); Search(false); };
 }
 /// <summary>
 /// Searches off the UI thread; explicitSearch is true only for the re-detect button.
 /// </summary>
 void Search(bool explicitSearch){
  if(searching||closing)return; searching=true; detect.Enabled=false;
  // Silent rechecks keep the current text, so a found status does not flicker back to searching
  // every five seconds.
  if(explicitSearch||string.IsNullOrEmpty(programPath.Text)){status.Text="正在查找已安装的 CE…";}
  // Copied to a local before starting the task, so the task reads a fixed value while the UI
  // thread may still change the field.
  string previous=preferred;
  // Any exception from FindInstalled is swallowed and treated the same as finding nothing.
  System.Threading.Tasks.Task.Factory.StartNew(delegate{string found=null;try{found=CeEnvironment.FindInstalled(previous);}catch{}
   // The path already shown wins if it is still valid, so a program picked by hand during the
   // search is not overwritten; otherwise the new result is used, and only if both fail is the
   // not-found message shown.
   UiTools.Post(this,delegate{searching=false;detect.Enabled=true; if(UiTools.ValidCe(programPath.Text))SetFound(programPath.Text); else if(!string.IsNullOrEmpty(found))SetFound(found); else SetNotFound("还没找到 CE。装好后回到本窗口即可自动识别；也可以手动选择。");});
  }); }
 /// <summary>
 /// Also records the path as the hint for later searches; the status and button colours switch to
 /// their ready state here.
 /// </summary>
 void SetFound(string path){ preferred=path; programPath.Text=path; status.Text="已找到 CE。点击「确认使用 CE」填入位置，无需手动查找。"; status.ForeColor=System.Drawing.Color.FromArgb(21,128,91); use.Enabled=true; use.BackColor=Palette.Blue; use.ForeColor=System.Drawing.Color.White; }
 /// <summary>
 /// Clearing the path box is what keeps the timer searching and ensures confirm cannot submit a
 /// stale value.
 /// </summary>
 void SetNotFound(string message){ programPath.Text=""; status.Text=message; status.ForeColor=Palette.Muted; use.Enabled=false; use.BackColor=Palette.Line; use.ForeColor=Palette.Muted; }
 void ChooseProgram(){
  // The filter only narrows the file list by name; ValidCe below decides whether the chosen file
  // is accepted.
  using(var dialog=new System.Windows.Forms.OpenFileDialog{Filter="Cheat Engine 程序|cheatengine*.exe",CheckFileExists=true,Title="选择安装目录内的 CE 程序，不是下载的安装包"}){
   if(dialog.ShowDialog(this)!=System.Windows.Forms.DialogResult.OK)return;
   // A file that fails ValidCe is rejected with an explanation and the current state is left
   // unchanged.
   if(!UiTools.ValidCe(dialog.FileName)){System.Windows.Forms.MessageBox.Show(this,"请选择安装目录中的运行程序，例如 cheatengine-x86_64.exe。\r\n下载的 CE 安装包不能用于打开脚本，请先完成安装。","请选择 CE 程序",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);return;}
   SetFound(dialog.FileName);
  }
 }
 /// <summary>
 /// The flag and timer change only if no handler cancelled the close, so a cancelled close keeps
 /// background detection running.
 /// </summary>
 protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e){ base.OnFormClosing(e); if(!e.Cancel){closing=true;watch.Stop();} }
 /// <summary>
 /// The flag is set before base disposal so no new search starts while the form is being torn down.
 /// </summary>
 protected override void Dispose(bool disposing){ if(disposing){closing=true;watch.Dispose();} base.Dispose(disposing); if(disposing)fonts.Dispose(); }
}
/// <summary>
/// Stateless: HasContacts, Summary and Show each call Load afresh, so edits to the file show up on
/// the next call without a restart.
/// </summary>
internal static class SupportContact {
 sealed class ContactEntry { public string label { get; set; } public string value { get; set; } }
 sealed class ContactConfig { public System.Collections.Generic.List<ContactEntry> contacts { get; set; } public string note { get; set; } }
 /// <summary>
 /// 16 * 1024 = 16384 bytes; larger files are rejected as a whole, not cut short.
 /// </summary>
 const int MaxFileBytes=16*1024;
 const string DefaultNote="购买永久卡 / 激活咨询 / 售后";
 const string Fallback="暂未提供公开联系方式，请从原购买渠道联系卖家。";
 public static bool HasContacts { get { return Load().contacts.Count>0; } }
 /// <summary>
 /// With contacts, the first entry is shown as label and value joined by a full-width colon;
 /// otherwise a generic line is returned.
 /// </summary>
 public static string Summary { get { ContactConfig c=Load(); if(c.contacts.Count>0)return c.contacts[0].label+"："+c.contacts[0].value; return "购买卡密 / 激活咨询 / 售后"; } }
 public static void Show(System.Windows.Forms.IWin32Window owner){ ContactConfig c=Load(); using(var fonts=new FontCollection())using(var form=new System.Windows.Forms.Form()){
  // Height is 230 plus 76 per contact, with at least one row: three contacts give 458, and none
  // gives 306, which leaves room for the fallback card.
  form.Text="引路修改器 · 联系购买 / 售后"; form.StartPosition=System.Windows.Forms.FormStartPosition.CenterParent; form.AutoScaleDimensions=new System.Drawing.SizeF(96,96); form.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Dpi; form.ClientSize=new System.Drawing.Size(580,230+System.Math.Max(1,c.contacts.Count)*76); form.FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog; form.MaximizeBox=false; form.MinimizeBox=false; form.ShowInTaskbar=false;
  form.BackColor=Palette.Canvas; form.ForeColor=Palette.Ink; form.Font=fonts.Get(9,false);
  // The owner's icon is cloned so this dialog can dispose its own copy without touching the
  // parent's; without a Form owner, the icon file is tried instead.
  var parentForm=owner as System.Windows.Forms.Form; if(parentForm!=null && parentForm.Icon!=null){var iconCopy=(System.Drawing.Icon)parentForm.Icon.Clone(); form.Icon=iconCopy; form.Disposed+=delegate{iconCopy.Dispose();};}
  else { string icon=System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"Assets","Library.ico"); try{ if(System.IO.File.Exists(icon)){var iconFile=new System.Drawing.Icon(icon); form.Icon=iconFile; form.Disposed+=delegate{iconFile.Dispose();};} }catch(System.IO.IOException){}catch(System.ArgumentException){}catch(System.UnauthorizedAccessException){} }
  var root=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(24),ColumnCount=1,RowCount=5};
  root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100)); root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,38));
  root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42)); root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
  root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42)); root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42));
  form.Controls.Add(root); root.Controls.Add(new System.Windows.Forms.Label{Text="联系购买 / 售后",Dock=System.Windows.Forms.DockStyle.Fill,Font=fonts.Get(17,true),Margin=System.Windows.Forms.Padding.Empty},0,0);
  root.Controls.Add(new System.Windows.Forms.Label{Text=c.contacts.Count==0?"购买卡密、激活或使用遇到问题，可联系卖家。":c.note,Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=Palette.Muted,Margin=new System.Windows.Forms.Padding(0,5,0,0)},0,1);
  // One status label is shared by every copy button, and each click overwrites it with that
  // entry's result.
  var status=new System.Windows.Forms.Label{Text=c.contacts.Count==0?"":"点击「一键复制」，再到对应软件联系。",Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=Palette.Muted,Margin=new System.Windows.Forms.Padding(0,6,0,0)}; root.Controls.Add(status,0,3);
  if(c.contacts.Count==0)root.Controls.Add(new System.Windows.Forms.Label{Text=Fallback,Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(14),BackColor=System.Drawing.Color.White,ForeColor=Palette.Ink,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Margin=new System.Windows.Forms.Padding(0,5,0,5)},0,2);
  else { var list=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=c.contacts.Count,Margin=System.Windows.Forms.Padding.Empty}; list.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100)); root.Controls.Add(list,0,2);
    // entry is declared inside the loop, so each copy button's handler captures its own contact
    // rather than the last one.
    for(int i=0;i<c.contacts.Count;i++){ ContactEntry entry=c.contacts[i]; list.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,76));
      var card=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=new System.Windows.Forms.Padding(0,0,0,8)};
      card.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100)); card.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute,108));
      card.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,24)); card.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
      var label=new System.Windows.Forms.Label{Text=entry.label,Dock=System.Windows.Forms.DockStyle.Fill,Margin=System.Windows.Forms.Padding.Empty,Font=fonts.Get(9,true),AutoEllipsis=true}; card.Controls.Add(label,0,0); card.SetColumnSpan(label,2);
      var value=new System.Windows.Forms.TextBox{Text=entry.value,ReadOnly=true,Dock=System.Windows.Forms.DockStyle.Fill,BorderStyle=System.Windows.Forms.BorderStyle.FixedSingle,BackColor=System.Drawing.Color.White,ForeColor=Palette.Ink,Margin=new System.Windows.Forms.Padding(0,3,10,0),Font=fonts.Get(10,false),ShortcutsEnabled=true}; card.Controls.Add(value,0,1);
      var copy=UiTools.Button("一键复制",true,fonts.Get(9,false)); copy.Dock=System.Windows.Forms.DockStyle.Fill; copy.Margin=new System.Windows.Forms.Padding(0,0,0,4); copy.Click+=delegate{ Copy(entry,value,status); }; card.Controls.Add(copy,1,1); list.Controls.Add(card,0,i); }
   }
  // The Cancel result closes the modal dialog, and as CancelButton the button also responds to
  // Esc.
  var close=UiTools.Button("关闭",false,fonts.Get(9,false)); close.DialogResult=System.Windows.Forms.DialogResult.Cancel; close.Anchor=System.Windows.Forms.AnchorStyles.Bottom|System.Windows.Forms.AnchorStyles.Right; close.Width=100; close.Margin=System.Windows.Forms.Padding.Empty; root.Controls.Add(close,0,4); form.CancelButton=close;
  // Without an owner, the dialog is shown unowned.
  if(owner==null)form.ShowDialog(); else form.ShowDialog(owner);
 } }
 /// <summary>
 /// The clipboard failures listed here fall back to manual copying; any other exception propagates
 /// to the click handler.
 /// </summary>
 static void Copy(ContactEntry entry,System.Windows.Forms.TextBox value,System.Windows.Forms.Label status){
  try{System.Windows.Forms.Clipboard.SetText(entry.value);status.ForeColor=Palette.Blue;status.Text="已复制"+entry.label+"，可粘贴使用。";}
  catch(System.Runtime.InteropServices.ExternalException){CopyFailed(value,status);}
  catch(System.Threading.ThreadStateException){CopyFailed(value,status);}
  catch(System.Security.SecurityException){CopyFailed(value,status);}
  catch(System.InvalidOperationException){CopyFailed(value,status);}
 }
 /// <summary>
 /// Focusing and selecting the value lets the user press Ctrl+C at once, as the message asks.
 /// </summary>
 static void CopyFailed(System.Windows.Forms.TextBox value,System.Windows.Forms.Label status){
  value.Focus();value.SelectAll();status.ForeColor=Palette.Ink;status.Text="复制失败，请选中联系方式，按 Ctrl+C 手动复制。";
 }
 static ContactConfig Load(){
  // The buffer holds one byte more than the limit, so oversize files are detected without reading
  // them fully: a 20000-byte file stops at 16385 bytes and is rejected.
  try{ string path=System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"support-contact.json"); byte[] data=new byte[MaxFileBytes+1]; int count=0;
   using(var file=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite)) while(count<data.Length){int n=file.Read(data,count,data.Length-count);if(n==0)break;count+=n;}
   // Empty files are rejected, and a leading UTF-8 byte order mark is skipped before decoding.
   if(count==0||count>MaxFileBytes)return Empty(); int offset=(count>=3&&data[0]==0xef&&data[1]==0xbb&&data[2]==0xbf)?3:0;
   // The decoder is built to throw on invalid bytes, which is caught below; the serializer caps
   // JSON length and nesting depth.
   string json=new System.Text.UTF8Encoding(false,true).GetString(data,offset,count-offset); var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=MaxFileBytes,RecursionLimit=8}; var c=serializer.Deserialize<ContactConfig>(json);
   // At most five contacts are allowed; a single null or invalid entry rejects the whole file, and
   // accepted values are trimmed in place.
   if(c==null||c.contacts==null||c.contacts.Count>5)return Empty(); foreach(ContactEntry e in c.contacts){ if(e==null||!ValidLine(e.label,24)||!ValidLine(e.value,128))return Empty(); e.label=e.label.Trim(); e.value=e.value.Trim(); }
   // A blank or missing note falls back to the default text, while a present but invalid note
   // rejects the whole file.
   if(string.IsNullOrWhiteSpace(c.note))c.note=DefaultNote; else if(!ValidLine(c.note,160))return Empty(); else c.note=c.note.Trim(); return c;
  }catch(System.IO.IOException){}catch(System.UnauthorizedAccessException){}catch(System.Security.SecurityException){}catch(System.Text.DecoderFallbackException){}catch(System.ArgumentException){}catch(System.InvalidOperationException){} return Empty();
 }
 /// <summary>
 /// Needs non-blank text whose trimmed length is within maxLength and that has no control
 /// characters (tabs and newlines included) or line or paragraph separators, so it fits on one
 /// line.
 /// </summary>
 static bool ValidLine(string value,int maxLength){ if(string.IsNullOrWhiteSpace(value)||value.Trim().Length>maxLength)return false; foreach(char c in value){ var category=char.GetUnicodeCategory(c); if(char.IsControl(c)||category==System.Globalization.UnicodeCategory.LineSeparator||category==System.Globalization.UnicodeCategory.ParagraphSeparator)return false;} return true; }
 /// <summary>
 /// Returns a new object with a new list on every call, so no caller shares a mutable instance.
 /// </summary>
 static ContactConfig Empty(){ return new ContactConfig{contacts=new System.Collections.Generic.List<ContactEntry>(),note=DefaultNote}; }
}
