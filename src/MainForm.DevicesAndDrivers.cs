/*
 * Builds the Hardware, Driver updates, Offline & recovery and Activity tabs of the main form, plus
 * the shared helpers for grid styling, logging, background work and loading reports. Page creates
 * each tab as a three-row layout, and each tab builder fills its body and button-bar cells.
 * SetReport is where a scanned or imported report becomes current: it resets offers, rebuilds the
 * driver plan, refills the grids and logs warnings. Work runs slow calls such as Core.Scan on a
 * pool thread, and the completion callback runs after the await. Log can be called from any
 * thread, and it also records output into the operation in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FenvaVio {
public partial class MainForm : Form {
  /// <summary>
  /// Adds a tab and returns its layout. Row 0 holds the wrapped description, row 1 takes all
  /// remaining height for the tab body, and row 2 auto-sizes for a button bar. Callers put their
  /// content at (0,1) and (0,2).
  /// </summary>
  private TableLayoutPanel Page(string name, string description) {
    var tab = new TabPage(name) { BackColor=Color.White, Padding=new Padding(14) }; tabs.TabPages.Add(tab);
    var grid = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3 };
    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); grid.RowStyles.Add(new RowStyle(SizeType.Percent,100)); grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    grid.Controls.Add(new WrapText { Text=description, ForeColor=muted },0,0); tab.Controls.Add(grid);
    return grid;
  }
  /// <summary>
  /// Applies the shared dark styling. AutoGenerateColumns is off, so every column must be added
  /// explicitly through Column or Columns.Add. Single full-row selection lets CurrentRow.Tag stand
  /// for exactly one item.
  /// </summary>
  private void Grid(DataGridView grid) {
    grid.Dock=DockStyle.Fill; grid.BackgroundColor=Color.FromArgb(18,23,32); grid.BorderStyle=BorderStyle.None;
    grid.RowHeadersVisible=false; grid.AllowUserToAddRows=false; grid.AllowUserToDeleteRows=false; grid.AllowUserToResizeRows=false;
    grid.AutoGenerateColumns=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect=false; grid.RowTemplate.Height=40;
    grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;
    grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None; grid.ColumnHeadersHeight=38;
    grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
    grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(25,31,44);
    grid.ColumnHeadersDefaultCellStyle.ForeColor=ink; grid.DefaultCellStyle.BackColor=Color.FromArgb(18,23,32); grid.DefaultCellStyle.ForeColor=ink;
    grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(43,35,70);
    grid.DefaultCellStyle.SelectionForeColor=ink; grid.GridColor=Color.FromArgb(35,41,54);
    grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(20,26,36);
  }
  /// <summary>
  /// Adds a read-only, unsortable text column. Under Fill sizing, FillWeight is a relative share of
  /// width: the device grid's weights 35, 18, 18 and 29 sum to 100, so Device gets about 35% of the
  /// width.
  /// </summary>
  private void Column(DataGridView grid, string title, int weight) {
    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText=title, FillWeight=weight, ReadOnly=true, SortMode=DataGridViewColumnSortMode.NotSortable });
  }
  private void HardwareTab() {
    var grid = Page("Hardware", "Inventory of present devices. A driver date alone cannot tell you whether a driver needs updating.\nSelect a device to see hardware IDs, driver provider and Windows problem code.");
    // The rows are the filter bar (52 px), the counts line (28 px), the device grid (all remaining
    // height) and the details box (108 px).
    var data = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=4, ColumnCount=1 };
    data.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); data.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
    data.RowStyles.Add(new RowStyle(SizeType.Percent,100)); data.RowStyles.Add(new RowStyle(SizeType.Absolute,108));
    var hbar = Bar();
    categories.Width=190;
    categories.Items.AddRange(new object[] { "All devices","Needs attention","Graphics","Network","Bluetooth","Audio","Chipset / system","Storage","USB","Other / unknown" });
    // SelectedIndex is set before the handler is attached, so the initial "Needs attention" choice
    // does not call FillDevices before a report exists. Category changes and each keystroke in the
    // search box both rebuild the list.
    categories.SelectedIndex=1; categories.SelectedIndexChanged += delegate { FillDevices(); };
    filter.Width=260; filter.TextChanged+=delegate { FillDevices(); };
    hbar.Controls.Add(categories); hbar.Controls.Add(new Label { Text="Search",AutoSize=true,Padding=new Padding(12,4,8,0) }); hbar.Controls.Add(filter);
    data.Controls.Add(hbar,0,0);
    counts.Dock=DockStyle.Fill; counts.ForeColor=muted; data.Controls.Add(counts,0,1);
    Grid(devices); devices.ReadOnly=true; Column(devices,"Device",35); Column(devices,"Category",18); Column(devices,"Driver version",18); Column(devices,"Status",29);
    devices.SelectionChanged += delegate { ShowDetails(); };
    data.Controls.Add(devices,0,2);
    details.Multiline=true; details.ReadOnly=true; details.Dock=DockStyle.Fill; details.ScrollBars=ScrollBars.Vertical;
    details.BackColor=Color.FromArgb(247,249,251); details.BorderStyle=BorderStyle.FixedSingle; data.Controls.Add(details,0,3);
    grid.Controls.Add(data,0,1);
    var actions=Bar();
    actions.Controls.Add(ActionButton("Vendor downloads",delegate { Vendor(false); }));
    actions.Controls.Add(ActionButton("PC / board support",delegate { Vendor(true); }));
    actions.Controls.Add(ActionButton("Microsoft Catalog",delegate {
      Device d=SelectedDevice(); if(d==null)return;
      // Only the first hardware ID is used for the catalog search. A null HardwareIds is treated
      // as empty, which leads to the message instead of a search.
      string id=(d.HardwareIds??new string[0]).FirstOrDefault(); if(string.IsNullOrEmpty(id)) { MessageBox.Show(this,"No hardware ID is available. Try Windows Update or the manufacturer support page."); return; }
      MessageBox.Show(this,"The Microsoft Update Catalog search uses this device's hardware ID. Review the package's supported Windows version, architecture and hardware IDs before downloading. Search results are not an automatic compatibility check.","Microsoft Catalog");
      // The ID is escaped for the query string because hardware IDs contain characters such as
      // backslash and ampersand.
      Open("https://www.catalog.update.microsoft.com/Search.aspx?q="+Uri.EscapeDataString(id));
    }));
    // Copies every hardware ID, one per line, followed by the instance ID. With no device
    // selected, nothing happens.
    actions.Controls.Add(ActionButton("Copy IDs",delegate { Device d=SelectedDevice(); if(d!=null) Clipboard.SetText(string.Join(Environment.NewLine,d.HardwareIds??new string[0])+Environment.NewLine+d.InstanceId); }));
    grid.Controls.Add(actions,0,2);
  }
  private void UpdateTab() {
    var grid = Page("Driver updates", "Tick packages supplied by Windows Update. A verified manufacturer package shows Install; other missing devices need a direct official ZIP link.\nSelect a row to review the installed driver and package details.");
    var data = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=4, ColumnCount=1 };
    data.RowStyles.Add(new RowStyle(SizeType.AutoSize)); data.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    data.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); data.RowStyles.Add(new RowStyle(SizeType.Absolute,102));
    var topbar=Bar(); driverView.Items.AddRange(new object[]{"Missing drivers","Optional updates","All driver actions"});
    // As on the Hardware tab, the selection is set before the handler is hooked. The view choice
    // and the otherDevices checkbox both call FillUpdates.
    driverView.SelectedIndex=0; driverView.Width=190; driverView.SelectedIndexChanged+=delegate{FillUpdates();};
    topbar.Controls.Add(driverView); topbar.Controls.Add(otherDevices); data.Controls.Add(topbar,0,0);
    otherDevices.CheckedChanged+=delegate{FillUpdates();};
    Grid(updates);
    // Column 0 is a three-state checkbox, so a cell can hold true, false or null (indeterminate).
    // The click handler below treats index 0 as this column and index 5 as the Next step button.
    updates.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText="Install",FillWeight=7,ValueType=typeof(bool),TrueValue=true,FalseValue=false,IndeterminateValue=null,ThreeState=true,SortMode=DataGridViewColumnSortMode.NotSortable });
    Column(updates,"Device",24); Column(updates,"Category",13); Column(updates,"Why it is listed",25); Column(updates,"Package",20);
    updates.Columns.Add(new DataGridViewButtonColumn { HeaderText="Next step",FillWeight=11,UseColumnTextForButtonValue=false,FlatStyle=FlatStyle.Flat,SortMode=DataGridViewColumnSortMode.NotSortable });
    // A checkbox toggle otherwise stays an uncommitted edit until the cell loses focus. Committing
    // at once makes CellValueChanged fire, and ShowPackageDetails run, on the click itself. Only
    // column 0 is committed this way.
    updates.CurrentCellDirtyStateChanged+=delegate { if(updates.IsCurrentCellDirty&&updates.CurrentCell!=null&&updates.CurrentCell.ColumnIndex==0) updates.CommitEdit(DataGridViewDataErrorContexts.Commit); };
    // Value errors in the grid are swallowed rather than thrown. Each one is written to Activity
    // and shown in the status text.
    updates.DataError+=delegate(object sender,DataGridViewDataErrorEventArgs e){ e.ThrowException=false; e.Cancel=true; Log("Selection error: "+e.Exception); state.Text="Selection could not be saved. See Activity."; };
    // Clicks on the header row (RowIndex -1) are ignored, as are rows whose Tag is not a
    // DriverAction.
    updates.CellContentClick+=delegate(object sender,DataGridViewCellEventArgs e){ if(e.RowIndex<0)return; var action=updates.Rows[e.RowIndex].Tag as DriverAction; if(action==null)return;
      // Moving the current cell to column 1 makes the clicked row the selected one before any
      // action runs. The Next step button, or the checkbox on a row that cannot be selected, opens
      // the source picker when the action has no Update package, and package details otherwise.
      // Exceptions are reported through Error instead of leaving the event.
      try { updates.CurrentCell=updates.Rows[e.RowIndex].Cells[1]; if((e.ColumnIndex==0&&!action.CanSelect)||e.ColumnIndex==5) {if(action.Update==null)SelectedDriverSource();else ShowPackageDetails();} }
      catch(Exception ex){ Error(ex); }
    };
    data.Controls.Add(updates,0,1);
    selectionSummary.Dock=DockStyle.Fill; selectionSummary.ForeColor=muted; data.Controls.Add(selectionSummary,0,2);
    packageDetails.Dock=DockStyle.Fill; packageDetails.Multiline=true; packageDetails.ReadOnly=true; packageDetails.ScrollBars=ScrollBars.Vertical; packageDetails.BorderStyle=BorderStyle.None; data.Controls.Add(packageDetails,0,3);
    updates.SelectionChanged += delegate { ShowPackageDetails(); };
    updates.CellValueChanged += delegate { ShowPackageDetails(); };
    grid.Controls.Add(data,0,1);
    var input=Bar();
    input.Controls.Add(ActionButton("Check drivers",FindDrivers));
    input.Controls.Add(ActionButton("Select Windows updates",SelectRecommended));
    input.Controls.Add(ActionButton("Download",delegate{Apply(false);}));
    input.Controls.Add(ActionButton("Install selected",delegate{Apply(true);}));
    input.Controls.Add(ActionButton("Install official ZIP",SelectedDriverSource));
    grid.Controls.Add(input,0,2);
  }
  /// <summary>
  /// Builds a 960×120 card with a title, a description and a non-wrapping row of the given buttons.
  /// The Offline &amp; recovery tab later resizes its width. UseMnemonic is off, so an ampersand in
  /// a title shows literally.
  /// </summary>
  private Panel ToolCard(string title, string description, params Button[] buttons) {
    var card=new Panel{ Width=960, Height=120, BackColor=Color.FromArgb(246,248,253), Padding=new Padding(12), Margin=new Padding(0,0,0,10)};
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1};
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,22));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
    layout.Controls.Add(new Label{Text=title,UseMnemonic=false,Font=new Font("Segoe UI Semibold",11),Dock=DockStyle.Fill},0,0);
    layout.Controls.Add(new Label{Text=description,Dock=DockStyle.Fill,ForeColor=muted},0,1);
    var actionsRow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
    foreach(Button button in buttons) actionsRow.Controls.Add(button);
    layout.Controls.Add(actionsRow,0,2); card.Controls.Add(layout); return card;
  }
  private void RecoveryTab() {
    var grid = Page("Offline & recovery", "No internet on the new PC? Export its report to USB, import it on a connected PC, and download the official network driver.\nBring the complete extracted package back to the target PC. Scan locally before installing.");
    var body = new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
    body.Controls.Add(ToolCard("Offline rescue kit","Create a kit for this report, add exact official driver downloads, then verify the files after transfer.",ActionButton("Create kit",CreateRescueKit),ActionButton("Add download",AddRescueDownload),ActionButton("Verify kit",VerifyRescueKit)));
    body.Controls.Add(ToolCard("Install offline drivers","Choose a complete official driver package, or process an entire folder of packages.",ActionButton("Install local INF package",InstallInf),ActionButton("Install driver folder",InstallFolder)));
    body.Controls.Add(ToolCard("Back up your drivers","Save third-party driver packages to a USB drive. Windows inbox drivers and companion apps are not included.",ActionButton("Back up installed drivers",BackupDrivers)));
    body.Controls.Add(ToolCard("System recovery","Create a restore point before making changes. Windows System Protection must be enabled.",ActionButton("Create restore point",CreateRestorePoint),ActionButton("System Protection",delegate { Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"SystemPropertiesProtection.exe")); })));
    // Once layoutReady is set, each card is stretched to the body width minus 28, with a minimum
    // of 200. For example, a body 800 wide gives cards 772 wide, and a body 150 wide still gives
    // 200.
    body.SizeChanged += delegate { if(layoutReady) foreach(Control control in body.Controls) control.Width=Math.Max(200,body.ClientSize.Width-28); };
    grid.Controls.Add(body,0,1);
    FlowLayoutPanel actions=Bar(); actions.Controls.Add(ActionButton("Export report to USB…",Export)); actions.Controls.Add(ActionButton("Import report from USB…",Import)); actions.Controls.Add(ActionButton("Compare earlier report",CompareSnapshot)); grid.Controls.Add(actions,0,2);
  }
  private void ActivityTab() {
    var grid = Page("Activity", "Operation results and Windows error codes appear here. Installation results are recorded per package.\nNothing is automatically sent to FenvaVio or a third-party service.");
    // Word wrap is off and both scrollbars are on, so long log lines stay on one row. The
    // monospaced font keeps columns aligned.
    logBox.Multiline=true; logBox.ReadOnly=true; logBox.Dock=DockStyle.Fill; logBox.ScrollBars=ScrollBars.Both; logBox.WordWrap=false; logBox.Font=new Font("Consolas",10); logBox.BackColor=Color.FromArgb(247,249,251);
    grid.Controls.Add(logBox,0,1); FlowLayoutPanel bar=Bar();
    // Saves the whole visible log text to the chosen file. Cancelling the dialog writes nothing.
    bar.Controls.Add(ActionButton("Save activity log",delegate { using(var d=new SaveFileDialog{Filter="Text log|*.txt",FileName="FenvaVio-activity.txt"}) { if(d.ShowDialog(this)==DialogResult.OK) File.WriteAllText(d.FileName,logBox.Text); } }));
    grid.Controls.Add(bar,0,2);
  }
  /// <summary>
  /// Core.SearchUpdates is given Log and calls it inside the worker, so calls from other threads
  /// are re-sent synchronously to the UI thread with Invoke. While an operation is recorded, a
  /// "RESULT: " prefix (8 characters) sets Outcome to the rest of the line, so "RESULT: Installed"
  /// gives "Installed".
  /// </summary>
  public void Log(string text) {
    if(InvokeRequired){ Invoke(new Action<string>(Log),text); return; }
    if(currentOperation!=null) {
      if(text.StartsWith("RESULT: ",StringComparison.Ordinal)) currentOperation.Outcome=text.Substring(8);
      // The length is checked before appending, so Details stops growing once it reaches 64000
      // characters. The line that crosses that limit is still added.
      if((currentOperation.Details??"").Length<64000) currentOperation.Details+=text+Environment.NewLine;
      if(text.Contains("RESTART REQUIRED")) currentOperation.RestartRequested=true;
      // This check runs after the RESULT check, so a line mentioning a cancelled installation
      // always leaves Outcome as "Cancelled".
      if(text.IndexOf("Installation cancelled",StringComparison.OrdinalIgnoreCase)>=0) currentOperation.Outcome="Cancelled";
    }
    logBox.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);
  }
  /// <summary>
  /// The HResult is written as 8 uppercase hex digits, so -2147024891 appears as 0x80070005. The
  /// message box then points the user to Activity.
  /// </summary>
  private void Error(Exception e) { Log("ERROR: "+e.Message+" (0x"+e.HResult.ToString("X8")+")"); MessageBox.Show(this,e.Message+"\n\nSee Activity for details.","FenvaVio",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
  /// <summary>
  /// Callers share results through captured variables: the action assigns them on the pool thread,
  /// and done reads them. done runs only if the action did not throw. An exception from either one
  /// is reported as "failed". The finally block always clears the busy state.
  /// </summary>
  private async void Work(string label, Action action, Action done=null) {
    SetBusy(true,label);
    try { await System.Threading.Tasks.Task.Run(action); if(done!=null) done(); state.Text=label+" complete."; Log(state.Text); }
    catch(Exception e){ state.Text=label+" failed."; Error(e); }
    finally { SetBusy(false,null); }
  }
  /// <summary>
  /// An imported report describes another PC, so actions that touch local hardware are refused
  /// until a local scan replaces it.
  /// </summary>
  private bool Local() { if(imported) { MessageBox.Show(this,"This is an imported report. Click Scan this PC to switch to local hardware before performing this action.","Read-only report"); return false; } return true; }
  /// <summary>
  /// Returns false after offering elevation, even if a new elevated process starts, so the caller
  /// must stop at that point.
  /// </summary>
  private bool Admin() { if(Core.IsAdmin) return true; Elevate(); return false; }
  private bool Confirm(string text) { return MessageBox.Show(this,text,"Review action",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes; }
  private void Elevate() {
    if(Core.IsAdmin) { MessageBox.Show(this,"Already running as administrator."); return; }
    // The prompt defaults to No (Button2). After the elevated copy is started through the runas
    // verb, this instance closes and its state is lost.
    if(Confirm("Restart FenvaVio as administrator? Unsaved reports and activity will not carry over.")) { Process.Start(new ProcessStartInfo(Application.ExecutablePath){UseShellExecute=true,Verb="runas"}); Close(); }
  }
  /// <summary>
  /// next is filled on the worker thread and handed to SetReport only after the scan succeeds.
  /// </summary>
  private void Scan() { HardwareReport next=null; Work("Scanning local hardware",delegate{ next=Core.Scan(); },delegate{SetReport(next,false);}); }
  private void FindDrivers() { FindDriversWithPriority(0); }
  /// <summary>
  /// Priority 0 only searches. After the search, 1 pre-ticks rows that SetupEligible accepts at the
  /// network level, and any other positive value does the same for core drivers. The old offers,
  /// plan and rows are cleared first, so earlier results do not stay on screen during the search.
  /// </summary>
  private void FindDriversWithPriority(int priority) {
    if(!Local()) return;
    offers.Clear(); driverPlan.Clear(); checkedUpdates = false; updates.Rows.Clear(); UpdateHome(); HardwareReport next=null; List<DriverUpdate> found=null;
    tabs.SelectedIndex=1;
    // The scan and the update search run one after the other on the worker. SetReport must come
    // before ShowOffers because SetReport clears offers. Only rows whose action CanSelect have
    // their checkbox set.
    Work("Detecting hardware and finding drivers",delegate{ next=Core.Scan(); found=Core.SearchUpdates(Log); }, delegate { SetReport(next,false); ShowOffers(found); if(priority>0) { foreach(DataGridViewRow row in updates.Rows){ DriverAction a=row.Tag as DriverAction; if(a!=null&&a.CanSelect) row.Cells[0].Value=SetupEligible(a,priority); } Log(priority==1?"Setup: available missing-network packages selected for review.":"Setup: available missing core-driver packages selected for review."); } });
  }
  private void SetReport(HardwareReport next,bool remote) {
    // Offers are cleared because they belong to the previous report, so the plan is built against
    // an empty offer list. The imported flag set here also gates Local() and the offer markers in
    // FillDevices. next must not be null.
    report=next; imported=remote; checkedUpdates=false; offers.Clear(); driverPlan=DriverPlanner.Build(next,offers,Log); FillUpdates(); UpdateBios();
    overview.Text=(remote?"IMPORTED REPORT · read-only":"THIS PC")+"   |   "+next.Windows+" · "+next.Architecture;
    FillDevices(); UpdateHome(); UpdateSetup(); RefreshRestart(); Log((remote?"Imported":"Detected")+" "+next.Devices.Count+" devices. Report UTC: "+next.CreatedUtc);
    foreach(string w in next.Warnings) Log("WARNING: "+w);
  }
  private void FillDevices() {
    devices.Rows.Clear(); if(report==null) return; string c=Convert.ToString(categories.SelectedItem); string f=filter.Text.Trim();
    foreach(var d in report.Devices) {
      // "Needs attention" keeps devices with a nonzero problem code, and "All devices" keeps
      // everything. Any other choice needs Category to match the combo text exactly.
      if(c=="Needs attention" ? d.ProblemCode==0 : c!="All devices" && d.Category!=c) continue;
      // The search is a case-insensitive substring match over name, manufacturer and hardware IDs
      // joined with spaces. Missing fields count as empty.
      if(f!="" && ((d.Name??"")+" "+(d.Manufacturer??"")+" "+string.Join(" ",d.HardwareIds??new string[0])).IndexOf(f,StringComparison.OrdinalIgnoreCase)<0) continue;
      // A device counts as offered when any offer's HardwareId equals one of its IDs, ignoring
      // case. Imported reports never show offers.
      bool hasOffer=!imported && offers.Any(delegate(DriverUpdate u){ return (d.HardwareIds??new string[0]).Any(id=>string.Equals(id,u.HardwareId,StringComparison.OrdinalIgnoreCase)); });
      // Problem code 28 is the one the counts line treats as a missing driver, so an offered
      // package is labelled as filling it. Devices without an offer show their own status.
      int row=devices.Rows.Add(d.Name,d.Category,d.Version ?? "—",hasOffer?(d.ProblemCode==28?"Missing · package offered":"Update offered by Windows"):d.Status);
      // Rows with any problem code get an amber text colour, with a shade chosen by theme.
      devices.Rows[row].Tag=d; if(d.ProblemCode!=0) devices.Rows[row].DefaultCellStyle.ForeColor=theme.Light?Color.FromArgb(143,82,16):Color.FromArgb(242,186,85);
    }
    // The counts are taken over all devices, not just the filtered rows. For example, 120 devices
    // with three code-28 entries and two others nonzero read "120 devices · 3 missing drivers · 2
    // other device issues", then the number of rows shown. Details are refreshed because the rows
    // were rebuilt.
    counts.Text=report.Devices.Count+" devices  ·  "+report.Devices.Count(d=>d.ProblemCode==28)+" missing drivers  ·  "+report.Devices.Count(d=>d.ProblemCode!=0&&d.ProblemCode!=28)+" other device issues  ·  "+devices.Rows.Count+" shown"; ShowDetails();
  }
  /// <summary>
  /// Returns null when no row is current or the row's Tag is not a Device.
  /// </summary>
  private Device SelectedDevice()=>devices.CurrentRow==null?null:devices.CurrentRow.Tag as Device;
  /// <summary>
  /// Null fields print as empty text. A null HardwareIds list prints as no IDs.
  /// </summary>
  private void ShowDetails() { Device d=SelectedDevice(); details.Text=d==null?"Select a device.":d.Name+" · "+d.Manufacturer+"\r\nProvider: "+d.Provider+" | Version: "+d.Version+" | Date: "+d.DriverDate+" | INF: "+d.Inf+" | Problem code: "+d.ProblemCode+"\r\nHardware IDs: "+string.Join("; ",d.HardwareIds??new string[0])+"\r\nInstance: "+d.InstanceId; }
  /// <summary>
  /// Requires a current report, which may itself be an imported one, and writes it to the chosen
  /// file through Core.Export.
  /// </summary>
  private void Export() { if(report==null){MessageBox.Show(this,"Scan a PC first.");return;} using(var d=new SaveFileDialog{Filter="Hardware report|*.json",FileName="FenvaVio-hardware.json"}) { if(d.ShowDialog(this)==DialogResult.OK) { Core.Export(report,d.FileName); Log("Hardware report exported: "+d.FileName); } } }
  /// <summary>
  /// The loaded report is passed with remote true, so it shows as read-only and Local() blocks
  /// hardware actions.
  /// </summary>
  private void Import() { using(var d=new OpenFileDialog{Filter="Hardware report|*.json"}) { if(d.ShowDialog(this)==DialogResult.OK) SetReport(Core.Import(d.FileName),true); } }
}
}
