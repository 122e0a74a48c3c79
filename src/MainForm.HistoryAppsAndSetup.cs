/*
 * Builds the History, Apps, New PC setup and Recovery pages of the main window, along with their
 * actions: saved change records, restart status, optional app installs through WinGet package
 * commands, and offline rescue kits. History entries are loaded into a grid whose rows carry each
 * entry as their Tag, and the selected row is rendered as text plus a before/after hardware
 * comparison. A timer rechecks restart status from Windows and from those grid rows, so the grid
 * must be loaded for past operations to count. Long jobs go through Work as two actions: one does
 * the job and the other shows its result.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FenvaVio{
public partial class MainForm:Form{
 /// <summary>
 /// Lays out the History page with the grid in the top 48% and the details box below it. Every
 /// selection change re-renders the details, so the box always follows the current row.
 /// </summary>
 void HistoryTab(){var page=Page("History","Your last 50 change attempts stay on this PC. Select an entry to compare hardware before and after.\nAn interrupted operation has an unknown outcome until checked again.");
  var split=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};split.RowStyles.Add(new RowStyle(SizeType.Percent,48));split.RowStyles.Add(new RowStyle(SizeType.Percent,52));
  Grid(historyGrid);historyGrid.ReadOnly=true;Column(historyGrid,"Started (UTC)",25);Column(historyGrid,"Operation",40);Column(historyGrid,"Outcome",35);
  historyGrid.SelectionChanged+=(s,e)=>ShowHistoryDetails();split.Controls.Add(historyGrid,0,0);
  historyDetails.Text="Change history appears after a driver, firmware or app update is attempted.";historyDetails.BorderStyle=BorderStyle.None;historyDetails.Dock=DockStyle.Fill;historyDetails.Multiline=true;historyDetails.ReadOnly=true;historyDetails.ScrollBars=ScrollBars.Vertical;split.Controls.Add(historyDetails,0,1);page.Controls.Add(split,0,1);
  var bar=Bar();bar.Controls.Add(ActionButton("Refresh",LoadHistory));
  // Export writes exactly what the details box shows: the selected entry's text, or the
  // placeholder text when nothing is selected.
  bar.Controls.Add(ActionButton("Export details",()=>{using(var d=new SaveFileDialog{Filter="Text log|*.txt",FileName="FenvaVio-history.txt"})if(d.ShowDialog(this)==DialogResult.OK)System.IO.File.WriteAllText(d.FileName,historyDetails.Text);}));
  // Clears only FenvaVio's saved records and reloads the grid; installed updates are not
  // touched.
  bar.Controls.Add(ActionButton("Clear history",()=>{if(Confirm("Delete FenvaVio's saved change history and its before/after reports? This does not undo any installed updates."))
  {history.Clear();LoadHistory();}}));page.Controls.Add(bar,0,2);
 }
 /// <summary>
 /// In demo mode no stored history is read and the grid stays empty, so the details show the
 /// placeholder. An entry still marked Started never recorded an outcome and is displayed as
 /// interrupted. Each row's Tag keeps the HistoryEntry for ShowHistoryDetails and RefreshRestart.
 /// </summary>
 void LoadHistory(){historyGrid.Rows.Clear();if(demo){ShowHistoryDetails();return;}foreach(var e in history.Load())
  {int n=historyGrid.Rows.Add(e.StartedUtc,e.Operation,e.Outcome=="Started"?"Interrupted / outcome unknown":e.Outcome);historyGrid.Rows[n].Tag=e;}ShowHistoryDetails();}
 /// <summary>
 /// The entry is null when there is no current row or its Tag is not a HistoryEntry. Both cases
 /// fall back to the placeholder text.
 /// </summary>
 void ShowHistoryDetails(){var e=historyGrid.CurrentRow==null?null:historyGrid.CurrentRow.Tag as HistoryEntry;if(e==null)
  {historyDetails.Text="Change history appears after a driver, firmware or app update is attempted.";return;}
  // A comparison is attempted only when both reports exist. An exception from CompareReports
  // becomes the displayed text, so it cannot escape the selection event.
  string comp="No complete before/after hardware comparison is available.";if(e.Before!=null&&e.After!=null)try{comp=CompareReports(e.Before,e.After);}catch(Exception ex){comp=ex.Message;}
  historyDetails.Text=e.Operation+"\r\n"+e.Outcome+"\r\n\r\n"+e.Details+"\r\nBackup folder: "+(e.BackupFolder??"Not recorded")+"\r\n\r\n"+comp;}
 /// <summary>
 /// Does nothing without a current operation. A save failure is only logged, so a failing history
 /// store does not abort the operation that called this.
 /// </summary>
 void SaveOperation(){if(currentOperation==null)return;try{history.Save(currentOperation);}catch(Exception e){Log("History could not be saved: "+e.Message);}}
 /// <summary>
 /// Returns early in demo mode and after disposal, because a timer tick can still arrive then. A
 /// restart is reported as needed when Windows reports one pending, or when any loaded history
 /// entry needs a restart for the current report's boot id (null when there is no report). With an
 /// imported report, only the Windows check counts. Any exception shows the "unavailable" message
 /// instead.
 /// </summary>
 void RefreshRestart(){if(demo||IsDisposed)return;try
 {bool windows=FirmwarePolicy.RestartPending();bool history=!imported&&historyGrid.Rows.Cast<DataGridViewRow>().Select(r=>r.Tag as HistoryEntry)
  .Where(e=>e!=null).Any(e=>HistoryStore.NeedsRestart(e,report==null?null:report.BootId));
  restartNotice.Text=(windows||history)?"Restart needed · Save work, restart Windows, then scan again to verify updates.":"No restart request detected · BIOS completion still requires version verification.";}
 catch{restartNotice.Text="Restart status unavailable · Check Windows Settings and update results.";}}
 /// <summary>
 /// Ticks are skipped while busy, so the check never runs during another Work job. The timer is
 /// disposed along with the form. LoadHistory runs before the first RefreshRestart so the history
 /// rows exist for the restart check.
 /// </summary>
 void StartRestartReminder(){restartNotice.Dock=DockStyle.Fill;restartNotice.TextAlign=ContentAlignment.MiddleLeft;restartNotice.Font=new Font("Segoe UI",9F);
  restartTimer.Tick+=(s,e)=>{if(!busy)RefreshRestart();};restartTimer.Start();Disposed+=(s,e)=>restartTimer.Dispose();LoadHistory();
  // Demo mode sets fixed text and skips the direct check; later ticks also return early inside
  // RefreshRestart.
  if(demo){restartNotice.Text="Demo preview · Restart status is not checked.";return;}RefreshRestart();}
 /// <summary>
 /// Fills the app grid once from AppPackages.Catalog, storing each OptionalApp in its row's Tag for
 /// SelectedApp. Any selection change resets the details text, so output from a previous app is not
 /// left under a different one.
 /// </summary>
 void AppTab(){var page=Page("Apps","Install or update common applications through Microsoft's WinGet source. Apps stay separate from drivers and BIOS updates.\nSelect one application, review it, then decide whether to continue.");
  var split=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};split.RowStyles.Add(new RowStyle(SizeType.Percent,45));split.RowStyles.Add(new RowStyle(SizeType.Percent,55));
  Grid(appGrid);appGrid.ReadOnly=true;Column(appGrid,"Application",45);Column(appGrid,"Package",55);
  foreach(var a in AppPackages.Catalog){var r=appGrid.Rows[appGrid.Rows.Add(a.Name,a.Id)];r.Tag=a;}
  appGrid.SelectionChanged+=(s,e)=>appDetails.Text="Choose Check version to see whether it is installed, or Review install or update to verify the Microsoft package.";split.Controls.Add(appGrid,0,0);
  appDetails.Text="Select an app above. FenvaVio will show what it found before anything is installed.";appDetails.BorderStyle=BorderStyle.None;appDetails.Dock=DockStyle.Fill;appDetails.Multiline=true;appDetails.ReadOnly=true;appDetails.ScrollBars=ScrollBars.Both;appDetails.WordWrap=false;appDetails.Font=new Font("Consolas",10F);split.Controls.Add(appDetails,0,1);page.Controls.Add(split,0,1);
  var bar=Bar();bar.Controls.Add(ActionButton("Check version",()=>CheckOptionalApp(false)));bar.Controls.Add(ActionButton("Review install or update",()=>CheckOptionalApp(true)));bar.Controls.Add(ActionButton("Publisher page",()=>{var a=SelectedApp();if(a!=null)Open(a.Url);}));page.Controls.Add(bar,0,2);}
 OptionalApp SelectedApp(){return appGrid.CurrentRow==null?null:appGrid.CurrentRow.Tag as OptionalApp;}
 /// <summary>
 /// Nothing happens unless Local() passes and an app is selected. Check version runs the package
 /// command with update false and shows its output. Review shows Describe's output, then opens the
 /// review dialog through BeginInvoke so the dialog opens after the completion action has returned.
 /// The result string is shared between the two actions through the closure.
 /// </summary>
 void CheckOptionalApp(bool update){if(!Local())return;var app=SelectedApp();if(app==null)return;string result="";
  Work(update?"Reading app package details":"Checking app version",()=>result=update?AppPackages.Describe(app):AppPackages.Run(app,false,Log),()=>{appDetails.Text=result;if(update)BeginInvoke(new Action(()=>ReviewOptionalApp(app,result)));});}
 /// <summary>
 /// Builds the review dialog without showing it; the caller shows it and must dispose it. A fixed
 /// 340-pixel brand column sits left of the content column. Enter maps to the Install button's OK
 /// result and Esc to Cancel.
 /// </summary>
 Form OptionalAppDialog(OptionalApp app,string text){var f=new Form{Text=app.Name+" · Install or update",ClientSize=new Size(1040,720),MinimumSize=new Size(820,600),
   AutoScaleDimensions=new SizeF(96F,96F),AutoScaleMode=AutoScaleMode.Dpi,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=true,
   ShowIcon=true,Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)};
  var page=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty};page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,340));page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  var brand=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(24,29,53),Padding=new Padding(28,34,28,28)};
  brand.Controls.Add(new PictureBox{Image=Asset("BrandLogo"),SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(28,34),Size=new Size(58,58)});
  brand.Controls.Add(new Label{Text="FENVAVIO",AutoSize=true,Location=new Point(28,112),Font=new Font("Segoe UI Semibold",17F),ForeColor=Color.White});
  brand.Controls.Add(new Label{Text="Verified app source",AutoSize=true,Location=new Point(28,151),Font=new Font("Segoe UI",10F),ForeColor=Color.FromArgb(183,192,220)});
  brand.Controls.Add(new Label{Text="Package\nMicrosoft WinGet\n\nAction\nInstall or update\n\nFenvaVio verifies the official Microsoft catalog before continuing.",Location=new Point(28,210),Size=new Size(220,230),Font=new Font("Segoe UI",10F),ForeColor=Color.FromArgb(220,224,240)});
  // The five body rows are the title, the subtitle, the details box filling the spare height, the
  // agreement note, and a fixed 58-pixel button row.
  var body=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(34,28,34,24),ColumnCount=1,RowCount=5};
  body.RowStyles.Add(new RowStyle(SizeType.AutoSize));body.RowStyles.Add(new RowStyle(SizeType.AutoSize));body.RowStyles.Add(new RowStyle(SizeType.Percent,100));body.RowStyles.Add(new RowStyle(SizeType.AutoSize));body.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
  body.Controls.Add(new Label{Text="Ready to install "+app.Name,AutoSize=true,Font=new Font("Segoe UI Semibold",22F),Margin=new Padding(0,0,0,6)},0,0);
  body.Controls.Add(new Label{Text="Review the official package details, then choose Install or update.",AutoSize=true,Font=new Font("Segoe UI",10F),ForeColor=Color.FromArgb(93,104,124),Margin=new Padding(0,0,0,18)},0,1);
  var details=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,Font=new Font("Segoe UI",10F),WordWrap=true,Text=text};
  body.Controls.Add(details,0,2);
  body.Controls.Add(new Label{Text="Continuing accepts the package and Microsoft source agreements. The publisher installer may ask for input. Save your work and close the app first.",AutoSize=true,MaximumSize=new Size(680,0),Font=new Font("Segoe UI",9F),ForeColor=Color.FromArgb(93,104,124),Margin=new Padding(0,14,0,8)},0,3);
  // Right-to-left flow puts the first button added, Install or update, at the right edge, with
  // Cancel to its left.
  var actionsPanel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Padding=new Padding(0,10,0,0)};
  var okButton=new ModernButton{Text="Install or update",AutoSize=true,Height=40,DialogResult=DialogResult.OK,BackColor=Color.FromArgb(99,102,241),ForeColor=Color.White};
  var cancelButton=new ModernButton{Text="Cancel",AutoSize=true,Height=40,DialogResult=DialogResult.Cancel};
  actionsPanel.Controls.Add(okButton);actionsPanel.Controls.Add(cancelButton);body.Controls.Add(actionsPanel,0,4);
  page.Controls.Add(brand,0,0);page.Controls.Add(body,1,0);f.Controls.Add(page);f.AcceptButton=okButton;f.CancelButton=cancelButton;theme.Apply(f,theme.Light,false);
  // On Shown the caret is moved to the start, so the text opens unselected and scrolled to the
  // top.
  f.Shown+=(s,e)=>{details.Select(0,0);details.ScrollToCaret();};return f;}
 /// <summary>
 /// Renders the review dialog off to the side and saves it as an image. DoEvents lets the form
 /// paint before SaveWindow captures the screen. The app at catalog index 4 is shown with fixed sample
 /// details, so the catalog must have at least five entries.
 /// </summary>
 public void SaveAppReviewPreview(string path){using(var f=OptionalAppDialog(AppPackages.Catalog[4],"Name: Microsoft Visual Studio Code\r\nID: Microsoft.VisualStudioCode\r\nVersion: 1.137.0\r\nPublisher: Microsoft Corporation\r\nPublisher URL: https://www.microsoft.com/\r\nLicense: Microsoft Software License Terms\r\nInstaller type: Inno\r\nInstaller source: Microsoft WinGet"))
 {f.StartPosition=FormStartPosition.Manual;f.Location=new Point(0,0);f.Show();Application.DoEvents();
  SaveWindow(f,path);f.Hide();}}
 /// <summary>
 /// Any result other than OK, including closing the window, returns before a package command runs.
 /// Only the OK path calls Run with update true.
 /// </summary>
 void ReviewOptionalApp(OptionalApp app,string text){using(var f=OptionalAppDialog(app,text))if(f.ShowDialog(this)!=DialogResult.OK)return;
  Work("Updating app · "+app.Name,()=>AppPackages.Run(app,true,Log),()=>appDetails.Text="Package command finished. Use Check version to verify the installed version. Details are in Activity and History.");}
 /// <summary>
 /// Needs a loaded report. The kit folder is named FenvaVio-Rescue-yyyyMMdd-HHmmss-xxxxxx, using
 /// local time plus the first six hex digits of a new GUID, so two kits created in the same second
 /// still get different folders.
 /// </summary>
 void CreateRescueKit(){if(report==null)return;
  using(var f=new FolderBrowserDialog{Description="Choose a USB drive or folder for a new rescue kit"})
   if(f.ShowDialog(this)==DialogResult.OK){
    var destination=System.IO.Path.Combine(f.SelectedPath,"FenvaVio-Rescue-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
    // The report is copied to a local first, so the kit is built from the report that was current
    // when the user confirmed.
    var target=report;Work("Creating offline rescue kit",()=>RescueKit.Create(destination,target,Application.ExecutablePath),
     ()=>MessageBox.Show(this,"Kit created:\n\n"+destination+"\n\nIt contains FenvaVio, the target report and instructions. Add exact official driver downloads before taking it to the offline PC.","Rescue kit"));}}
 /// <summary>
 /// Reads the kit manifest before showing the link dialog, so the board name appears as the target.
 /// Cancelling returns from inside both using blocks, which disposes both dialogs.
 /// </summary>
 void AddRescueDownload(){
  using(var f=new FolderBrowserDialog{Description="Choose an existing FenvaVio rescue-kit folder"})
   if(f.ShowDialog(this)==DialogResult.OK){
    var destination=f.SelectedPath;var manifest=RescueKit.Read(destination);
    using(var panel=new Form{Text="Add an official driver download",Size=new Size(840,420),MinimumSize=new Size(720,360),AutoScaleDimensions=new SizeF(96F,96F),AutoScaleMode=AutoScaleMode.Dpi,Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath),StartPosition=FormStartPosition.CenterParent}){
     var page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(18)};
     page.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.Absolute,40));page.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
     page.Controls.Add(new Label{Text="Target: "+manifest.Board+"\nPaste the direct HTTPS ZIP, EXE, CAB or MSI download link from the manufacturer's site. Choose the exact model, Windows version and architecture. The source domain is checked; package compatibility is not automatically certified.",Dock=DockStyle.Fill},0,0);
     var box=new TextBox{Dock=DockStyle.Fill};page.Controls.Add(box,0,1);
     var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};buttons.Controls.Add(new Button{Text="Download to kit",AutoSize=true,DialogResult=DialogResult.OK});var cancelButton=new Button{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.Add(cancelButton);page.Controls.Add(buttons,0,2);panel.Controls.Add(page);panel.CancelButton=cancelButton;theme.Apply(panel,theme.Light,false);if(panel.ShowDialog(this)!=DialogResult.OK)return;
     // The link is only trimmed here. Downloading and any source checks happen inside
     // RescueKit.AddDownload.
     var address=box.Text.Trim();Work("Downloading rescue driver package",()=>RescueKit.AddDownload(destination,address,Log),()=>MessageBox.Show(this,"The download was added to the kit. Use Verify kit after copying it to USB. Extract and install only the complete, correct vendor package on the target PC.","Rescue kit"));
    }}
 }
 /// <summary>
 /// Verification runs through Work, and the text returned by RescueKit.Verify is shown unchanged in
 /// a message box.
 /// </summary>
 void VerifyRescueKit(){using(var f=new FolderBrowserDialog{Description="Choose the transferred rescue-kit folder"})
  if(f.ShowDialog(this)==DialogResult.OK){var path=f.SelectedPath;string result="";Work("Verifying rescue kit",()=>result=RescueKit.Verify(path),()=>MessageBox.Show(this,result,"Rescue kit verification"));}}
 /// <summary>
 /// Places a scrolling guided panel in row 1 of the page and returns it, so callers stack cards
 /// into it.
 /// </summary>
 Panel GuidedBody(TableLayoutPanel page){var panel=new GuidedPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(0,0,12,0)};page.Controls.Add(panel,0,1);return panel;}
 /// <summary>
 /// Builds one card with three auto-sized rows: title, body text and a button bar. The width is
 /// fixed at 720 while the height grows or shrinks to fit the wrapped text.
 /// </summary>
 Control GuideCard(string title,string text,params Button[] buttons){var card=new TableLayoutPanel{ColumnCount=1,RowCount=3,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(18),Margin=new Padding(0,0,0,14),BackColor=Color.FromArgb(20,26,36),Width=720};
  card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<3;i++)card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  card.Controls.Add(new WrapText{Text=title,Font=new Font("Segoe UI Semibold",14F),ForeColor=ink},0,0);card.Controls.Add(new WrapText{Text=text,ForeColor=muted},0,1);
  var bar=Bar();foreach(var button in buttons)bar.Controls.Add(button);card.Controls.Add(bar,0,2);return card;}
 /// <summary>
 /// The card buttons switch tabs by fixed index (3, 11, 6 and 4), so reordering the tabs breaks
 /// these jumps. The driver buttons pass the stage number that SetupEligible filters by.
 /// </summary>
 void SetupTab(){var page=Page("New PC setup","Follow one stage at a time. FenvaVio never installs a batch without your review.");var panel=GuidedBody(page);
  setupSummary.ForeColor=ink;panel.Controls.Add(setupSummary);
  panel.Controls.Add(GuideCard("1 · Get connected","Start with networking. If this PC is offline, create its report and rescue kit, then use a connected PC to obtain the correct network driver.",
   ActionButton("Network drivers",()=>FindDriversWithPriority(1)),ActionButton("Offline rescue kit",()=>tabs.SelectedIndex=3)));
  panel.Controls.Add(GuideCard("2 · Install core drivers","Review missing chipset, storage, graphics and audio drivers. Choose recommended missing-driver offers first; working-device updates remain optional.",
   ActionButton("Check core drivers",()=>FindDriversWithPriority(2))));
  panel.Controls.Add(GuideCard("3 · Restart and verify","Save your work and restart Windows when requested. Then scan again to inspect versions and device errors. A successful download is not an installed driver.",
   ActionButton("Verify changes",()=>tabs.SelectedIndex=11)));
  panel.Controls.Add(GuideCard("4 · Finish your setup","BIOS and application updates are separate choices. Review the supported BIOS method or update selected installed apps.",
   ActionButton("BIOS updates",()=>tabs.SelectedIndex=6),ActionButton("Applications",()=>tabs.SelectedIndex=4)));}
 /// <summary>
 /// Only recommended actions that carry an update qualify. Stage 1 accepts only Network, stage 2
 /// accepts the essential categories except Network, and any other stage accepts all remaining
 /// actions. For example, a recommended Network action with an update passes stage 1, fails stage 2
 /// and passes stage 3.
 /// </summary>
 public static bool SetupEligible(DriverAction action,int stage){if(action==null||action.Update==null||!action.Recommended)return false;
  switch(stage){case 2:return DriverPlanner.Essential.Contains(action.Category)&&action.Category!="Network";case 1:return action.Category=="Network";default:return true;}}
 /// <summary>
 /// Devices with problem code 28 count as missing drivers, any other nonzero code counts as another
 /// issue, and zero is not counted.
 /// </summary>
 void UpdateSetup(){if(report==null)return;
  setupSummary.Text=(imported?"Imported PC report":"This PC")+" · "+report.BoardProduct+"\n"
  +report.Devices.Count(d=>d.ProblemCode==28)+" missing driver(s) · "+report.Devices.Count(d=>d.ProblemCode!=0&&d.ProblemCode!=28)+" other device issue(s).";}
 /// <summary>
 /// Builds four recovery cards. Only the first two call FenvaVio actions; the others open Windows
 /// tools by command name.
 /// </summary>
 void RecoveryGuideTab(){var page=Page("Recovery","Protect driver packages before installation. Personal files and BIOS firmware need different recovery methods.");var panel=GuidedBody(page);
  panel.Controls.Add(GuideCard("Before a driver change","FenvaVio will export and hash-check a third-party driver backup before its driver-install actions. If backup preparation fails, the install is stopped. Restore-point creation is also attempted.",ActionButton("Create backup now",BackupDrivers)));
  panel.Controls.Add(GuideCard("Restore a driver backup","Choose a FenvaVio backup, verify its saved file hashes and model, then let Windows process its matching drivers. Windows may keep a higher-ranked installed driver; this is not a forced downgrade.",ActionButton("Verify and restore",RestoreBackup)));
  panel.Controls.Add(GuideCard("Roll back a troublesome driver","Windows Device Manager may offer Roll Back Driver for a selected device when its previous package is retained. Open the device's Properties, select Driver, and use Roll Back Driver if available.",ActionButton("Open Device Manager",()=>Open("devmgmt.msc"))));
  panel.Controls.Add(GuideCard("System recovery","Open Windows System Protection to review restore points. Restoring driver packages or Windows cannot undo a BIOS flash. Follow the manufacturer's firmware-recovery procedure for BIOS problems.",ActionButton("System Protection",()=>Open("SystemPropertiesProtection.exe"))));}
}}
