/*
 * Runs the main window of a folder launcher. It keeps a list of folder entries grouped into
 * ordered categories, read from the config file at `file` through `Store`, and shows them as
 * `Section` and `Row` controls inside a panel that scrolls by hand. `LoadConfig`, or `BootLoad`
 * when loading is deferred, fills `items`, `categories` and `stamp`. `BuildRows` filters `items`
 * into `shown` and rebuilds the controls, and `LayoutRows` sizes them and the scroll bar. Every
 * edit goes through `Commit`, which checks `canWrite` and the file hash, saves, reads the file
 * back and rebuilds. Boot, startup and theme-change overlays sit above the layout. Public Demo,
 * Composite, Preview and Test methods drive the same code without a user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FolderLaunch {
 class MainForm : Form {
  /// <summary>
  /// `items` keeps the order of the config file. `shown` is the filtered, category-ordered subset
  /// that `BuildRows` recomputes each time it runs.
  /// </summary>
  readonly string file; List<Entry> items=new List<Entry>(),shown=new List<Entry>();
  List<string> categories=new List<string>();
  /// <summary>
  /// Holds `Store.Key` values of paths, not `Row` controls, because every rebuild disposes the
  /// rows. Keys compare ignoring case, so a selection survives `RefreshRows`.
  /// </summary>
  HashSet<string> selected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// `loading` mutes the filter handlers while `UpdateGroups` refills the combo box. `busy` blocks
  /// `OpenMany` from running twice at once. `lastOpen` and `lastOpenKey` suppress a repeated single
  /// open. `stamp` is the file hash recorded at the last read. `canWrite` goes false after a failed
  /// read, and then `Commit` refuses to save.
  /// </summary>
  bool managing, loading, busy; DateTime lastOpen=DateTime.MinValue; string lastOpenKey="", stamp; bool canWrite=true;
  Head head=new Head(); Panel body=new Panel(),bar=new Panel(),filter=new Panel(),footer=new Panel(),stack=new Panel();
  /// <summary>
  /// `initializing` keeps `Arrange` and `LayoutRows` idle until the constructor has finished.
  /// `layingOut` stops `LayoutRows` from re-entering itself through resize events.
  /// </summary>
  bool layingOut, initializing=true;
  VScrollBar scroll=new VScrollBar(); Label searchLabel=new Label(); TextBox search=new TextBox(); ComboBox groups=new ComboBox();
  FooterArt status=new FooterArt();
  Button add,all,edit,reload,manage,clear,category; GearButton gear=new GearButton();
  int testStyle=-1; string settingsPreview; ToolTip tips=new ToolTip();
  Font ui=Theme.F(10), strong=Theme.F(10,true);
  /// <summary>
  /// `artScale` is set only in `Arrange`. `arranging` tells the `body.Resize` handler to skip
  /// `LayoutRows`, because `Arrange` calls `LayoutRows` itself.
  /// </summary>
  bool searchOpen; float artScale=1; bool arranging;
  readonly bool previewOnly;
  ThemeCurtain curtain; StartupSequence startup; BootOverlay bootOverlay;
  /// <summary>
  /// Boot times are milliseconds on `bootClock`, and -1 means the stage was never reached.
  /// `lastBootPaint` starts at -100 so the first throttled progress call can repaint at once.
  /// </summary>
  bool booting, bootReady; long bootFirst=-1, bootData=-1, bootLayout=-1, bootComplete=-1, bootInteractive=-1, lastBootPaint=-100;
  public string BootLog; readonly Stopwatch bootClock=Stopwatch.StartNew();

  /// <summary>
  /// A preview window never takes focus from the active window when it is shown.
  /// </summary>
  protected override bool ShowWithoutActivation { get { return previewOnly; } }

  public MainForm(string path,bool preview=false,bool deferBoot=false) {
   previewOnly=preview;
   SuspendLayout(); file=path; Text="一键文件夹"; Icon=Brand.Icon; ShowIcon=true;
   BackColor=Theme.Paper; Font=ui; AutoScaleMode=AutoScaleMode.Dpi; StartPosition=FormStartPosition.CenterScreen;
   // The second assignment wins, so WinForms does no automatic scaling. All sizes come from `fit`
   // here and from `artScale` later, through `Theme.Scale`.
   AutoScaleMode=AutoScaleMode.None;
   var work=Screen.PrimaryScreen.WorkingArea;
   // Fits the 800x960 design to the primary working area, with a cap of 1.65 and a floor of .58.
   // For a 1920x1040 area: (1040-70)/960≈1.01 and (1920-80)/800=2.3, so `fit` is about 1.01.
   float fit=Math.Min(1.65f,Math.Min((work.Height-70)/960f,(work.Width-80)/800f));
   fit=Math.Max(.58f,fit);
   MinimumSize=new Size(560,510); ClientSize=new Size(Theme.Scale(800,fit),Theme.Scale(960,fit)); KeyPreview=true; AllowDrop=true;

   // These heights are placeholders that `Arrange` replaces once `artScale` is known.
   head.Dock=DockStyle.Top; head.Height=174;
   bar.Dock=DockStyle.Top; bar.Height=79; filter.Dock=DockStyle.Top; filter.Height=40; filter.Visible=false;
   footer.Dock=DockStyle.Bottom; footer.Height=94;
   // `body` does not auto-scroll. `stack` holds every section at full height, and scrolling moves
   // it by setting `stack.Top` to the negative of `scroll.Value`.
   body.Dock=DockStyle.Fill; body.AutoScroll=false; body.BackColor=Theme.Paper; stack.BackColor=Theme.Paper; stack.Location=new Point(0,0); body.Controls.Add(stack);
   // Keep the system vertical scrollbar.
   scroll.Dock=DockStyle.Right; scroll.Visible=false; body.Controls.Add(scroll); scroll.BringToFront();
   scroll.ValueChanged+=(s,e)=>stack.Top=-scroll.Value;
   body.MouseWheel+=Wheel; stack.MouseWheel+=Wheel;
   foreach(var p in new[]{bar,filter,footer}) p.BackColor=Theme.Paper;

   all=Btn("全部打开",true); add=Btn("添加文件夹"); edit=Btn("编辑列表"); reload=Btn("刷新"); manage=Btn("批量管理"); clear=Btn("清空");
   // Gives `all`, `add`, `edit`, `reload` and `manage` the symbols 1 to 5 in that order.
   // `RefSymbol` keeps that number while `SetManage` swaps `Symbol` on `all` and `add`.
   int art=1; foreach(var b in new[]{all,add,edit,reload,manage}) {((ActionButton)b).Symbol=art; ((ActionButton)b).RefSymbol=art++; ((ActionButton)b).RefNormal=false;}
   category=Btn("分类管理"); ((ActionButton)category).Symbol=5; category.Click+=(s,e)=>ManageCategories();
   bar.Controls.AddRange(new Control[] {all,add,edit,reload,manage,category});
   // The bar buttons change meaning in batch mode. Here the primary button removes the selected
   // entries; otherwise it opens every entry in category order.
   all.Click+=(s,e)=>{if(managing)DeleteSelected();else OpenMany(OrderedItems());};
   // In batch mode this button selects every currently shown entry instead of adding a folder.
   add.Click+=(s,e)=>{if(managing){foreach(var it in shown)selected.Add(Store.Key(it.path));RefreshRows();}else AddFolder();};
   edit.Click+=(s,e)=>{if(managing){selected.Clear();RefreshRows();}else EditAll();};
   reload.Click+=(s,e)=>{if(managing)SetManage(false);else LoadConfig(true);};
   manage.Click+=(s,e)=>SetManage(!managing);

   search.AccessibleName="搜索名称、路径、分组"; search.BorderStyle=BorderStyle.FixedSingle; search.BackColor=Theme.White; search.ForeColor=Theme.Ink;
   groups.DropDownStyle=ComboBoxStyle.DropDownList; groups.BackColor=Theme.White; groups.ForeColor=Theme.Ink; groups.AccessibleName="分组筛选";
   // Index 0 is the all-groups item that `UpdateGroups` always inserts first.
   clear.Click+=(s,e)=>{search.Clear();groups.SelectedIndex=0;search.Focus();};
   searchLabel.Text="检索"; searchLabel.Font=strong; searchLabel.ForeColor=Theme.Forest; searchLabel.TextAlign=ContentAlignment.MiddleLeft;
   filter.Controls.AddRange(new Control[] {searchLabel,search,groups,clear});
   // Any change to the filter clears the selection, so entries hidden by the filter cannot stay
   // selected.
   search.TextChanged+=(s,e)=>{if(!loading){selected.Clear();RefreshRows();}};
   groups.SelectedIndexChanged+=(s,e)=>{if(!loading){selected.Clear();RefreshRows();}};

   status.Dock=DockStyle.Fill; status.Padding=new Padding(39,0,0,0); status.ForeColor=Theme.Forest; footer.Controls.Add(status);
   status.Controls.Add(gear); gear.BringToFront();
   status.Resize+=(o,e)=>LayoutGear();
   gear.Click+=(o,e)=>ShowSettings();
   tips.SetToolTip(gear,"设置 / 风格");
   status.Cursor=Cursors.Hand;
   // In non-default styles, a strip 56 scaled pixels wide to the left of the gear, at the gear's
   // height, also opens settings. Any other click on the footer toggles the search panel.
   status.MouseClick+=(o,e)=>{if(Theme.Current!=Theme.Style.Default&&e.X>=gear.Left-Theme.Scale(56,artScale)&&e.X<gear.Left&&e.Y>=gear.Top&&e.Y<gear.Bottom)ShowSettings();else ShowSearch(!searchOpen);};
   bar.Paint+=(o,e)=>{using(var p=new Pen(Theme.Line))e.Graphics.DrawLine(p,24,bar.Height-1,bar.Width-24,bar.Height-1);};
   tips.SetToolTip(status,"Ctrl+K 展开检索和分类筛选");
   // WinForms docks controls from the back of the z-order. `head` is added last, so it takes the
   // top edge first, with `bar` below it, then `filter`, and `body` fills what remains.
   Controls.AddRange(new Control[] {body,footer,filter,bar,head});
   bar.Resize+=(s,e)=>LayoutBar();
   filter.Resize+=(s,e)=>LayoutFilter();
   body.Resize+=(s,e)=>{if(!arranging)LayoutRows();};
   Resize+=(s,e)=>Arrange();
   DragEnter+=(s,e)=>{e.Effect=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;};
   DragDrop+=(s,e)=>{var p=e.Data.GetData(DataFormats.FileDrop) as string[]; if(p!=null)AddPaths(p);};
   KeyDown+=KeysDown;
   // Pressing Enter in the search box opens the entry when exactly one match is shown.
   search.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return&&shown.Count==1&&!managing){e.SuppressKeyPress=true;OpenMany(shown.ToList());}};
   // With `deferBoot`, the config is not read here. `AttachBoot` loads it after `Shown`, behind an
   // overlay.
   if(!deferBoot)LoadConfig(false);
   // `initializing` is cleared before `Arrange`, so the first layout uses the real client size.
   ResumeLayout(true); initializing=false; Arrange(); if(deferBoot)AttachBoot();
  }
  Button Btn(string text,bool primary=false)=>new ActionButton {Text=text,Font=strong,FlatStyle=FlatStyle.Flat,BackColor=primary?Theme.Lime:Theme.Paper,ForeColor=Theme.Ink,Cursor=Cursors.Hand,FlatAppearance={BorderSize=0,MouseOverBackColor=Theme.Hover}};

  /// <summary>
  /// Recomputes `artScale` from the client size and then lays out the panels in a fixed order:
  /// heights first, then the gear, bar, filter and rows.
  /// </summary>
  void Arrange() {
   if(initializing||arranging) return; arranging=true;
   try{
   // The scale is the smaller of the two ratios, with a floor of .68. A 600x960 client gives
   // min(.75,1)=.75, and 400x600 gives .5, raised to .68.
   artScale=Math.Max(.68f,Math.Min(ClientSize.Width/800f,ClientSize.Height/960f));
   head.Height=Theme.Scale(170,artScale); bar.Height=Theme.Scale(76,artScale); footer.Height=Theme.Scale(75,artScale);
   LayoutGear(); filter.Height=Theme.Scale(43,artScale); LayoutBar(); LayoutFilter(); LayoutRows();
   head.Invalidate();bar.Invalidate();status.Invalidate();
   }finally{arranging=false;}}
  void LayoutGear() {
   // Puts the gear 25+9 scaled pixels from the right edge of the footer. `Math.Max` keeps it from
   // moving past the left edge.
   int s=Theme.Scale(34,artScale),x=status.ClientSize.Width-Theme.Scale(25,artScale)-s-Theme.Scale(9,artScale);
   gear.SetBounds(Math.Max(0,x),Theme.Scale(18,artScale),s,Theme.Scale(35,artScale)); gear.BringToFront();
  }
  /// <summary>
  /// Builds a modal dialog with three style tiles. Clicking a tile records its index and closes the
  /// dialog with OK. In hidden mode, when `testStyle` or `settingsPreview` is set, the dialog is
  /// shown off-screen and driven by a timer.
  /// </summary>
  void ShowSettings() {
   int choice=-1; bool hidden=testStyle>=0||settingsPreview!=null;
   using(var dialog=new CategoryWindow(hidden){Text="设置 / SETTINGS",Icon=Brand.Icon,StartPosition=FormStartPosition.CenterParent,
    ClientSize=new Size(530,390),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,
    BackColor=Theme.Paper,Font=ui,ShowInTaskbar=false}){
    var title=new Label{Dock=DockStyle.Top,Height=55,Text="设置  /  SETTINGS",Font=strong,BackColor=Theme.Forest,
     ForeColor=Theme.Paper,Padding=new Padding(18,0,0,0),TextAlign=ContentAlignment.MiddleLeft};
    var panel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(16,8,16,8)};
    var sec=new Label{Dock=DockStyle.Top,Height=37,Text="◈  风格 / STYLE",Font=strong,ForeColor=Theme.Ink,
     TextAlign=ContentAlignment.MiddleLeft};
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Theme.Paper,Padding=new Padding(0,0,0,4)};
    var buttons=new Button[3];
    string[] styleDeck={"建筑折角 / 孔雀绿与香槟金",
     "轨道调查 / 暖纸、炭黑与琥珀橙",
     "章节巡礼 / 靛蓝、冷白与彩窗"};
    // `n` copies `i` so that each click handler captures its own index rather than the loop
    // variable.
    for(int i=0;i<3;i++){int n=i;
     layout.RowStyles.Add(new RowStyle(SizeType.Percent,33.333f));
     var tile=new StyleTile{StyleId=i,Active=Theme.Current==i,Description=styleDeck[i],Text=Theme.StyleNames[i],Dock=DockStyle.Fill,
      Margin=new Padding(0,4,0,4),AccessibleName=Theme.StyleNames[i]};
     tile.Click+=(s,e)=>{choice=n;dialog.DialogResult=DialogResult.OK;};
     buttons[i]=tile;
     layout.Controls.Add(tile,0,i);
    }
    var foot=new Panel{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(16,5,16,8)};
    var close=Btn("关闭"); close.Dock=DockStyle.Right; close.Width=90; close.DialogResult=DialogResult.Cancel;
    foot.Controls.Add(close);
    panel.Controls.Add(layout); panel.Controls.Add(sec); dialog.Controls.Add(panel); dialog.Controls.Add(foot); dialog.Controls.Add(title);
    dialog.CancelButton=close;
    // Automated checks must not leave a modal window in the interactive
    // session. Screenshot mode similarly hides the modal chrome while keeping
    // the identical control tree for validation.
    if(hidden){dialog.Opacity=0;dialog.StartPosition=FormStartPosition.Manual;dialog.Location=new Point(SystemInformation.VirtualScreen.Left-5000,SystemInformation.VirtualScreen.Top-5000);}    using(var autoCloseOrTest=new System.Windows.Forms.Timer{Interval=80}){
     // About 80 ms after `Shown`, the timer either saves a bitmap of the dialog and cancels,
     // clicks the tile `testStyle`, or just cancels.
     if(hidden){dialog.Shown+=(s,e)=>autoCloseOrTest.Start();autoCloseOrTest.Tick+=(s,e)=>{autoCloseOrTest.Stop();
      if(settingsPreview!=null){using(var bmp=new Bitmap(dialog.Width,dialog.Height)){dialog.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));bmp.Save(settingsPreview);}dialog.DialogResult=DialogResult.Cancel;return;}
      if(testStyle>=0){buttons[testStyle].PerformClick();return;}dialog.DialogResult=DialogResult.Cancel;};}
    // A style changes only when the dialog returns OK and a tile was chosen; Close and Escape
    // leave `choice` at -1.
    if(dialog.ShowDialog(this)==DialogResult.OK&&choice>=0)ChangeStyle(choice);}}
  }
  /// <summary>
  /// Clicks the gear with the styles 1, 2, 0, 2, 0 in turn. After each click it requires that the
  /// style is active, that `Theme.ReadStyle` reports it, that the back color matches the palette,
  /// and that the config file hash has not changed.
  /// </summary>
  public void TestSettingsEntry() {
   if(!previewOnly)throw new InvalidOperationException("test only");
   // When the window is not yet visible, shows it transparent and off-screen so the gear has real
   // bounds to check.
   if(!Visible){ShowInTaskbar=false;Opacity=0;StartPosition=FormStartPosition.Manual;
    Location=new Point(SystemInformation.VirtualScreen.Left-5000,SystemInformation.VirtualScreen.Top-5000);
    Show();Application.DoEvents();}
   if(!gear.Visible||!gear.Enabled||gear.Parent!=status||!status.ClientRectangle.Contains(gear.Bounds))throw new Exception("gear hit target");
   string before=Stamp();
   foreach(int n in new[]{1,2,0,2,0}){testStyle=n;gear.PerformClick();testStyle=-1;
    Application.DoEvents();
    if(Theme.Current!=n||Theme.ReadStyle(file)!=n||BackColor!=Theme.Paper||Stamp()!=before)throw new Exception("settings event/persistence "+n);
   }
  }
  public void PreviewSettings(string p){settingsPreview=p;ShowSettings();settingsPreview=null;}
  // ---------- Boot ----------
  void AttachBoot() {
   booting=true; bootOverlay=new BootOverlay(Theme.Current);bootOverlay.FirstDraw=()=>{if(bootFirst<0)bootFirst=bootClock.ElapsedMilliseconds;};bootOverlay.Bounds=ClientRectangle;
   bootOverlay.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
   Controls.Add(bootOverlay); bootOverlay.BringToFront(); bootOverlay.Progress(10,"窗口已建立",0,0);
   body.Enabled=bar.Enabled=filter.Enabled=footer.Enabled=false; stack.Visible=false; AllowDrop=false;
   Shown+=async(o,e)=>await BootLoad();
  }
  /// <summary>
  /// Steps at or below 35 and at or above 99 always repaint at once through `Update`. Steps in
  /// between repaint at most once every 45 ms, so a large list does not spend its time painting
  /// progress.
  /// </summary>
  void BootProgress(int n,string label,int completed=0,int total=0) {
   if(bootOverlay==null||IsDisposed)return;
   bootOverlay.Progress(n,label,completed,total);
   long now=bootClock.ElapsedMilliseconds;
   if(n<=35||n>=99||now-lastBootPaint>=45){lastBootPaint=now;bootOverlay.Update();}
   if(bootFirst<0&&bootOverlay.FirstPaintMs>=0)bootFirst=bootClock.ElapsedMilliseconds;
  }
  /// <summary>
  /// Clears the field before removing and disposing the overlay, so a later call sees null and does
  /// nothing.
  /// </summary>
  void DetachBoot() {if(bootOverlay!=null){var o=bootOverlay;bootOverlay=null;Controls.Remove(o);o.Dispose();}}

  /// <summary>
  /// Loads the config on a worker thread. It then builds the rows in slices of about 12 ms,
  /// yielding to the message loop between slices, lays out the window, pre-draws the rows on the
  /// first screen, and hands over to the startup animation or straight to the interactive window.
  /// </summary>
  async Task BootLoad() {
   string failure=null;
   try {
    BootProgress(15,"读取本地配置",0,0);
    // Yielding first lets the `Shown` handler return and the overlay paint before any work starts.
    await Task.Yield();
    // Only the file read runs off the UI thread. The fields are assigned after the await, on the
    // UI thread.
    var loaded=await Task.Run(()=>{string lastGood;var read=Store.ReadConfig(file,out lastGood);return Tuple.Create(read,lastGood);});
    // The window may have closed during the await. These checks recur after every await, so a
    // disposed form is never touched.
    if(IsDisposed||Disposing)return;
    items=loaded.Item1.folders;categories=loaded.Item1.categories;stamp=loaded.Item2;canWrite=true;selected.Clear();UpdateGroups();
    bootData=bootClock.ElapsedMilliseconds;
   } catch(Exception ex){
    if(IsDisposed||Disposing)return;
    // A failed read still boots, with an empty list and the single category `其他`. `canWrite` is
    // false, so `Commit` refuses to overwrite the file.
    canWrite=false;failure=ex.Message;items=new List<Entry>();categories=new List<string>{"其他"};UpdateGroups();
   }
   {
    try {
     BootProgress(35,"建立目录索引",0,items.Count);
     var work=Stopwatch.StartNew();
     // `BuildRows` is lazy, and each value it yields is the count of rows built so far. Progress
     // runs from 35 to 80: with 20 entries, after 10 rows it is 35+45*10/20=57.
     foreach(int materialized in BuildRows()){
      if(IsDisposed||Disposing)return;
      if(work.ElapsedMilliseconds>=12){
       BootProgress(35+45*materialized/Math.Max(1,items.Count),"建立目录索引",materialized,items.Count);work.Restart();
       await Task.Yield();
      }
     }
     if(IsDisposed||Disposing)return;
     // `BuildRows` skips `LayoutRows` while booting, so this `Arrange` is the first layout of the
     // rows.
     BootProgress(85,"排列工作界面",items.Count,items.Count);body.Enabled=bar.Enabled=filter.Enabled=footer.Enabled=true;AllowDrop=true;Arrange();bootLayout=bootClock.ElapsedMilliseconds;
     await Task.Yield();if(IsDisposed||Disposing)return;
     // The scroll position was reset to 0 during the build, so a row's position in `stack`
     // (`Parent.Top` plus `Top`) can be compared directly with the viewport height.
     var visibleRows=stack.Controls.OfType<Section>().SelectMany(q=>q.Controls.OfType<Row>()).Where(r=>r.Parent.Top+r.Top+r.Height>0&&r.Parent.Top+r.Top<body.ClientSize.Height).ToArray();
     for(int i=0;i<visibleRows.Length;i++){
      visibleRows[i].WarmArt();
      // This pass fills progress 86 to 98. For example, after 3 of 6 visible rows it reports
      // 86+12*3/6=92.
      if(work.ElapsedMilliseconds>=12){BootProgress(86+12*(i+1)/Math.Max(1,visibleRows.Length),"预绘首屏",i+1,visibleRows.Length);work.Restart();await Task.Yield();}
      if(IsDisposed||Disposing)return;
      }
     stack.Visible=true;BootProgress(99,"准备开场",0,0);
     foreach(string text in new[]{"FOLDER","INDEX","LOCAL WORKSPACE"})
      using(DisplayArt.PosterGlyph(text,text=="FOLDER"?3:(text=="INDEX"?1:4),new RectangleF(0,0,400,80),false,text=="INDEX"));
     BootProgress(100,"加载完成",0,0);
     await Task.Yield();
     if(IsDisposed||Disposing)return;
     bootComplete=bootClock.ElapsedMilliseconds;
	     // Once `booting` is false, `KeysDown` stops swallowing every key.
	     bootReady=true;booting=false;
     // The startup animation runs only after a successful load, when menu animation is on and the
     // window is not a preview. It is attached and brought in front before the boot overlay goes,
     // so no frame is left uncovered.
     if (failure == null && SystemInformation.IsMenuAnimationEnabled && !previewOnly) {
      AttachStartup(); startup.BringToFront(); DetachBoot(); startup.Begin();
     } else {
      DetachBoot();Invalidate(true);RecordBootInteractive();
     }
     // The read-failure message appears only after the overlay has been removed.
     if(failure!=null){status.Text="配置读取失败，已保留原文件";if(!previewOnly)MessageBox.Show(this,"配置读取失败。原文件未修改。\n"+failure,"一键文件夹",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    }catch(Exception ex){
     if(!IsDisposed && !Disposing) {
     // If any later boot step throws, the window still becomes usable, but saving and
     // drag-and-drop stay off.
     booting=false;canWrite=false;stack.Visible=true;DetachBoot();body.Enabled=bar.Enabled=filter.Enabled=footer.Enabled=true;AllowDrop=false;status.Text="启动失败 · 请刷新重试";
     if(!previewOnly)MessageBox.Show(this,"启动初始化失败。原配置未修改。\n"+ex.Message,"一键文件夹",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    }
   }
  }
  /// <summary>
  /// Comma-separated, in this order: first paint, data ready, layout done, complete, entry count,
  /// ready flag, interactive time, and whether writing is allowed.
  /// </summary>
  public string BootReport(){return bootFirst+","+bootData+","+bootLayout+","+bootComplete+","+items.Count+","+bootReady+","+bootInteractive+","+canWrite;}
  /// <summary>
  /// Records the interactive time only once, after boot is ready. If `BootLog` is set, the report
  /// is written there and a write error is ignored.
  /// </summary>
  void RecordBootInteractive(){if(!bootReady||bootInteractive>=0)return;bootInteractive=bootClock.ElapsedMilliseconds;if(!string.IsNullOrEmpty(BootLog))try{File.WriteAllText(BootLog,BootReport());}catch{}}
  public bool BootReady{get{return bootReady;}}
  /// <summary>
  /// Replaces any overlay with a still frame at the given percent. It shows 17 of 17 at 100 and 12
  /// of 17 otherwise.
  /// </summary>
  public void DemoBoot(int percent){
   DetachBoot();bootOverlay=new BootOverlay(Theme.Current);bootOverlay.Bounds=ClientRectangle;Controls.Add(bootOverlay);bootOverlay.BringToFront();bootOverlay.Progress(percent,percent==100?"加载完成":"建立目录索引",percent==100?17:12,17);
  }
  public void CompositeBoot(Bitmap bmp){
   if(bootOverlay==null)return;
   // The target bitmap covers the whole window. The client origin minus the window position gives
   // the offset of the border and title bar, so the overlay lands where it is on screen.
   using(var g=Graphics.FromImage(bmp))using(var child=new Bitmap(bootOverlay.Width,bootOverlay.Height)){bootOverlay.DrawToBitmap(child,bootOverlay.ClientRectangle);var origin=PointToScreen(Point.Empty);g.DrawImageUnscaled(child,origin.X-Left,origin.Y-Top);}
  }
  /// <summary>
  /// Used on the non-deferred path. It attaches the startup overlay before the window is shown and
  /// begins it on `Shown`.
  /// </summary>
  public void PrepareStartup() {
   if(previewOnly||startup!=null||!SystemInformation.IsMenuAnimationEnabled)return;
   AttachStartup();
   Shown+=(s,e)=>{if(startup!=null){startup.BringToFront();startup.Begin();}};
  }
  void AttachStartup() {
   // `StopStartup` is passed to the sequence as the action for it to call when it ends.
   startup=new StartupSequence(items.Count,StopStartup);
   startup.Bounds=ClientRectangle;startup.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
   Controls.Add(startup);startup.BringToFront();
  }
  void StopStartup() {
   if(startup==null)return;
   // Removing the startup overlay is what marks the window interactive for the boot report.
   var old=startup;startup=null;Controls.Remove(old);old.Dispose();Invalidate(true);RecordBootInteractive();
  }
  public void DemoStartup(float p) {
   StopStartup();AttachStartup();startup.SetPhase(p);
  }
  public void CompositeStartup(Bitmap bmp){if(startup==null)return;using(var g=Graphics.FromImage(bmp)){var origin=PointToScreen(Point.Empty);g.TranslateTransform(origin.X-Left,origin.Y-Top);startup.Composite(g);}}
  /// <summary>
  /// `TimedPhase` must be flat from 420 to 699 ms, above .74 by 900 ms and at least .999 by 940 ms.
  /// The region must be non-empty at phase .55 and empty at 1. `End` must remove the overlay, and a
  /// real run must finish within 2.6 s of pumping messages.
  /// </summary>
  public void TestStartup() {
   if(!previewOnly)throw new InvalidOperationException("test only");
   if(StartupSequence.TimedPhase(420)!=StartupSequence.TimedPhase(699)
    ||StartupSequence.TimedPhase(900)<=.74f||StartupSequence.TimedPhase(940)<.999f)throw new Exception("startup hold timing");
   DemoStartup(0);if(startup==null||startup.Region==null)throw new Exception("startup missing");
   DemoStartup(.55f);using(var g=CreateGraphics())if(startup.Region.IsEmpty(g))throw new Exception("startup unexpectedly empty");
   startup.End();if(startup!=null)throw new Exception("startup skip failed");
   DemoStartup(1);using(var g=CreateGraphics())if(!startup.Region.IsEmpty(g))throw new Exception("startup reveal incomplete");
   StopStartup();if(startup!=null)throw new Exception("startup cleanup failed");
   DemoStartup(0);startup.Begin();
   var timer=Stopwatch.StartNew();
   while(startup!=null&&timer.ElapsedMilliseconds<2600){Application.DoEvents();Thread.Sleep(10);}
   if(startup!=null)throw new Exception("startup automatic completion failed");
  }
  void StopCurtain() {if(curtain!=null){var old=curtain;curtain=null;Controls.Remove(old);old.Dispose();}}
  /// <summary>
  /// A demo frame skips the visibility and animation checks and freezes at phase .24. A real
  /// curtain starts only on a visible, non-preview window with menu animation enabled.
  /// </summary>
  void StartCurtain(int n,bool demo=false) {
   StopCurtain();
   if(!demo){
    if(previewOnly||!Visible||!SystemInformation.IsMenuAnimationEnabled)return;
   }
   curtain=new ThemeCurtain(n,StopCurtain); curtain.Bounds=ClientRectangle;
   curtain.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
   Controls.Add(curtain);curtain.BringToFront();
   if(demo){curtain.SetPhase(.24f);}else curtain.Begin();
  }
  public void DemoMotionFrame(float t=.24f){StartCurtain(Theme.Current,true);if(curtain!=null)curtain.SetPhase(t);}
  public void CompositeMotion(Bitmap bmp){
   if(curtain==null)return;
   using(var g=Graphics.FromImage(bmp)){var origin=PointToScreen(Point.Empty);g.TranslateTransform(origin.X-Left,origin.Y-Top);curtain.Composite(g);}
  }
  public void DemoPointerFrame(){
   // Finds the rows whose screen rectangle, converted to `body` coordinates, overlaps the
   // viewport, and picks the middle one of those.
   var source=stack.Controls.OfType<Section>().SelectMany(z=>z.Controls.OfType<Row>())
    .Where(r=>body.ClientRectangle.IntersectsWith(body.RectangleToClient(r.RectangleToScreen(r.ClientRectangle)))).ToList();
   if(source.Count>0)source[source.Count/2].DemoPointerFrame();
  }
  /// <summary>
  /// Checks the row art rules over 120 rows. Each row sits in a run of 3 to 6 rows sharing one of 8
  /// patterns, and patterns repeat after `CycleRows`. An inscription falls on every fourth row
  /// (i=3, 7, 11…). Nine consecutive runs follow pattern `seq%8`.
  /// </summary>
  public void TestMotion() {
   for(int i=0;i<120;i++) {
    int start,len;int p=Row.SpreadAt(i,out start,out len);
    if(p<0||p>7||len<3||len>6||i<start||i>=start+len||Row.PatternIndex(i+Row.CycleRows)!=p)throw new Exception("spread cycle");
    if(Row.InscriptionAt(i,120)!=((i+1)%4==0))throw new Exception("inscription trigger");
   }
   int first=0;for(int seq=0;seq<9;seq++){
    if(Row.PatternIndex(first)!=seq%8)throw new Exception("eight-spread order");
    int len=Row.SpreadLength(seq);
    for(int k=0;k<len;k++)if(Row.PatternIndex(first+k)!=seq%8)throw new Exception("spread continuity");
    first+=len;
   }
   // With i=3 an inscription needs a count of at least 4, and i=4 never carries one.
   if(Row.InscriptionAt(3,3)||!Row.InscriptionAt(3,4)||Row.InscriptionAt(4,5))throw new Exception("threshold");
   ThemeCurtain.VerifyMasks();
   DisplayArt.Verify();
   using(var bmp=new Bitmap(360,100))using(var g=Graphics.FromImage(bmp)){
    for(int variant=0;variant<5;variant++){
     g.Clear(Color.White);DisplayArt.Type(g,"LONE TRAIL",variant,Color.Black,new RectangleF(0,0,360,100),70,false);
     // Samples every second pixel of a 360x100 image, which is 9000 samples. Fewer than 80 pixels
     // with red below 100 counts as text that did not render.
     int dark=0;for(int y=0;y<100;y+=2)for(int x=0;x<360;x+=2)if(bmp.GetPixel(x,y).R<100)dark++;
     if(dark<80)throw new Exception("Font did not render "+variant);
    }
   }
   if(DisplayArt.English("其他")!="OTHER"||DisplayArt.English("学习")!="STUDIES"||DisplayArt.English("新项目")!="PROJECTS")throw new Exception("display mapping");
   // traces must be finite and owned by pointer state, not by global wall time
   for(int style=0;style<3;style++){
    var m=PointerMotion.Create(style);for(int i=0;i<20;i++){m.TraceMove(new PointF(i*8,22));m.Advance(.016f);}
    if(m.TraceCount<5)throw new Exception("trace sampling");
    m.Release();for(int i=0;i<80;i++)m.Advance(.016f);
    if(m.TraceCount!=0)throw new Exception("trace cleanup");
   }
   for(int style=0;style<3;style++){
    var m=PointerMotion.Create(style);m.Move(new PointF(50,16));m.Move(new PointF(150,25));
    using(var bmp=new Bitmap(220,55))using(var g=Graphics.FromImage(bmp)){
     // Steps and paints 120 frames for each style. The check passes if nothing throws.
     for(int f=0;f<120;f++){m.Step(.016f);m.Paint(g,220,55,1);}
    }
   }
   for(int style=0;style<3;style++){
    StartCurtain(style,true);
    if(curtain==null||curtain.Region==null||!curtain.Visible)throw new Exception("motion overlay");
    float intro=curtain.Intro;
    // For each curtain: the time curve is .24 at the end of the intro and 1 at `Duration`. The
    // reveal lasts at most 280 ms and the hold at least 580 ms, and halfway through the reveal the
    // curve reads .62.
    if(Math.Abs(curtain.TimeAt(intro)-.24f)>.0001f||Math.Abs(curtain.TimeAt(curtain.Duration)-1f)>.0001f
     ||curtain.Reveal>280||curtain.Hold<580||Math.Abs(curtain.TimeAt(intro+curtain.Hold+curtain.Reveal*.5f)-.62f)>.0001f)
     throw new Exception("three-stage timing");
    // The curve must stay flat between 20% and 80% of the hold and rise above .24 within 20 ms
    // after the hold ends.
    if(Math.Abs(curtain.TimeAt(intro+curtain.Hold*.2f)-curtain.TimeAt(intro+curtain.Hold*.8f))>.0001f
     ||curtain.TimeAt(intro+curtain.Hold+20)<=.24f)
     throw new Exception("hold curve");
    curtain.Begin();
    var timer=Stopwatch.StartNew();
    bool moved=false;
    // A real run must pass phase .05 and remove itself within 1.8 s.
    while(curtain!=null&&timer.ElapsedMilliseconds<1800){Application.DoEvents();if(curtain!=null&&curtain.Phase>.05f)moved=true;Thread.Sleep(12);}
    if(!moved||curtain!=null){StopCurtain();throw new Exception("motion timing/cleanup "+style);}
   }
  }
  /// <summary>
  /// Saves the style first and stops on a save error, so the screen never shows a style that was
  /// not stored. It then swaps palettes on the whole control tree and replays the curtain.
  /// </summary>
  public void ChangeStyle(int n,bool persist=true) {
    if(n==Theme.Current)return;
    try{
     if(persist)Theme.SaveStyle(file,n);
    }catch(Exception e){Error("风格保存失败："+e.Message);return;}
    StopCurtain();
    // `RefreshRows` resets the scroll to 0, so the position is saved here and restored afterwards.
    int keep=scroll.Value; var old=Theme.Colors();
    Theme.Apply(n);
    var now=Theme.Colors();
    Action<Control> recolor=null;
    recolor=c=>{
     // Recolors by position in the palette: a color equal to old entry k becomes new entry k, and
     // colors that are not in the palette stay as they are.
     int bi=Array.IndexOf(old,c.BackColor), fi=Array.IndexOf(old,c.ForeColor);
     if(bi>=0)c.BackColor=now[bi]; if(fi>=0)c.ForeColor=now[fi];
     if(c is Button btn)btn.FlatAppearance.MouseOverBackColor=Theme.Hover;
     foreach(Control child in c.Controls)recolor(child); c.Invalidate();
    };
    recolor(this);
    BackColor=Theme.Paper; status.ForeColor=Theme.Forest;
    // The primary button's colors depend on batch mode rather than on the palette mapping, so they
    // are set explicitly.
    all.BackColor=managing?Theme.Danger:Theme.Lime; all.ForeColor=managing?Color.White:Theme.Ink;
    RefreshRows(); SetScroll(keep); Invalidate(true);
    StartCurtain(n);
  }
  /// <summary>
  /// Closing the panel clears the text and resets the group, and those change events rebuild the
  /// rows.
  /// </summary>
  void ShowSearch(bool on){searchOpen=on;filter.Visible=on;if(on){search.Focus();search.SelectAll();}else{search.Clear();groups.SelectedIndex=0;all.Focus();}Arrange();}
  /// <summary>
  /// Splits the bar into percentages; in batch mode the category button is hidden and five buttons
  /// remain. The last button takes whatever is left, which absorbs rounding. With width 800 and
  /// p=25, inner is 750: 142+157+127+90+120 takes x to 661, and the last button gets
  /// 800-25-661=114.
  /// </summary>
  void LayoutBar(){
   if(all==null)return;int p=Theme.Scale(25,artScale),inner=Math.Max(5,bar.ClientSize.Width-2*p),x=p;
   var ratios=managing?new[]{23,23,20,15,19}:new[]{19,21,17,12,16,15};
   var btns=managing?new[]{all,add,edit,reload,manage}:new[]{all,add,edit,reload,manage,category};
   category.Visible=!managing;
   for(int i=0;i<btns.Length;i++){int w=i==btns.Length-1?bar.ClientSize.Width-p-x:inner*ratios[i]/100;btns[i].SetBounds(x,Theme.Scale(12,artScale),Math.Max(1,w),Theme.Scale(48,artScale));x+=w;btns[i].Invalidate();}
  }
  void LayoutFilter(){
   // The search box takes the width that is left after the padding, label, group box and clear
   // button, and never less than 70.
   if(clear==null)return;int w=filter.ClientSize.Width,p=Theme.Scale(24,artScale),h=Theme.Scale(28,artScale),gw=Theme.Scale(120,artScale),cw=Theme.Scale(57,artScale);
   int lw=Theme.Scale(87,artScale);
   searchLabel.Text="搜索 Ctrl+K";searchLabel.SetBounds(p,5,lw,h);
   search.SetBounds(p+lw+6,5,Math.Max(70,w-2*p-lw-gw-cw-24),h);groups.SetBounds(w-p-cw-gw-8,5,gw,h);clear.SetBounds(w-p-cw,4,cw,h+2);
  }
  // ---------- Data ----------
  void LoadConfig(bool report) {
   try {
    string last; var cfg=Store.ReadConfig(file,out last); items=cfg.folders; categories=cfg.categories; canWrite=true; stamp=last; selected.Clear(); UpdateGroups(); RefreshRows();
    if(report)status.Text="已刷新 · "+shown.Count+" / "+items.Count+" 个位置";
   } catch(Exception ex) {
    canWrite=false;status.Text="配置读取失败，已保留现有清单";
    MessageBox.Show(this,"配置读取失败。原文件未修改。\n"+ex.Message,"一键文件夹",MessageBoxButtons.OK,MessageBoxIcon.Warning);
   }
  }
  /// <summary>
  /// Returns the SHA-256 of the file bytes in Base64, or an empty string when the file is missing.
  /// `Commit` compares it with `stamp` to detect changes made outside the program.
  /// </summary>
  string Stamp(){if(!File.Exists(file))return "";using(var sha=System.Security.Cryptography.SHA256.Create())using(var stream=File.OpenRead(file))return Convert.ToBase64String(sha.ComputeHash(stream));}
  /// <summary>
  /// Keeps the selected group by name. If the name is gone, `IndexOf` returns -1 and the selection
  /// falls back to index 0.
  /// </summary>
  void UpdateGroups(){
   loading=true;string cur=groups.SelectedItem as string;groups.Items.Clear();groups.Items.Add("全部分组");
   foreach(string c in categories)groups.Items.Add(c);
   groups.SelectedIndex=Math.Max(0,groups.Items.IndexOf(cur??""));loading=false;
  }
  /// <summary>
  /// Orders entries by category and keeps config order within each category. An entry whose group
  /// is not in `categories` does not appear in the result.
  /// </summary>
  List<Entry> OrderedItems(){
   var byGroup=items.ToLookup(x=>x.group);return categories.SelectMany(c=>byGroup[c]).ToList();
  }
  /// <summary>
  /// Matches the search text, trimmed and ignoring case, as a substring of name, path and group
  /// joined by spaces. A group filter applies only when an item after index 0 is selected.
  /// </summary>
  List<Entry> FilteredItems(List<Entry> ordered=null){string q=search.Text.Trim(); string g=groups.SelectedIndex>0?(string)groups.SelectedItem:null;return (ordered??OrderedItems()).Where(x=>(g==null||x.group==g)&&(q.Length==0||(x.name+" "+x.path+" "+x.group).IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0)).ToList();}
  /// <summary>
  /// Runs the lazy builder to the end at once.
  /// </summary>
  void RefreshRows(){ foreach(var _ in BuildRows()){} }
  /// <summary>
  /// Nothing happens until the sequence is enumerated. Numbers are 1-based positions in the
  /// unfiltered order, so a row keeps its number while filters change.
  /// </summary>
  IEnumerable<int> BuildRows(){
   var ordered=OrderedItems();
   var numbers=ordered.Select((item,i)=>new{item,i}).ToDictionary(z=>z.item,z=>z.i+1);
   shown=FilteredItems(ordered);
   var counts=items.ToLookup(x=>x.group); var visible=shown.ToLookup(x=>x.group);
   // `Distribution` leaves out empty categories, while `GroupCount` includes them.
   head.Count=items.Count; head.GroupCount=categories.Count; head.Distribution=categories.Select(g=>counts[g].Count()).Where(n=>n>0).ToArray(); head.Invalidate();
   stack.SuspendLayout(); int built=0;
   try{
    scroll.Value=0; stack.Top=0;
    // Disposing the old sections and rows also fires their `Disposed` handlers, which dispose
    // their context menus.
    foreach(Control c in stack.Controls.Cast<Control>().ToArray())c.Dispose();
    stack.Controls.Clear();
    int ordinal=0;
    foreach(string cat in categories){
     ordinal++;
     // `ordinal` is counted before the skip, so a section's `Ordinal` is its position in the full
     // category list even when a group filter is on.
     if(groups.SelectedIndex>0&&cat!=(string)groups.SelectedItem)continue;
     var list=visible[cat].ToList(); int visibleCount=list.Count;
     // Empty categories still show while the search box is empty, with a count of 0, and are
     // hidden once a search term is typed.
     if(visibleCount==0&&search.Text.Trim().Length>0)continue;
     int total=counts[cat].Count();
     var sec=new Section{Group=cat,Ordinal=ordinal,Total=items.Count,Count=total,VisibleCount=visibleCount,BackColor=Theme.Paper,
      DesignH=visibleCount<=1?94:visibleCount*56+6,Gap=7,AccessibleName=cat+" "+total+" 项"};
     var menu=new ContextMenuStrip();
     menu.Items.Add("向此分类添加文件夹",null,(o,e)=>AddFolder(cat));
     menu.Items.Add("分类管理",null,(o,e)=>ManageCategories(cat));
     sec.ContextMenuStrip=menu; sec.Disposed+=(o,e)=>menu.Dispose();
     tips.SetToolTip(sec,cat+"：共 "+total+" 项，当前显示 "+visibleCount+" 项");
     stack.Controls.Add(sec); sec.SuspendLayout();
     try{
      foreach(Entry it in list){
       // Rows are 54 tall in the Masses style, 88 when alone in a section, and 56 otherwise.
       int rowH=Theme.Current==Theme.Style.Masses?54:(visibleCount==1?88:56);
       var row=new Row{Item=it,Number=numbers[it],Managing=managing,Chosen=managing&&selected.Contains(Store.Key(it.path)),
        AccessibleName=it.name+" "+it.path,Text=it.name,DesignH=rowH};
       row.BindArt();
       row.Click+=(o,e)=>{
        // `Add` returns false when the key is already there, so one click toggles the selection.
        // The section is repainted too, along with the status.
        if(managing){string key=Store.Key(it.path);if(!selected.Add(key))selected.Remove(key);row.Chosen=selected.Contains(key);row.Invalidate();sec.Invalidate();UpdateStatus();}
        else OpenMany(new List<Entry>{it});};
       row.MouseWheel+=Wheel;
       // Scrolls so that a row receiving keyboard focus is fully inside the viewport, using its
       // position in `stack`.
       row.GotFocus+=(o,e)=>{int top=sec.Top+row.Top;
        if(top<scroll.Value)SetScroll(top);
        else if(top+row.Height>scroll.Value+body.ClientSize.Height)SetScroll(top+row.Height-body.ClientSize.Height);};
       row.MenuFactory=()=>RowMenu(it);
       row.Disposed+=(o,e)=>{if(row.ContextMenuStrip!=null)row.ContextMenuStrip.Dispose();};
       tips.SetToolTip(row,it.path);
       row.AllowDrop=true;
       row.DragEnter+=(o,e)=>{e.Effect=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;};
       row.DragDrop+=(o,e)=>{var p=e.Data.GetData(DataFormats.FileDrop) as string[]; if(p!=null)AddPaths(p);};
       sec.Controls.Add(row);
       // Yields after each row is added. The `finally` still resumes layout if the caller abandons
       // the enumeration early.
       yield return ++built;
      }
     }finally{if(!sec.IsDisposed)sec.ResumeLayout(false);}
     sec.MouseWheel+=Wheel;
    }
    // When no sections remain, a single label explains whether the list is empty or only the
    // filter matched nothing.
    if(stack.Controls.Count==0)stack.Controls.Add(new Label{Text=items.Count==0?"尚无目录 · 添加文件夹或拖入目录":"没有匹配的位置 · 清空搜索或切换分组",
     ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleCenter,Height=72});
    // During boot, layout waits for the `Arrange` call in `BootLoad`.
    if(!booting)LayoutRows();
    UpdateStatus();
   }finally{if(!stack.IsDisposed)stack.ResumeLayout(false);}
  }

  /// <summary>
  /// Clamps to the highest value that can be reached, Maximum−LargeChange+1. With content 1500 tall
  /// (Maximum 1499) and a viewport of 900, the top is 600.
  /// </summary>
  void SetScroll(int v){scroll.Value=Math.Max(0,Math.Min(v,Math.Max(0,scroll.Maximum-scroll.LargeChange+1)));}
  /// <summary>
  /// `Delta/120` uses integer division, and each notch moves 54 pixels: one notch down (Delta -120)
  /// adds 54. Marking the event handled stops it from going further.
  /// </summary>
  void Wheel(object sender,MouseEventArgs e){if(scroll.Visible){SetScroll(scroll.Value-e.Delta/120*54);var h=e as HandledMouseEventArgs;if(h!=null)h.Handled=true;}}

  // ---------- Rows ----------
  int SectionHeight(Section sec,float s){
   int content=sec.Controls.Cast<Control>().Sum(r=>Theme.Scale(((Row)r).DesignH,s));
   return Theme.Current==Theme.Style.Masses?Theme.Scale(52,s)+Math.Max(Theme.Scale(48,s),content)+Theme.Scale(6,s):(Math.Max(Theme.Scale(88,s),content)+Theme.Scale(6,s));
  }
  /// <summary>
  /// Works in two passes. The first sums section heights to decide whether the scroll bar is
  /// needed, which narrows the width. The second places sections and rows. A non-section control,
  /// the empty-state label, takes 72 plus a gap of 4.
  /// </summary>
  void LayoutRows(){
   if(initializing||layingOut)return;layingOut=true;
   try{
   float s=artScale;int pad=Theme.Scale(10,s),h=pad;
   foreach(Control c in stack.Controls){var sec=c as Section;if(sec!=null){int top=h;int natural=Theme.Current!=Theme.Style.Masses?Math.Max(Theme.Scale(88,s),sec.Controls.Cast<Control>().Sum(r=>Theme.Scale(((Row)r).DesignH,s)))+Theme.Scale(6+sec.Gap,s):(SectionHeight(sec,s)+Theme.Scale(sec.Gap,s));h=top+natural;} else h+=Theme.Scale(76,s);}   h+=Theme.Scale(10,s);
   bool need=h>body.ClientSize.Height;scroll.Visible=need;int w=Math.Max(1,body.ClientSize.Width- (need?SystemInformation.VerticalScrollBarWidth:0));
   int width=Math.Max(100,w-2*Theme.Scale(24,s));int y=Theme.Scale(10,s);
   foreach(Control c in stack.Controls){var sec=c as Section;if(sec!=null){
    // `Side` is the left band of each section, 72 or 130 scaled. Rows start 4 pixels after it.
    sec.ArtScale=s;sec.Side=Theme.Scale(Theme.Current==Theme.Style.Masses?72:130,s);
    int hh=SectionHeight(sec,s);sec.SetBounds(Theme.Scale(24,s),y,width,hh);
    int rowY=Theme.Current==Theme.Style.Masses?Theme.Scale(52,s):0;
    int localFolio=0;
    foreach(Row row in sec.Controls){row.FolioLocal=localFolio;row.ArtScale=s;row.SetBounds(sec.Side+Theme.Scale(4,s),rowY,Math.Max(1,width-sec.Side-Theme.Scale(4,s)),Theme.Scale(row.DesignH,s));rowY+=row.Height;localFolio++;row.Invalidate();}
    y+=hh+Theme.Scale(sec.Gap,s);sec.Invalidate();}
    else {c.SetBounds(Theme.Scale(24,s),y,width,Theme.Scale(72,s));y+=Theme.Scale(76,s);}}
   stack.Size=new Size(w,Math.Max(h,y));
   // With `Maximum` at h-1 and `LargeChange` at the viewport height, `SetScroll` allows scrolling
   // to exactly h minus the viewport.
   scroll.Maximum=Math.Max(0,h-1);scroll.LargeChange=Math.Max(1,body.ClientSize.Height);scroll.SmallChange=Theme.Scale(60,s);
   // When everything fits, the scroll resets to 0; otherwise the old position is clamped to the
   // new range.
   SetScroll(need?scroll.Value:0);stack.Top=-scroll.Value;scroll.BringToFront();
   }finally{layingOut=false;}
  }
  void UpdateStatus() {
   status.SetMetrics(items.Count,shown.Count,selected.Count,managing,!previewOnly);
   status.Text=(managing?"已选 "+selected.Count+" 项 · ":"")+"显示 "+shown.Count+" / "+items.Count+" 个位置";
   // The primary button is disabled while folders open, and in batch mode also while nothing is
   // selected.
   if(managing) all.Text="移除所选 "+selected.Count; all.Enabled=!busy && (!managing||selected.Count>0);
  }
  /// <summary>
  /// Entering or leaving batch mode always clears the selection. `RefreshRows` resets the scroll,
  /// so the saved position is restored afterwards.
  /// </summary>
  void SetManage(bool on) {
   int keep=scroll.Value;
   managing=on; selected.Clear(); all.BackColor=on?Theme.Danger:Theme.Lime; all.ForeColor=on?Color.White:Theme.Ink;
   all.Text=on?"移除所选":"全部打开"; add.Text=on?"全选结果":"添加文件夹"; edit.Text=on?"取消全选":"编辑列表"; reload.Text=on?"完成":"刷新"; manage.Text=on?"退出管理":"批量管理";
   ((ActionButton)all).Symbol=on?6:1;((ActionButton)add).Symbol=on?7:2;
   foreach(Button b in new[]{all,add,edit,reload,manage}){((ActionButton)b).RefNormal=!on; b.Invalidate();}
   LayoutBar();bar.Invalidate();RefreshRows();SetScroll(keep);
  }

  // ---------- File actions ----------
  ContextMenuStrip RowMenu(Entry it) {
   var m=new ContextMenuStrip();
   m.Items.Add("打开文件夹",null,(s,e)=>OpenMany(new List<Entry>{it}));
   m.Items.Add("复制路径",null,(s,e)=>{try{Clipboard.SetText(Store.Key(it.path));status.Text="已复制路径";}catch(Exception ex){Error(ex.Message);}});
   m.Items.Add("编辑此项",null,(s,e)=>EditAll(it));
   var move=new ToolStripMenuItem("移动到分类");
   foreach(string cat in categories){string dest=cat;
    var child=new ToolStripMenuItem(dest){Enabled=dest!=it.group};
    child.Click+=(s,e)=>Commit(items.Select(x=>new Entry{name=x.name,path=x.path,group=x==it?dest:x.group}).ToList());
    move.DropDownItems.Add(child);}
   m.Items.Add(move);
   m.Items.Add("从清单移除",null,(s,e)=>Remove(new List<Entry>{it}));
   return m;
  }
  // ---------- Commands ----------
  void Error(string s){MessageBox.Show(this,s,"一键文件夹",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  /// <summary>
  /// Refuses when writing is off or when the file hash differs from `stamp`. After saving it reads
  /// the file back, so `items` and `categories` hold what the store returns, then clears the
  /// selection and rebuilds. Any error shows a message, keeps the old list and returns false. A
  /// null category list keeps the current one.
  /// </summary>
  bool Commit(List<Entry> next,List<string> nextCategories=null) {
   try { if(!canWrite)throw new InvalidOperationException("请先恢复有效配置并刷新"); if(stamp!=Stamp())throw new IOException("配置已被外部修改，请先刷新"); Store.Save(file,next,nextCategories??categories);
    string last;var cfg=Store.ReadConfig(file,out last);items=cfg.folders;categories=cfg.categories;stamp=last;selected.Clear();UpdateGroups();RefreshRows();return true;
   } catch(Exception ex) { Error("保存失败，原清单保留。\n"+ex.Message);return false;}
  }
  void AddFolder(string target=null) { using(var d=new FolderBrowserDialog{Description="选择需要加入的文件夹"}) if(d.ShowDialog(this)==DialogResult.OK)AddPaths(new[]{d.SelectedPath},target); }
  /// <summary>
  /// Skips duplicates, comparing `Store.Key` ignoring case against existing entries and within the
  /// batch, and keeps only folders that exist. The group is `target`, else the filtered group, else
  /// `其他` if present, else the first category. An exception for one path just skips that path.
  /// </summary>
  void AddPaths(string[] paths,string target=null) {
   var next=items.ToList(); var seen=new HashSet<string>(next.Select(x=>Store.Key(x.path)),StringComparer.OrdinalIgnoreCase); int n=0;
   foreach(string p in paths) { try { string full=Store.Key(p); if(Directory.Exists(full)&&seen.Add(full)) {next.Add(new Entry{name=Path.GetFileName(full.TrimEnd('\\')),path=full,group=target??(groups.SelectedIndex>0?(string)groups.SelectedItem:(categories.Contains("其他")?"其他":categories.First()))});n++;}}catch{}}
   // When nothing new is added, nothing is committed and the status explains why.
   if(n==0){status.Text="没有新增目录（路径无效或已存在）";return;}
   if(Commit(next)) status.Text="已添加 "+n+" 个目录";
  }
  /// <summary>
  /// Saves the grid exactly as edited through `Commit`. Empty cells become empty strings through
  /// `Convert.ToString`. The dialog closes only when the commit succeeds, so a rejected save leaves
  /// the edits open.
  /// </summary>
  void EditAll(Entry target=null) {
   using(var f=new Form{Text="编辑文件夹清单",Icon=Brand.Icon,ShowIcon=true,StartPosition=FormStartPosition.CenterParent,Size=new Size(760,440),MinimumSize=new Size(520,320),Font=ui,BackColor=Theme.Paper}) {
    var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Theme.Paper,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,BorderStyle=BorderStyle.None,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Theme.Line,EnableHeadersVisualStyles=false,ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.Single,ColumnHeadersHeight=38,ColumnHeadersDefaultCellStyle={BackColor=Theme.Forest,ForeColor=Theme.Paper,Font=strong},DefaultCellStyle={BackColor=Theme.Paper,ForeColor=Theme.Ink,SelectionBackColor=Theme.Hover,SelectionForeColor=Theme.Deep,Padding=new Padding(5,2,5,2)},RowTemplate={Height=34}};
    grid.Columns.Add("name","名称");grid.Columns.Add("path","绝对路径");
    var gc=new DataGridViewComboBoxColumn{Name="group",HeaderText="分组",FlatStyle=FlatStyle.Flat};gc.Items.AddRange(categories.Cast<object>().ToArray());grid.Columns.Add(gc);
    // New grid rows default to `其他` when that category exists, else to the first category.
    grid.DefaultValuesNeeded+=(s,e)=>e.Row.Cells[2].Value=categories.Contains("其他")?"其他":categories.First();
    grid.Columns[1].FillWeight=220;foreach(Entry it in items)grid.Rows.Add(it.name,it.path,it.group);
    var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,BackColor=Theme.Paper,Padding=new Padding(8,6,8,0)};
    var save=Btn("保存",true);save.Width=96;var cancel=Btn("取消");cancel.Width=96;cancel.DialogResult=DialogResult.Cancel;
    bottom.Controls.AddRange(new Control[]{save,cancel});f.Controls.Add(grid);f.Controls.Add(bottom);f.CancelButton=cancel;
    save.Click+=(s,e)=>{grid.EndEdit();var next=new List<Entry>();
     foreach(DataGridViewRow r in grid.Rows)if(!r.IsNewRow)next.Add(new Entry{name=Convert.ToString(r.Cells[0].Value),path=Convert.ToString(r.Cells[1].Value),group=Convert.ToString(r.Cells[2].Value)});if(Commit(next))f.DialogResult=DialogResult.OK;};
    // The grid is filled in `items` order, so an entry's index in `items` is its grid row index.
    if(target!=null)f.Shown+=(s,e)=>{int i=items.IndexOf(target);if(i>=0&&i<grid.Rows.Count){grid.CurrentCell=grid.Rows[i].Cells[0];grid.BeginEdit(true);}};
    f.ShowDialog(this);
   }
  }
  /// <summary>
  /// Builds new `Entry` objects, so the source list and its entries are left unchanged.
  /// </summary>
  static List<Entry> Reassign(List<Entry> source,string oldName,string newName)=>source.Select(x=>new Entry{name=x.name,path=x.path,group=x.group==oldName?newName:x.group}).ToList();
  /// <summary>
  /// Moves each selected element one step past an unselected neighbor, so a block of selected
  /// elements moves together. For [a,B,C,d] with B and C selected and direction -1, the result is
  /// [B,C,a,d]. An element already at the edge stays put.
  /// </summary>
  static bool Shift<T>(List<T> list,Predicate<T> selected,int direction){
   bool changed=false;
   if(direction<0){for(int i=1;i<list.Count;i++)if(selected(list[i])&&!selected(list[i-1])){var tmp=list[i-1];list[i-1]=list[i];list[i]=tmp;changed=true;}}
   else {for(int i=list.Count-2;i>=0;i--)if(selected(list[i])&&!selected(list[i+1])){var tmp=list[i+1];list[i+1]=list[i];list[i]=tmp;changed=true;}}
   return changed;
  }
  /// <summary>
  /// Rebuilds the list category by category in `cats` order and shifts within each category only.
  /// Entries whose group is not in `cats` are not carried over.
  /// </summary>
  static List<Entry> ShiftFolders(List<Entry> source,List<string> cats,HashSet<string> keys,int direction){
   var result=new List<Entry>();
   foreach(var cat in cats){
    var list=source.Where(x=>x.group==cat).ToList();
    Shift(list,x=>keys.Contains(Store.Key(x.path)),direction);
    result.AddRange(list);
   }
   return result;
  }
  // Transfers are explicit and deferred: the grid keeps original order until
  // the shared save pipeline commits the complete snapshot.
  static List<Entry> ReassignSelected(List<Entry> source,HashSet<string> keys,string dest)=>source.Select(x=>new Entry{
   name=x.name,path=x.path,group=keys.Contains(Store.Key(x.path))?dest:x.group}).ToList();
  /// <summary>
  /// Edits copies, `cats` and `work`, and nothing is stored until Save calls `Commit(work,cats)`.
  /// It does nothing while batch mode is on.
  /// </summary>
  public void ManageCategories(string initial=null,bool test=false,string previewPath=null) {
   if(managing)return;
   var cats=categories.ToList(); var work=items.Select(x=>new Entry{name=x.name,path=x.path,group=x.group}).ToList();
   using(var f=new CategoryWindow(previewPath!=null){Text="分类管理 / CATEGORY INDEX",Icon=Brand.Icon,StartPosition=FormStartPosition.CenterParent,Size=new Size(1010,590),MinimumSize=new Size(790,450),BackColor=Theme.Paper,Font=ui}){
    var title=new Label{Text="分类管理  /  CATEGORY INDEX",Dock=DockStyle.Top,Height=54,BackColor=Theme.Forest,ForeColor=Theme.Paper,Font=strong,Padding=new Padding(18,0,0,0),TextAlign=ContentAlignment.MiddleLeft};
    var list=new ListBox{Dock=DockStyle.Fill,BackColor=Theme.White,ForeColor=Theme.Ink,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false};
    var name=new TextBox{Dock=DockStyle.Top,MaxLength=12,BackColor=Theme.White,ForeColor=Theme.Ink};
    var nameLabel=new Label{Dock=DockStyle.Top,Height=32,Text="大类名称 / 1–12 字",ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleLeft};
    var left=new Panel{Dock=DockStyle.Left,Width=252,Padding=new Padding(0,0,14,0)};
    var leftActions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=152,FlowDirection=FlowDirection.LeftToRight,WrapContents=true};
    Button add=Btn("新建分类",true),ren=Btn("重命名"),del=Btn("删除分类"),catUp=Btn("↑ 上移大类"),catDown=Btn("↓ 下移大类");
    foreach(var b in new[]{catUp,catDown,add,ren,del}){b.Width=105;b.Height=38;leftActions.Controls.Add(b);}
    left.Controls.Add(list);left.Controls.Add(leftActions);left.Controls.Add(name);left.Controls.Add(nameLabel);
    var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
     BackgroundColor=Theme.Paper,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=true,BorderStyle=BorderStyle.FixedSingle,
     CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Theme.Line,EnableHeadersVisualStyles=false,ColumnHeadersHeight=35,
     ColumnHeadersDefaultCellStyle={BackColor=Theme.Forest,ForeColor=Theme.Paper,Font=strong},DefaultCellStyle={BackColor=Theme.White,ForeColor=Theme.Ink,SelectionBackColor=Theme.Hover,SelectionForeColor=Theme.Deep},RowTemplate={Height=32}};
    grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="pick",HeaderText="选",AutoSizeMode=DataGridViewAutoSizeColumnMode.None,Width=44,SortMode=DataGridViewColumnSortMode.NotSortable});
    grid.Columns.Add(new DataGridViewTextBoxColumn{Name="name",HeaderText="文件夹",ReadOnly=true,FillWeight=105,SortMode=DataGridViewColumnSortMode.NotSortable});
    grid.Columns.Add(new DataGridViewTextBoxColumn{Name="group",HeaderText="当前大类",ReadOnly=true,FillWeight=62,SortMode=DataGridViewColumnSortMode.NotSortable});
    grid.Columns.Add(new DataGridViewTextBoxColumn{Name="path",HeaderText="路径",ReadOnly=true,FillWeight=185,SortMode=DataGridViewColumnSortMode.NotSortable});
    var filter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=130,BackColor=Theme.White,ForeColor=Theme.Ink};
    var dest=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=140,BackColor=Theme.White,ForeColor=Theme.Ink};
    Button all=Btn("全选"),none=Btn("清空"),move=Btn("移动所选",true);
    foreach(var b in new[]{all,none,move}){b.Height=32;b.Width=b==move?100:65;}
    var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=40,WrapContents=false,Padding=new Padding(0,2,0,0)};
    top.Controls.Add(new Label{Text="来源分类",AutoSize=true,Margin=new Padding(0,8,5,0),ForeColor=Theme.Forest});top.Controls.Add(filter);top.Controls.Add(all);top.Controls.Add(none);
    var bottomBar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=43,WrapContents=false,Padding=new Padding(0,4,0,0)};
    bottomBar.Controls.Add(new Label{Text="移动到",AutoSize=true,Margin=new Padding(0,8,5,0),ForeColor=Theme.Forest});bottomBar.Controls.Add(dest);bottomBar.Controls.Add(move);
    Button folderUp=Btn("↑ 上移目录"),folderDown=Btn("↓ 下移目录");folderUp.Width=115;folderDown.Width=115;folderUp.Height=32;folderDown.Height=32;
    var sortBar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=40,WrapContents=false};
    sortBar.Controls.AddRange(new Control[]{folderUp,folderDown,new Label{Text="同大类内排序",AutoSize=true,ForeColor=Theme.Muted,Margin=new Padding(4,9,0,0)}});
    var info=new Label{Dock=DockStyle.Bottom,Height=35,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Theme.Muted};
    var right=new Panel{Dock=DockStyle.Fill};right.Controls.Add(grid);right.Controls.Add(info);right.Controls.Add(bottomBar);right.Controls.Add(sortBar);right.Controls.Add(top);
    var footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
    var save=Btn("保存",true);var cancel=Btn("取消");save.Width=96;cancel.Width=96;save.Height=35;cancel.Height=35;cancel.DialogResult=DialogResult.Cancel;
    footer.Controls.AddRange(new Control[]{save,cancel});var body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(16)};body.Controls.Add(right);body.Controls.Add(left);
    f.Controls.Add(body);f.Controls.Add(footer);f.Controls.Add(title);f.CancelButton=cancel;
    bool updating=false;
    // Rows carry their path in `Tag`, so the checked set is built as `Store.Key` values that
    // survive repopulating the grid.
    Func<HashSet<string>> picked=()=>new HashSet<string>(grid.Rows.Cast<DataGridViewRow>().Where(r=>Convert.ToBoolean(r.Cells[0].Value)).Select(r=>Store.Key((string)r.Tag)),StringComparer.OrdinalIgnoreCase);
    Action updateInfo=()=>{int picks=picked().Count;info.Text="已勾选 "+picks+" / "+grid.Rows.Count+" 个 · 移动仅修改分类，保存后生效";
     move.Enabled=picks>0&&dest.SelectedIndex>=0;folderUp.Enabled=folderDown.Enabled=picks>0;catUp.Enabled=list.SelectedIndex>0;catDown.Enabled=list.SelectedIndex>=0&&list.SelectedIndex<cats.Count-1;};
    // `updating` stops this from re-entering through the filter's change event while `refresh`
    // rebuilds the combo boxes.
    Action populate=()=>{if(updating)return;updating=true;try{grid.Rows.Clear();string filterCat=filter.SelectedIndex>0?(string)filter.SelectedItem:null;foreach(var it in cats.Where(c=>filterCat==null||c==filterCat).SelectMany(c=>work.Where(x=>x.group==c))){int r=grid.Rows.Add(false,it.name,it.group,it.path);grid.Rows[r].Tag=it.path;grid.Rows[r].Cells[3].ToolTipText=it.path;}}finally{updating=false;}updateInfo();};
    // Rebuilds the category list, filter and destination. It keeps the previous filter and
    // destination when they still exist and otherwise falls back to `sel`, then repopulates the
    // grid once at the end.
    Action<string> refresh=sel=>{string currentFilter=filter.SelectedIndex>0?(string)filter.SelectedItem:null;string currentDest=dest.SelectedItem as string;updating=true;try{list.Items.Clear();foreach(string c in cats)list.Items.Add(c+"  /  "+work.Count(x=>x.group==c));list.SelectedIndex=Math.Max(0,cats.IndexOf(sel));filter.Items.Clear();filter.Items.Add("全部分类");filter.Items.AddRange(cats.Cast<object>().ToArray());filter.SelectedIndex=currentFilter!=null&&cats.Contains(currentFilter)?cats.IndexOf(currentFilter)+1:0;dest.Items.Clear();dest.Items.AddRange(cats.Cast<object>().ToArray());dest.SelectedIndex=currentDest!=null&&cats.Contains(currentDest)?cats.IndexOf(currentDest):Math.Max(0,cats.IndexOf(sel));}finally{updating=false;}populate();};
    list.SelectedIndexChanged+=(s,e)=>{if(list.SelectedIndex>=0&&list.SelectedIndex<cats.Count){name.Text=cats[list.SelectedIndex];if(!updating){dest.SelectedItem=cats[list.SelectedIndex];updateInfo();}}};
    filter.SelectedIndexChanged+=(s,e)=>populate();dest.SelectedIndexChanged+=(s,e)=>{if(!updating)updateInfo();};
    // Commits a checkbox edit as soon as it is clicked, so `CellValueChanged` fires at once rather
    // than when the cell loses focus.
    grid.CurrentCellDirtyStateChanged+=(s,e)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
    grid.CellValueChanged+=(s,e)=>{if(!updating&&e.RowIndex>=0&&e.ColumnIndex==0)updateInfo();};
    Action<bool> markAll=val=>{updating=true;try{foreach(DataGridViewRow row in grid.Rows)row.Cells[0].Value=val;}finally{updating=false;}updateInfo();};
    all.Click+=(s,e)=>markAll(true);none.Click+=(s,e)=>markAll(false);
    // Changes only the group of the checked entries. Their order in `work` stays the same.
    Action transfer=()=>{grid.EndEdit();var p=picked();if(p.Count==0||dest.SelectedIndex<0)return;string target=(string)dest.SelectedItem;work=ReassignSelected(work,p,target);refresh(target);};
    move.Click+=(s,e)=>transfer();
    Action<int> reorderCat=dir=>{int i=list.SelectedIndex;if(i<0)return;string c=cats[i];if(Shift(cats,x=>x==c,dir))refresh(c);};
    catUp.Click+=(s,e)=>reorderCat(-1);catDown.Click+=(s,e)=>reorderCat(1);
    // Repopulating clears the checks, so the moved rows are checked again by key and can be moved
    // repeatedly.
    Action<int> reorderFolder=dir=>{grid.EndEdit();var p=picked();if(p.Count==0)return;work=ShiftFolders(work,cats,p,dir);populate();updating=true;try{foreach(DataGridViewRow row in grid.Rows)row.Cells[0].Value=p.Contains(Store.Key((string)row.Tag));}finally{updating=false;}updateInfo();};
    folderUp.Click+=(s,e)=>reorderFolder(-1);folderDown.Click+=(s,e)=>reorderFolder(1);
    // The name goes through `Store.CategoryName` first. The all-categories label is reserved
    // because it is the first item of the source filter.
    add.Click+=(s,e)=>{try{string c=Store.CategoryName(name.Text);if(c=="全部分类"||cats.Contains(c))throw new InvalidDataException("分类已存在或名称保留");cats.Add(c);refresh(c);}catch(Exception ex){MessageBox.Show(f,ex.Message,"分类管理");}};
    ren.Click+=(s,e)=>{try{int i=list.SelectedIndex;if(i<0)return;string old=cats[i],c=Store.CategoryName(name.Text);if(old==c)return;if(c=="全部分类"||cats.Contains(c))throw new InvalidDataException("分类已存在或名称保留");cats[i]=c;work=Reassign(work,old,c);refresh(c);}catch(Exception ex){MessageBox.Show(f,ex.Message,"分类管理");}};
    // Refuses to delete the last category. Entries from the deleted category go to `其他` when it is
    // another category, otherwise to the first remaining one.
    del.Click+=(s,e)=>{int i=list.SelectedIndex;if(i<0)return;if(cats.Count==1){MessageBox.Show(f,"至少保留一个分类。","分类管理");return;}string old=cats[i],fallback=cats.FirstOrDefault(x=>x=="其他"&&x!=old)??cats.First(x=>x!=old);int n=work.Count(x=>x.group==old);
      if(MessageBox.Show(f,"删除分类「"+old+"」？"+(n>0?"\n其中 "+n+" 项将迁移至「"+fallback+"」。":"")+"\n磁盘文件保持原样。","确认删除分类",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
      work=Reassign(work,old,fallback);cats.RemoveAt(i);refresh(fallback);};
    save.Click+=(s,e)=>{if(Commit(work,cats))f.DialogResult=DialogResult.OK;};
    refresh(initial??cats.First());
    // Runs a scripted check against the current config. It expects the first two categories to be
    // `学习` and `空分类`, writes `sort-test.json` beside the config, confirms that moves do not touch
    // `items` before committing, and finally commits the original lists back.
    if(test){
     string[] originalPaths=items.Select(x=>x.path).ToArray();
     filter.SelectedIndex=0;list.SelectedIndex=1;reorderCat(-1);
     if(cats[0]!="空分类")throw new Exception("category up");reorderCat(1);if(cats[0]!="学习")throw new Exception("category down");
     grid.Rows[1].Cells[0].Value=true;reorderFolder(-1);
     if(work[0].path!=originalPaths[1]||picked().Count!=1)throw new Exception("folder up");
     string sortPath=Path.Combine(Path.GetDirectoryName(file),"sort-test.json");
     list.SelectedIndex=1;reorderCat(-1);Store.Save(sortPath,work,cats);var sortRead=Store.ReadConfig(sortPath);
     if(sortRead.categories[0]!="空分类"||sortRead.folders[0].path!=originalPaths[1])throw new Exception("sort persistence");
     reorderCat(1);grid.Rows[0].Cells[0].Value=true;reorderFolder(1);if(!work.Select(x=>x.path).SequenceEqual(originalPaths))throw new Exception("folder down");
     markAll(false);markAll(true);if(picked().Count!=items.Count)throw new Exception("bulk checkbox select");markAll(false);if(picked().Count!=0)throw new Exception("bulk clear");
     grid.Rows[0].Cells[0].Value=true;dest.SelectedItem="空分类";transfer();
     if(work[0].group!="空分类"||work[1].group!=items[1].group||!work.Select(x=>x.path).SequenceEqual(originalPaths))throw new Exception("partial move");
     if(items[0].group=="空分类")throw new Exception("premature mutation");
     markAll(true);dest.SelectedItem="其他";transfer();
     if(work.Any(x=>x.group!="其他")||!work.Select(x=>x.path).SequenceEqual(originalPaths))throw new Exception("bulk move");
     var ai=items.ToList();var bi=categories.ToList();
     if(!Commit(work,cats)||Store.Read(file).Any(x=>x.group!="其他"))throw new Exception("bulk save");
     if(!Commit(ai,bi))throw new Exception("test restore");
    } else if (previewPath != null) {
     // Shows the dialog transparent and off-screen, lays it out, saves a bitmap to `previewPath`
     // and closes it.
     f.ShowInTaskbar=false;f.Opacity=0;
     f.StartPosition=FormStartPosition.Manual;
     f.Location=new Point(SystemInformation.VirtualScreen.Left-5000,SystemInformation.VirtualScreen.Top-5000);
     f.Show();
     Application.DoEvents();
     f.PerformLayout();
     using(var bmp=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(bmp,new Rectangle(0,0,f.Width,f.Height));bmp.Save(previewPath);}
     f.Close();
    } else f.ShowDialog(this);
   }
  }
  void DeleteSelected() { Remove(items.Where(x=>selected.Contains(Store.Key(x.path))).ToList()); }
  void Remove(List<Entry> del) {
   if(del.Count==0)return;
   if(MessageBox.Show(this,"从清单移除 "+del.Count+" 项？仅移除快捷记录，不删除磁盘文件。","确认移除",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
   var keys=new HashSet<string>(del.Select(x=>Store.Key(x.path)),StringComparer.OrdinalIgnoreCase);
   // Keeps every entry whose key is not in the removal set, compared ignoring case.
   if(Commit(items.Where(x=>!keys.Contains(Store.Key(x.path))).ToList()))status.Text="已移除 "+del.Count+" 项 · 上一版配置已备份";
  }
  /// <summary>
  /// Returns at once for previews, while busy, or with nothing to open. The same single path is
  /// ignored if it is opened again within 500 ms. More than 12 entries need confirmation. Folders
  /// open on a worker thread, 100 ms apart when there are several, and failures are collected and
  /// reported together.
  /// </summary>
  async void OpenMany(List<Entry> entries) {
   if(previewOnly||busy||entries.Count==0)return;
   if(entries.Count==1){string key=Store.Key(entries[0].path);if(key.Equals(lastOpenKey,StringComparison.OrdinalIgnoreCase)&&(DateTime.UtcNow-lastOpen).TotalMilliseconds<500)return;lastOpen=DateTime.UtcNow;lastOpenKey=key;}
   if(entries.Count>12&&MessageBox.Show(this,"打开 "+entries.Count+" 个文件夹？","确认",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   busy=true;UpdateStatus();status.Text="正在打开 "+entries.Count+" 个位置…";
   var failed=await Task.Run(()=>{var f=new List<string>();
    foreach(var it in entries){try{string path=Store.Key(it.path);
     if(!Directory.Exists(path))throw new DirectoryNotFoundException("目录不存在");
     Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
     }
    catch(Exception ex){f.Add(it.name+"："+ex.Message);}
    if(entries.Count>1)Thread.Sleep(100);}
    return f;});
   // If the window closed meanwhile, no control is touched.
   if(IsDisposed)return;busy=false;UpdateStatus();
   status.Text="已打开 "+(entries.Count-failed.Count)+"/"+entries.Count+" 个位置";
   if(failed.Count>0)Error("以下目录无法打开（清单已保留）：\n"+string.Join("\n",failed));
  }
  /// <summary>
  /// The checks run in order of priority. During boot only Escape works, and it closes the window.
  /// During startup, Escape, Enter or Space skips the animation. Then come the shortcuts, with
  /// Escape stepping back through batch mode, search and closing. The last shortcuts apply only
  /// when neither filter box has focus.
  /// </summary>
  void KeysDown(object s,KeyEventArgs e) {
   if(booting){if(e.KeyCode==Keys.Escape)Close();e.SuppressKeyPress=true;e.Handled=true;return;}
   if(startup!=null){if(e.KeyCode==Keys.Escape||e.KeyCode==Keys.Return||e.KeyCode==Keys.Space)StopStartup();e.SuppressKeyPress=true;e.Handled=true;return;}
   if(e.Control&&e.KeyCode==Keys.Oemcomma){ShowSettings();e.SuppressKeyPress=true;return;}
   if(e.Control&&e.Shift&&e.KeyCode==Keys.G){ManageCategories();e.SuppressKeyPress=true;return;}
   if(e.Control&&e.KeyCode==Keys.K){ShowSearch(!search.Focused);e.SuppressKeyPress=true;return;}
   if(e.KeyCode==Keys.Escape){if(managing)SetManage(false);else if(searchOpen)ShowSearch(false);else Close();e.SuppressKeyPress=true;return;}
   if(!search.Focused&&!groups.Focused) {
    if(managing&&e.Control&&e.KeyCode==Keys.A){foreach(var it in shown)selected.Add(Store.Key(it.path));RefreshRows();e.SuppressKeyPress=true;return;}
    if(managing&&e.KeyCode==Keys.Delete){DeleteSelected();e.SuppressKeyPress=true;return;}
    // Keys 1 to 9 open by position in the category order, so key 3 opens index 2.
    if(!managing&&e.KeyCode>=Keys.D1&&e.KeyCode<=Keys.D9&&!e.Control&&!e.Alt){int n=(int)e.KeyCode-(int)Keys.D1;if(n<items.Count){OpenMany(new List<Entry>{OrderedItems()[n]});e.SuppressKeyPress=true;}}
   }
  }
  // Kept only for headless screenshots; the real window starts collapsed and
  // reveals search deliberately.
  public void OpenSearchForPreview(){ShowSearch(true);}
  public void ScrollForPreview(){SetScroll(scroll.Maximum);}
  /// <summary>
  /// Enters batch mode and selects the second shown entry when there are at least two.
  /// </summary>
  public void DemoManage() { SetManage(true); if(shown.Count>1)selected.Add(Store.Key(shown[1].path)); RefreshRows(); }
  /// <summary>
  /// `paint` times 30 bitmap renders of the first row, and `refresh` times three full rebuilds.
  /// </summary>
  public string PerfProbe(out long paint,out long refresh) {
   var sample=stack.Controls.OfType<Section>().SelectMany(q=>q.Controls.OfType<Row>()).FirstOrDefault();
   var sw=Stopwatch.StartNew(); if(sample!=null&&sample.Width>0&&sample.Height>0) using(var bmp=new Bitmap(sample.Width,sample.Height)) for(int i=0;i<30;i++)sample.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));
   paint=sw.ElapsedMilliseconds;sw.Restart();for(int i=0;i<3;i++)RefreshRows();refresh=sw.ElapsedMilliseconds;
   return items.Count.ToString();
  }
  public void TestUI() {
   // Checks that each section reports the total and its 1-based category position, and that its
   // rows stack downward inside its bounds. It then checks the search filter and the reset to all
   // entries.
   int totalBefore=items.Count;foreach(var s in stack.Controls.OfType<Section>()){if(s.Total!=totalBefore||s.Ordinal!=categories.IndexOf(s.Group)+1)throw new Exception("section data");int rowTop=Theme.Current==Theme.Style.Masses?Theme.Scale(52,artScale):0;foreach(Row r in s.Controls){if(r.Top<rowTop||r.Bottom>s.Height||r.Right>s.Width)throw new Exception("section row geometry");rowTop=r.Bottom;}}search.Text="__no_match__";if(shown.Count!=0)throw new Exception("empty filter");search.Clear();
   if(shown.Count!=totalBefore)throw new Exception("reset");if(totalBefore>0) {search.Text=items[0].name;if(!shown.Contains(items[0]))throw new Exception("search");search.Clear();}
   if(groups.Items.Count>1) {groups.SelectedIndex=1;if(shown.Any(x=>x.group!=(string)groups.SelectedItem))throw new Exception("group");SetManage(true);foreach(var it in shown)selected.Add(Store.Key(it.path));if(selected.Count!=shown.Count)throw new Exception("select");SetManage(false);groups.SelectedIndex=0;}
   if(shown.Count!=totalBefore)throw new Exception("reset 2");
   // Selects an entry, then types a search that matches nothing. The selection must be empty
   // afterwards.
   if(totalBefore>1) {SetManage(true);selected.Add(Store.Key(items[0].path));search.Text="__no_match__";if(selected.Count!=0)throw new Exception("hidden selection");search.Clear();SetManage(false);}
  }
  public void TestCategories() {
   ManageCategories(null,true,null);
   // Commits the entries and categories reversed, and then requires displayed rows to follow
   // `OrderedItems` with numbers 1 to n.
   var shuffled=items.AsEnumerable().Reverse().ToList(); if(!Commit(shuffled,categories.AsEnumerable().Reverse().ToList())) throw new Exception("sort commit");
   List<Row> rows=stack.Controls.OfType<Section>().SelectMany(x=>x.Controls.OfType<Row>()).ToList();
   if(!rows.Select(x=>x.Item.path).SequenceEqual(OrderedItems().Select(x=>x.path))
    ||!rows.Select(x=>x.Number).SequenceEqual(Enumerable.Range(1,items.Count)))throw new Exception("number order");
   if(!Commit(shuffled.AsEnumerable().Reverse().ToList(),categories.AsEnumerable().Reverse().ToList()))throw new Exception("sort restore");
   var sections=stack.Controls.OfType<Section>().ToList();
   if(sections.Sum(x=>x.Count)!=items.Count||!sections.Any(x=>x.Group=="空分类"&&x.Count==0))throw new Exception("category counts");
   // The fixture has exactly one section matching the search `甲`, with two entries and one of them
   // visible.
   search.Text="甲";Section hit=stack.Controls.OfType<Section>().Single();if(hit.Count!=2||hit.VisibleCount!=1)throw new Exception("filtered count"); search.Clear();
   var renamed=Reassign(items,"学习","新分类");if(renamed.Any(x=>x.group!="新分类")||!renamed.Select(x=>x.path).SequenceEqual(items.Select(x=>x.path)))throw new Exception("rename");
   var migrated=Reassign(renamed,"新分类","其他");if(migrated.Any(x=>x.group!="其他")||migrated.Count!=items.Count)throw new Exception("migration");
   // Writes the file directly through `Store.Save` rather than `Commit`, then reads it back to
   // confirm the deleted category is gone.
   Store.Save(file,migrated,new List<string>{"其他","空分类"});var reread=Store.ReadConfig(file);if(reread.categories.Contains("学习")||reread.folders.Count!=2||!reread.categories.Contains("空分类"))throw new Exception("delete persistence");
  }
  /// <summary>
  /// Removes the overlays before disposing the fonts that the form and its controls use.
  /// </summary>
  protected override void Dispose(bool d) { if(d){DetachBoot();StopStartup();StopCurtain();tips.Dispose();strong.Dispose();ui.Dispose();}base.Dispose(d); }
 }
}
