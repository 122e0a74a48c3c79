/*
 * Builds the main window of a Windows Forms driver assistant: a left navigation rail, a header, an
 * action bar, a twelve-page tab control, a status strip with a marquee progress bar, and a restart
 * notice. Rail buttons and the More tools picker only set tabs.SelectedIndex. The tab control's
 * SelectedIndexChanged handler then recolors the rail, reapplies the theme and fills the header
 * from the sections and subtitles arrays, which are indexed by page. The Home page reads shared
 * state (report, offers, driverPlan, imported, checkedUpdates) to show counts and choose its
 * next-step button. After the form is shown it either loads demo data or scans, and may schedule
 * one automatic app-update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace FenvaVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Default light text color; ApplyTheme also uses it to replace dark label text, so
        /// changing it changes contrast across the whole form.
        /// </summary>
        readonly Color ink = Color.FromArgb(240, 241, 248);
        readonly Color muted = Color.FromArgb(157, 165, 185);
        readonly Color accent = Color.FromArgb(120, 78, 225);
        HardwareReport report;
        /// <summary>
        /// imported switches Home to local-only wording and sends the next button to Offline tools;
        /// busy blocks closing and delays the automatic update check; checkedUpdates decides
        /// whether the Home offer counts are shown; layoutReady becomes true once the form is
        /// shown.
        /// </summary>
        bool imported, busy, checkedUpdates, layoutReady;
        readonly WrapText homeBuild = new WrapText();
        /// <summary>
        /// Holds the three Home metric labels in the order missing drivers, optional offers,
        /// firmware offers; UpdateHome skips filling them until all three exist.
        /// </summary>
        readonly List<Label> metricValues = new List<Label>();
        /// <summary>
        /// Every button made by ActionButton is added here and removes itself when disposed, so the
        /// list only holds live buttons.
        /// </summary>
        readonly List<Button> actions = new List<Button>();
        readonly Label overview = new Label(), state = new Label(), counts = new Label();
        readonly TextBox details = new TextBox(), logBox = new TextBox(), filter = new TextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly CategoryPicker categories = new CategoryPicker();
        readonly Label headerTitle = new Label(), headerSubtitle = new Label();
        readonly DataGridView devices = new DataGridView(), updates = new DataGridView();
        readonly TabControl tabs = new ContentTabs();
        /// <summary>
        /// offers and driverPlan are what UpdateHome counts for the firmware and optional-driver
        /// metrics once updates have been checked.
        /// </summary>
        List<DriverUpdate> offers = new List<DriverUpdate>();
        List<DriverAction> driverPlan = new List<DriverAction>();
        readonly CheckBox otherDevices = new CheckBox { Text = "Show other device categories", AutoSize = true };
        /// <summary>
        /// In demo mode the form skips scanning and the app-update check, and ignores the saved
        /// light-theme preference.
        /// </summary>
        readonly bool demo;
        readonly ThemeManager theme = new ThemeManager();
        /// <summary>
        /// Stays false during construction so tab changes made while pages are built do not run the
        /// theme code; it is set after ResumeLayout.
        /// </summary>
        bool themeReady;
        Button themeButton;

        readonly TextBox biosDetails = new TextBox();
        readonly DataGridView firmwareGrid = new DataGridView();
        readonly WrapText firmwareStatus = new WrapText(), nextStep = new WrapText();
        readonly Label selectionSummary = new Label();
        readonly TextBox packageDetails = new TextBox();
        Button nextButton;
        readonly HistoryStore history = new HistoryStore(HistoryStore.DefaultPath);
        readonly DataGridView historyGrid = new DataGridView();
        readonly TextBox historyDetails = new TextBox();
        readonly WrapText restartNotice = new WrapText();
        /// <summary>
        /// Interval is in milliseconds, so 60000 ticks once a minute.
        /// </summary>
        readonly Timer restartTimer = new Timer { Interval = 60000 };
        HistoryEntry currentOperation;
        readonly DataGridView appGrid = new DataGridView();
        readonly TextBox appDetails = new TextBox();
        readonly WrapText setupSummary = new WrapText();
        readonly TextBox verificationDetails = new TextBox();
        readonly CategoryPicker driverView = new CategoryPicker();
        readonly WrapText biosOverview = new WrapText(), biosRoute = new WrapText();

        public MainForm(bool demoMode)
        {
            // Paired with ResumeLayout(true) near the end so the many controls added below are
            // laid out once instead of after each addition.
            SuspendLayout();
            demo = demoMode;
            Text = "FenvaVio · Windows driver assistant";
            Size = new Size(1360, 900);
            MinimumSize = new Size(920, 650);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10.0f);
            BackColor = Color.FromArgb(11, 15, 22);
            ForeColor = ink;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            AutoScaleDimensions = new SizeF(96.0f, 96.0f);
            // Scaling is measured against 96 DPI, the 100% Windows setting; at 144 DPI sizes grow
            // by 1.5.
            AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
                RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            // The rail is a fixed 206 pixels wide before DPI scaling; the content column takes the
            // rest.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 206f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(root);
            Panel side = new Panel { Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(8, 11, 17), Margin = Padding.Empty };
            root.Controls.Add(side, 0, 0);
            Panel sideHeader = new Panel { Dock = DockStyle.Top, Height = 112 };
            sideHeader.Controls.Add(new PictureBox { Image = Asset("BrandLogo"), SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(18, 24), Size = new Size(38, 42) });
            sideHeader.Controls.Add(new Label { Text = "FenvaVio", AutoSize = true,
                Font = new Font("Segoe UI Semibold", 15.0f), Location = new Point(60, 32) });
            sideHeader.Controls.Add(new Label { Text = "BY TORRIVIO STUDIO", AutoSize = true,
                Font = new Font("Segoe UI", 8.0f), ForeColor = muted, Location = new Point(20, 78) });
            string[] sections = { "Home", "Drivers", "Device details", "Offline tools", "Apps",
                "Activity", "BIOS", "About FenvaVio", "History", "New PC setup", "Recovery",
                "Verify changes" };
            var navigation = new List<Button>();
            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(10) };
            // Everyday work gets a permanent place in the shortened vertical rail.
            // The same existing pages remain available through More tools.
            int[] primary = { 0, 9, 1, 6, 4, 10, 8 };
            foreach (int section in primary) {
                // A separate copy per iteration gives each click handler its own page index.
                int target = section;
                // Tag holds the page index that the tab-change handler compares against to
                // highlight the current button; Home starts highlighted because it is the first
                // page.
                ModernButton nb = new ModernButton { Navigation = true, Text = sections[section],
                    Tag = section, Size = new Size(172, 42), Margin = new Padding(0, 0, 0, 8),
                    BackColor = section == 0 ? Color.FromArgb(48, 55, 86) : side.BackColor,
                    ForeColor = section == 0 ? ink : muted };
                nb.Click += delegate { tabs.SelectedIndex = target; };
                navigation.Add(nb);
                nav.Controls.Add(nb);
            }
            CategoryPicker toolsPicker = new CategoryPicker { Text = "More tools", Width = 172,
                Height = 40, AccessibleName = "More tools" };
            toolsPicker.Items.AddRange(new object[] {
                "Device details", "Offline tools", "Verify changes", "Activity", "About FenvaVio" });
            // Parallel to the picker items: picking Device details opens page 2, Offline tools
            // page 3, Verify changes page 11, Activity page 5, About FenvaVio page 7.
            int[] toolsPages = { 2, 3, 11, 5, 7 };
            toolsPicker.SelectedIndexChanged += delegate {
                if (toolsPicker.SelectedIndex >= 0) tabs.SelectedIndex = toolsPages[toolsPicker.SelectedIndex];
                // Resetting the text keeps the picker labelled More tools instead of showing the
                // chosen item.
                toolsPicker.Text = "More tools";
            };
            nav.Controls.Add(toolsPicker);
            side.Controls.Add(nav);
            side.Controls.Add(sideHeader);
            side.Controls.Add(new Label { Text = "TORRIVIO STUDIO\nFenvaVio 1.0.4", Dock = DockStyle.Bottom,
                Height = 64, Padding = new Padding(18, 8, 6, 8), ForeColor = muted,
                Font = new Font("Segoe UI", 9.0f) });
            string[] subtitles = {
                "Important driver actions. Clear choices.",
                "Matched to hardware present on this PC.",
                "Advanced hardware inventory and diagnostic details.",
                "Prepare offline packages and protect your setup.",
                "Get common apps from their publishers.",
                "Review scans, downloads and installation results.",
                "Official firmware updates, with a clear path to restart.",
                "TorriVio Studio · product and privacy information.",
                "Saved changes and before/after hardware reports.",
                "A guided path from first boot to ready to use.",
                "Protect your drivers and recover from a problem.",
                "Observe version changes and device status." };
            // Runs on every page change, whether it comes from the rail, the picker or code that
            // sets SelectedIndex.
            tabs.SelectedIndexChanged += delegate {
                for (int i = 0; i < navigation.Count; i++) {
                    navigation[i].BackColor = (int)navigation[i].Tag == tabs.SelectedIndex
                        ? Color.FromArgb(48, 55, 86) : Color.FromArgb(8, 11, 17);
                    navigation[i].ForeColor = (int)navigation[i].Tag == tabs.SelectedIndex
                        ? Color.White : Color.FromArgb(167, 180, 204);
                }
                // The highlight colors above are hard-coded dark colors, so when the theme is
                // active the rail buttons are handed to theme.Remember and the current light or
                // dark setting is applied to the whole form again.
                if (themeReady) {
                    foreach (Button button in navigation) theme.Remember(button);
                    theme.Apply(this, theme.Light, false);
                }
                // SelectedIndex is -1 when no page is selected; the guard keeps the array lookups
                // in range.
                if (tabs.SelectedIndex >= 0) {
                    // Header text comes from sections and subtitles by page index, so the page
                    // builder calls below must stay in the same order as those arrays.
                    headerTitle.Text = sections[tabs.SelectedIndex];
                    headerSubtitle.Text = subtitles[tabs.SelectedIndex];
                }
            };
            // Rows from top to bottom: 76 px header, 40 px overview line, auto-sized action bar,
            // the tabs taking all remaining height, 30 px status strip, auto-sized restart notice.
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6,
                ColumnCount = 1, Padding = new Padding(24, 16, 24, 12) };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(main, 1, 0);
            Panel header = new Panel { Dock = DockStyle.Fill };
            headerTitle.Text = "Your PC";
            // With mnemonics off, an ampersand in a page title is shown as written instead of
            // marking an access key.
            headerTitle.UseMnemonic = false;
            headerTitle.Font = new Font("Segoe UI Semibold", 23f);
            headerTitle.ForeColor = ink;
            headerTitle.AutoSize = true;
            headerTitle.Location = new Point(0, 0);
            header.Controls.Add(headerTitle);
            headerSubtitle.Text = subtitles[0];
            headerSubtitle.Font = new Font("Segoe UI", 10f);
            headerSubtitle.ForeColor = muted;
            headerSubtitle.AutoSize = true;
            headerSubtitle.Location = new Point(2, 43);
            header.Controls.Add(headerSubtitle);
            main.Controls.Add(header, 0, 0);
            overview.Dock = DockStyle.Fill; overview.BackColor = Color.White;
            overview.Padding = new Padding(12, 2, 12, 2);
            overview.Text = "Scan this PC to identify the motherboard, processor and connected devices.\nHardware reports stay local. Online checks contact Windows Update.";
            main.Controls.Add(overview, 0, 1);
            FlowLayoutPanel bar = Bar();
            bar.Controls.Add(ActionButton("Refresh PC", () => Scan()));
            main.Controls.Add(bar, 0, 2);
            tabs.Dock = DockStyle.Fill;
            tabs.Padding = new Point(18, 8);
            main.Controls.Add(tabs, 0, 3);
            // Each builder adds one page, so this call order sets the tab indices that navigation,
            // toolsPages and the sections array depend on.
            HomeTab(); UpdateTab(); HardwareTab(); RecoveryTab(); AppTab(); ActivityTab();
            BiosTab(); LegalTab(); HistoryTab(); SetupTab(); RecoveryGuideTab(); VerificationTab();
            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
                RowCount = 1 };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            state.AutoEllipsis = true; state.Dock = DockStyle.Fill; state.TextAlign = ContentAlignment.MiddleLeft;
            state.ForeColor = muted; state.Text = "Ready · " + (Core.IsAdmin ? "Administrator" : "Standard user");
            bottom.Controls.Add(state, 0, 0);
            // The marquee bar stays hidden until an operation shows it; a marquee needs no
            // progress values.
            progress.Dock = DockStyle.Fill; progress.Style = ProgressBarStyle.Marquee;
            progress.MarqueeAnimationSpeed = 30; progress.Visible = false;
            progress.Margin = new Padding(8, 8, 0, 4); bottom.Controls.Add(progress, 1, 0);
            main.Controls.Add(bottom, 0, 4);
            restartNotice.ForeColor = Color.FromArgb(242, 186, 85);
            main.Controls.Add(restartNotice, 0, 5);
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // Closing is cancelled while an operation runs, so work that is under way is never
                // cut off by closing the window.
                if (busy) { e.Cancel = true;
                    MessageBox.Show(this, "An operation is running. Wait for it to finish before closing.",
                        "Operation in progress"); }
            };
            // Work that needs the window visible waits for Shown instead of running in the
            // constructor.
            Shown += delegate {
                layoutReady = true;
                StartRestartReminder();
                // Demo mode loads built-in data and returns before the scan and the automatic
                // app-update check.
                if (demo) { SetReport(Demo(), true); return; }
                Scan();
                if (AppUpdater.Ready && AppUpdater.Automatic && AppUpdater.ShouldAutomaticCheck()) {
                    // The timer fires every 5 seconds and returns while busy, so the check waits
                    // until the scan is done; then it stops and disposes itself, so the check runs
                    // only once.
                    Timer autoAppCheck = new Timer { Interval = 5000 };
                    autoAppCheck.Tick += delegate {
                        if (busy) return;
                        autoAppCheck.Stop(); autoAppCheck.Dispose();
                        AppUpdater.MarkAutomaticCheck();
                        CheckAppUpdates(true);
                    };
                    autoAppCheck.Start();
                }
            };
            themeButton = ActionButton("Light mode", ToggleTheme);
            bar.Controls.Add(themeButton);
            // Runs after every control exists: white action buttons and the white overview line
            // fall into the light-color test and become dark panels.
            ApplyTheme(this);
            ResumeLayout(true);
            themeReady = true;
            // The saved light preference is read only outside demo mode; demo always starts dark.
            theme.Apply(this, !demo && ThemeManager.LoadLight(), false);
            themeButton.Text = theme.Light ? "Dark mode" : "Light mode";
        }
        /// <summary>
        /// Returns null when no resource has that name. Copying into a new Bitmap keeps the image
        /// usable after the stream is disposed, because GDI+ images loaded from a stream need that
        /// stream to stay open.
        /// </summary>
        internal static Image Asset(string name) {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                return input == null ? null : new Bitmap(Image.FromStream(input));
        }
        /// <summary>
        /// Walks the control tree recursively and darkens it. Grids and everything inside them are
        /// skipped. Any opaque background with all three channels above 180 becomes (18, 23, 32);
        /// white (255, 255, 255) qualifies, light gray (170, 200, 200) does not. Text boxes are
        /// always darkened, and labels with dark text (red below 90, green below 120) get ink.
        /// </summary>
        void ApplyTheme(Control parent) {
            foreach (Control c in parent.Controls) {
                if (c is DataGridView) continue;
                if (c.BackColor.A != 0 && c.BackColor.R > 180 && c.BackColor.G > 180 && c.BackColor.B > 180)
                    c.BackColor = Color.FromArgb(18, 23, 32);
                if (c is TextBox) { c.BackColor = Color.FromArgb(13, 18, 26); c.ForeColor = ink; }
                if (c is Label && c.ForeColor.R < 90 && c.ForeColor.G < 120) c.ForeColor = ink;
                ApplyTheme(c);
            }
        }
        /// <summary>
        /// Builds the Home page: a build summary, three metric boxes, a next-step text and a button
        /// whose target depends on the current state.
        /// </summary>
        void HomeTab() {
            TableLayoutPanel page = Page("Home",
                "See what needs attention, then choose your next step.");
            Panel body = GuidedBody(page);
            homeBuild.Font = new Font("Segoe UI", 12f);
            homeBuild.ForeColor = ink;
            body.Controls.Add(homeBuild);
            TableLayoutPanel metrics = new TableLayoutPanel { ColumnCount = 3, RowCount = 1,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 12, 0, 20) };
            metrics.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            string[] labels = { "Missing drivers", "Optional driver offers", "Firmware offers" };
            // Each box takes a third of the width; only the first, missing drivers, uses the amber
            // number color.
            for (int i = 0; i < 3; i++) {
                metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333f));
                TableLayoutPanel box = new TableLayoutPanel { Dock = DockStyle.Fill,
                    AutoSize = true, ColumnCount = 1, RowCount = 2, Padding = new Padding(14),
                    Margin = new Padding(0, 0, 10, 0), BackColor = Color.FromArgb(20, 26, 36) };
                box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                WrapText number = new WrapText { Text = "—",
                    Font = new Font("Segoe UI Semibold", 23f),
                    ForeColor = i == 0 ? Color.FromArgb(242, 186, 85) : ink };
                metricValues.Add(number);
                box.Controls.Add(number, 0, 0);
                box.Controls.Add(new WrapText { Text = labels[i], ForeColor = muted }, 0, 1);
                metrics.Controls.Add(box, i, 0);
            }
            body.Controls.Add(metrics);
            nextStep.Font = new Font("Segoe UI", 12f);
            nextStep.ForeColor = ink;
            body.Controls.Add(nextStep);
            nextButton = ActionButton("Check updates", delegate {
                // After an import the button opens Offline tools (page 3); after an online check
                // it opens Drivers (page 1); otherwise it starts the driver search itself.
                if (imported) tabs.SelectedIndex = 3;
                else if (checkedUpdates) tabs.SelectedIndex = 1; else FindDrivers();
            });
            nextButton.BackColor = accent; nextButton.ForeColor = Color.White;
            body.Controls.Add(nextButton);
            FlowLayoutPanel bar = Bar();
            bar.Controls.Add(ActionButton("Start new-PC setup", () => tabs.SelectedIndex = 9));
            page.Controls.Add(bar, 0, 2);
        }
        /// <summary>
        /// Refreshes the next-step text first, then fills the metrics only when a report exists and
        /// the metric boxes have been built.
        /// </summary>
        void UpdateHome() {
            UpdateNextStep();
            if (report == null || metricValues.Count < 3) return;
            // Problem code 28 is the Device Manager code for a device whose drivers are not
            // installed.
            metricValues[0].Text = report.Devices.Count(d => d.ProblemCode == 28).ToString();
            for (int i = 1; i < 3; i++) {
                // Numbers use the large 23 pt font; the word states "Local PC only" and "Not
                // checked" drop to 13 pt so they fit.
                metricValues[i].Font = new Font("Segoe UI Semibold",
                    checkedUpdates && !imported ? 23f : 13f);
                // Imported data shows "Local PC only"; before a check it shows "Not checked";
                // after a check, metric 1 counts selectable plan entries that are not recommended
                // and metric 2 counts offers that FirmwarePolicy matches to this report.
                metricValues[i].Text = imported ? "Local PC only" : (!checkedUpdates
                    ? "Not checked" : (i == 1
                        ? driverPlan.Count(a => a.CanSelect && !a.Recommended).ToString()
                        : offers.Count(u => FirmwarePolicy.Matches(report, u)).ToString()));
            }
            // Graphics lists every device in the Graphics category joined by " · "; with none the
            // line ends after its label.
            homeBuild.Text = "YOUR BUILD\n\nMotherboard    " + report.BoardProduct +
                "\nProcessor        " + report.Cpu + "\nGraphics         " +
                string.Join(" · ", report.Devices.Where(d => d.Category == "Graphics")
                    .Select(d => d.Name).ToArray());
        }
        FlowLayoutPanel Bar() { return new AutoBar(); }
        /// <summary>
        /// Creates the standard bar button; its white background is later turned dark by
        /// ApplyTheme.
        /// </summary>
        Button ActionButton(string text, Action click) {
            ModernButton b = new ModernButton { Text = text, AutoSize = true, Height = 36,
                MinimumSize = new Size(90, 34), FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, ForeColor = ink, Margin = new Padding(0, 0, 8, 3),
                Padding = new Padding(8, 3, 8, 3), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(208, 217, 225);
            // Any exception thrown by the click action goes to Error instead of escaping the click
            // handler.
            b.Click += delegate { try { click(); } catch (Exception x) { Error(x); } };
            actions.Add(b); b.Disposed += delegate { actions.Remove(b); }; return b;
        }
    }
}
