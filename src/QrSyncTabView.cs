/*
 * Builds a Windows Forms panel that shows a QR code for pairing a phone and lets the user manage
 * sync profiles, view statistics and trigger network actions on a WirelessSyncService. The left
 * column holds the QR image and a toggle between the sync payload and the app download link. The
 * right column holds the profile picker, the stats lines, the action buttons and a scrolling log.
 * The service's OnLog and OnStateChanged events are marshalled onto the UI thread, where they feed
 * AppendSyncLog and RefreshState. RefreshState rebuilds the picker, labels and QR, and RefreshQr
 * redraws the image whenever the mode or the state changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SkinClubGiveawayDesktop
{
    /// <summary>
    /// The panel docks to fill its parent, and every child control is created once in BuildLayout
    /// and then only updated.
    /// </summary>
    public sealed class QrSyncTabView : Panel
    {
        /// <summary>
        /// Every profile, stats, QR and network action goes through this service.
        /// </summary>
        private readonly WirelessSyncService service;
        /// <summary>
        /// Supplies the primary PC's live data on demand for stats and export; when it is null,
        /// null is passed to the service instead.
        /// </summary>
        private readonly Func<AppData> getLivePrimary;
        private PictureBox qrPicture;
        private Label qrHintLabel;
        private Label urlLabel;
        private UiButton qrModeBtn;
        private UiPicker profilePicker;
        private Label userIdLabel;
        private Label statsLabel;
        private Label serverStatusLabel;
        private Label lastSyncLabel;
        private UiButton scanWifiBtn;
        private CheckBox legacyCheck;
        private TextBox syncLogBox;
        /// <summary>
        /// False shows the sync payload QR and true shows the app download QR; the mode button
        /// flips it and RefreshQr reads it.
        /// </summary>
        private bool showingApkQr;
        /// <summary>
        /// Set while RefreshState refills the picker, so the selection handler doesn't treat a
        /// programmatic reselect as a user choice and switch profiles.
        /// </summary>
        private bool updatingPicker;

        public QrSyncTabView(WirelessSyncService syncService, Func<AppData> getPrimary)
        {
            service = syncService;
            getLivePrimary = getPrimary;
            Dock = DockStyle.Fill;
            BackColor = Ui.Surface;
            Padding = new Padding(20, 16, 20, 16);
            
            // The layout is built before the event subscriptions so every label and box the
            // handlers touch already exists.
            BuildLayout();

            // BeginInvoke posts the work to the UI thread, so the handler is correct whichever
            // thread raises the event. BeginInvoke needs a window handle, so events that arrive
            // before the handle exists or after disposal are dropped.
            service.OnLog += line => 
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() => AppendSyncLog(line)));
            };
            // Nothing in the constructor calls RefreshState, so the picker, labels and QR stay
            // empty until the owner calls it or the service raises this event.
            service.OnStateChanged += () =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(RefreshState));
            };
        }

        /// <summary>
        /// Builds a two-column grid: a fixed 332-pixel QR column on the left and a right column
        /// that takes the remaining width.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Surface, ColumnCount = 2, RowCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 332f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(layout);

            Panel left = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = new Padding(18, 12, 18, 12), Margin = new Padding(0, 0, 16, 0) };
            layout.Controls.Add(left, 0, 0);

            // Five rows in order: the QR frame fills the spare height, then 42 for the hint, 38
            // for the URL, a 6-pixel spacer and 46 for the two buttons.
            TableLayoutPanel qrInner = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Bg, ColumnCount = 1, RowCount = 5 };
            qrInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            qrInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            qrInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            qrInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            qrInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 6f));
            qrInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            left.Controls.Add(qrInner);

            Panel qrFrame = new Panel { Size = new Size(190, 190), Anchor = AnchorStyles.None };
            qrInner.Resize += (s, e) => {
                // 132 is the sum of the four fixed rows (42+38+6+46), plus an 8-pixel margin, so
                // the frame gets whatever height is left. For a height of 300 the side is 160; 200
                // leaves 60, which is raised to 90; 400 leaves 260, which is capped at 190.
                int available = qrInner.Height - 132 - 8;
                int side = Math.Max(90, Math.Min(190, available));
                qrFrame.Size = new Size(side, side);
            };
            qrFrame.BackColor = Color.White;
            qrFrame.Padding = new Padding(6);
            // Zoom scaling keeps the 178-pixel bitmap square as the frame shrinks or grows between
            // 90 and 190.
            qrPicture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            qrFrame.Controls.Add(qrPicture);
            qrInner.Controls.Add(qrFrame, 0, 0);

            qrHintLabel = new Label { Dock = DockStyle.Fill, ForeColor = Ui.Cyan, Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            qrInner.Controls.Add(qrHintLabel, 0, 1);

            urlLabel = new Label { Dock = DockStyle.Fill, ForeColor = Ui.Muted, Font = Ui.MonoFont(9f), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            urlLabel.Click += (s, e) => 
            {
                // The first local IPv4 address is used, falling back to loopback when there is
                // none.
                string ip = WirelessSyncService.LocalIpv4Addresses().FirstOrDefault() ?? "127.0.0.1";
                string copyText = showingApkQr ? service.BuildApkDownloadUrl() : $"http://{ip}:{WirelessSyncService.DefaultPort}";
                // Clipboard errors are swallowed, so a failed copy writes no log line.
                try { Clipboard.SetText(copyText); AppendSyncLog("Copied URL: " + copyText); } catch {}
            };
            qrInner.Controls.Add(urlLabel, 0, 2);
            qrInner.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg }, 0, 3);

            TableLayoutPanel qrActions = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Ui.Bg, ColumnCount = 2, RowCount = 1 };
            qrActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            qrActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            qrActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            qrInner.Controls.Add(qrActions, 0, 4);

            qrModeBtn = UiButton.Create("Get App QR", UiButtonKind.Primary);
            qrModeBtn.Dock = DockStyle.Fill;
            qrModeBtn.Margin = new Padding(0, 2, 5, 0);
            qrModeBtn.FlatBackground = true;
            // Flipping the flag and redrawing also swaps the button caption, because RefreshQr
            // sets the text for each mode.
            qrModeBtn.Click += (s, e) => { showingApkQr = !showingApkQr; RefreshQr(); };
            qrActions.Controls.Add(qrModeBtn, 0, 0);

            UiButton rotateBtn = UiButton.Create("New Secret", UiButtonKind.Ghost);
            rotateBtn.Dock = DockStyle.Fill;
            rotateBtn.Margin = new Padding(5, 2, 0, 0);
            rotateBtn.FlatBackground = true;
            // Only the service is told here; the QR is redrawn when the service raises
            // OnStateChanged.
            rotateBtn.Click += (s, e) => { service.RotateToken(); };
            qrActions.Controls.Add(rotateBtn, 1, 0);

            // Six rows from the top: 20 for the title, 44 for the profile row, 82 for stats, 46
            // for actions, 28 for the checkbox, and the log takes the rest.
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = new Padding(20, 14, 20, 14), Margin = Padding.Empty, ColumnCount = 1, RowCount = 6 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 82f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.Controls.Add(right, 1, 0);

            Label uidTitle = new Label { Text = "USER PROFILE (UNIQUE DATA ID)", Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = Ui.Pink, Font = Ui.DisplayFont(9f), TextAlign = ContentAlignment.MiddleLeft };
            right.Controls.Add(uidTitle, 0, 0);

            TableLayoutPanel uidRow = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Margin = Padding.Empty, ColumnCount = 4, RowCount = 1 };
            uidRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270f));
            uidRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            uidRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            uidRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            uidRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.Controls.Add(uidRow, 0, 1);

            profilePicker = new UiPicker { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 8, 4), FlatBackground = true };
            // Picker items are added in the same order as Config.Profiles, so the selected index
            // maps directly to a profile. The bounds check ignores -1 (nothing selected) and any
            // index past the end of the list.
            profilePicker.SelectedIndexChanged += (s, e) => 
            {
                if (updatingPicker) return;
                int index = profilePicker.SelectedIndex;
                if (index >= 0 && index < service.Config.Profiles.Count)
                {   
                    service.SwitchActiveProfile(service.Config.Profiles[index].UserId);
                }
            };
            uidRow.Controls.Add(profilePicker, 0, 0);

            UiButton newUserBtn = UiButton.Create("+ New User", UiButtonKind.Ghost);
            newUserBtn.Dock = DockStyle.Fill;
            newUserBtn.Margin = new Padding(0, 4, 8, 4);
            newUserBtn.FlatBackground = true;
            newUserBtn.Click += (s, e) => PromptNewUser();
            uidRow.Controls.Add(newUserBtn, 1, 0);

            UiButton renameBtn = UiButton.Create("Rename", UiButtonKind.Ghost);
            renameBtn.Dock = DockStyle.Fill;
            renameBtn.Margin = new Padding(0, 4, 12, 4);
            renameBtn.FlatBackground = true;
            renameBtn.Click += (s, e) => PromptRenameUser();
            uidRow.Controls.Add(renameBtn, 2, 0);

            // AutoEllipsis shortens long IDs on screen; clicking still copies the full ID of the
            // active profile.
            userIdLabel = new Label { Dock = DockStyle.Fill, Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Cyan, Font = Ui.MonoFont(9.5f), AutoEllipsis = true, Cursor = Cursors.Hand };
            userIdLabel.Click += (s, e) => 
            {
                try { Clipboard.SetText(service.ActiveProfile.UserId); AppendSyncLog("Copied User ID: " + service.ActiveProfile.UserId); } catch {}
            };
            uidRow.Controls.Add(userIdLabel, 3, 0);

            // Three stacked lines: the stats counts, the server status and the last sync summary,
            // in that order.
            TableLayoutPanel statGrid = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Padding = new Padding(14, 6, 14, 6), Margin = new Padding(0, 4, 0, 6), ColumnCount = 1, RowCount = 3 };
            statGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            statGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 34f));
            statGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));
            statGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));

            statsLabel = new Label { Dock = DockStyle.Fill, ForeColor = Ui.Text, Font = Ui.DisplayFont(9.5f), TextAlign = ContentAlignment.MiddleLeft };
            serverStatusLabel = new Label { Dock = DockStyle.Fill, ForeColor = Ui.Lime, Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft };
            lastSyncLabel = new Label { Dock = DockStyle.Fill, ForeColor = Ui.Muted, Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            statGrid.Controls.Add(statsLabel, 0, 0);
            statGrid.Controls.Add(serverStatusLabel, 0, 1);
            statGrid.Controls.Add(lastSyncLabel, 0, 2);
            right.Controls.Add(statGrid, 0, 2);

            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Margin = Padding.Empty, ColumnCount = 4, RowCount = 1 };
            for (int i = 0; i < 4; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            scanWifiBtn = UiButton.Create("Find Phone on Wi-Fi", UiButtonKind.Primary);
            scanWifiBtn.Dock = DockStyle.Fill;
            scanWifiBtn.Margin = new Padding(0, 3, 6, 3);
            scanWifiBtn.FlatBackground = true;
            // The button is disabled while the scan is awaited so a second click can't start an
            // overlapping scan.
            scanWifiBtn.Click += async (s, e) => 
            {
                scanWifiBtn.Enabled = false;
                try { await service.ScanSubnetAndSyncPhonesAsync(); }
                catch (Exception ex) { AppendSyncLog("Wi-Fi scan failed: " + ex.Message); }
                finally { scanWifiBtn.Enabled = true; }
            };
            actions.Controls.Add(scanWifiBtn, 0, 0);

            UiButton firewallBtn = UiButton.Create("Allow Firewall", UiButtonKind.Ghost);
            firewallBtn.Dock = DockStyle.Fill;
            firewallBtn.Margin = new Padding(6, 3, 6, 3);
            firewallBtn.FlatBackground = true;
            firewallBtn.Click += (s, e) => 
            {
                // Failures here, such as a declined elevation prompt, are written to the log
                // rather than shown in a dialog.
                try { WirelessSyncService.OpenFirewallPortWithUac(); AppendSyncLog($"Windows Firewall rule allowed on port {WirelessSyncService.DefaultPort}"); }
                catch (Exception ex) { AppendSyncLog("Firewall permission canceled/failed: " + ex.Message); }
            };
            actions.Controls.Add(firewallBtn, 1, 0);

            UiButton importBtn = UiButton.Create("Import List", UiButtonKind.Ghost);
            importBtn.Dock = DockStyle.Fill;
            importBtn.Margin = new Padding(6, 3, 6, 3);
            importBtn.FlatBackground = true;
            importBtn.Click += (s, e) => PromptImportGiveawayList();
            actions.Controls.Add(importBtn, 2, 0);

            UiButton exportBtn = UiButton.Create("Export List", UiButtonKind.Ghost);
            exportBtn.Dock = DockStyle.Fill;
            exportBtn.Margin = new Padding(6, 3, 0, 3);
            exportBtn.FlatBackground = true;
            exportBtn.Click += (s, e) => PromptExportGiveawayList();
            actions.Controls.Add(exportBtn, 3, 0);

            right.Controls.Add(actions, 0, 3);

            legacyCheck = new CheckBox();
            legacyCheck.Text = "Allow sync over a USB cable without scanning the QR code";
            // The initial value is read before the CheckedChanged handler is attached, so setting
            // it here doesn't write back to the service. After that, each toggle updates the
            // service at once.
            legacyCheck.Checked = service.AllowLegacyFirstMigration;
            legacyCheck.Dock = DockStyle.Fill;
            legacyCheck.ForeColor = Ui.Muted;
            legacyCheck.Font = new Font("Segoe UI", 9f);
            legacyCheck.Margin = new Padding(2, 0, 0, 2);
            legacyCheck.CheckedChanged += (s, e) => { service.AllowLegacyFirstMigration = legacyCheck.Checked; };
            right.Controls.Add(legacyCheck, 0, 4);

            Panel logPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 14, 34), Padding = new Padding(12), Margin = new Padding(0, 4, 0, 0) };
            syncLogBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(16, 14, 34), ForeColor = Color.FromArgb(190, 186, 235), Font = Ui.MonoFont(9.5f) };
            // The log starts with one timestamped banner line; later lines from AppendSyncLog
            // carry only the text they are given.
            syncLogBox.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] Wireless Sync integrated inside SkinClub GW Finder." + Environment.NewLine;
            Ui.DarkScrollBars(syncLogBox);
            logPanel.Controls.Add(syncLogBox);
            right.Controls.Add(logPanel, 0, 5);
        }

        /// <summary>
        /// Can be called any number of times: it clears and refills the picker, then rewrites every
        /// label and the QR from the service's current state.
        /// </summary>
        public void RefreshState()
        {
            updatingPicker = true;
            try
            {
                profilePicker.Items.Clear();
                // Falls back to the first profile when none matches ActiveUserId, for example
                // after the active ID was removed.
                int activeIndex = 0;
                for (int i = 0; i < service.Config.Profiles.Count; i++)
                {
                    var p = service.Config.Profiles[i];
                    profilePicker.Items.Add(p.DisplayName + (p.IsPrimaryPc ? " [Main PC]" : " [User]"));
                    if (p.UserId == service.Config.ActiveUserId) activeIndex = i;
                }
                // Setting SelectedIndex fires SelectedIndexChanged, but updatingPicker is still
                // true, so no profile switch is triggered. The finally block clears the flag even
                // if reading a profile throws.
                if (profilePicker.Items.Count > 0) profilePicker.SelectedIndex = activeIndex;
            }
            finally { updatingPicker = false; }

            // ActiveProfile is assumed to be non-null here, because its UserId and DisplayName are
            // read without a check.
            SyncUserProfile active = service.ActiveProfile;
            userIdLabel.Text = "ID: " + active.UserId + " (click to copy)";

            AppData livePrimary = getLivePrimary != null ? getLivePrimary() : null;
            // The three tuple items are shown in order as the giveaway, quiz and joined counts.
            var stats = service.GetProfileStats(active, livePrimary);
            statsLabel.Text = $"{active.DisplayName}:  {stats.Item1} giveaways  ·  {stats.Item2} quizzes  ·  {stats.Item3} joined";

            string ip = WirelessSyncService.LocalIpv4Addresses().FirstOrDefault() ?? "127.0.0.1";
            if (service.IsListening)
            {
                serverStatusLabel.Text = $"Wi-Fi Server Online: http://{ip}:{WirelessSyncService.DefaultPort}";
                serverStatusLabel.ForeColor = Ui.Lime;
            }
            else
            {
                // When the service is not listening, the status turns gold and shows the last
                // listen error in brackets if there is one.
                serverStatusLabel.Text = "Wi-Fi Server Offline" + (string.IsNullOrEmpty(service.LastListenError) ? "" : " (" + service.LastListenError + ")");
                serverStatusLabel.ForeColor = Ui.Gold;
            }
            lastSyncLabel.Text = "Last sync: " + service.LastSyncSummary;
            // The QR is redrawn last so it reflects the profile and state that were just read.
            RefreshQr();
        }

        /// <summary>
        /// Builds either the download URL or the JSON sync payload, renders it as a 178-pixel
        /// bitmap in dark-on-white, and updates the hint, URL and button captions to match the
        /// mode.
        /// </summary>
        private void RefreshQr()
        {
            try
            {
                string payload = showingApkQr ? service.BuildApkDownloadUrl() : service.BuildQrPayloadJson();
                Image old = qrPicture.Image;
                // The new bitmap is assigned before the old one is disposed, so the picture box
                // never holds a disposed image. If rendering throws, the previous image stays in
                // place.
                qrPicture.Image = QrEncoder.RenderBitmap(payload, 178, Color.FromArgb(18, 16, 38), Color.White);
                if (old != null) old.Dispose();

                string ip = WirelessSyncService.LocalIpv4Addresses().FirstOrDefault() ?? "127.0.0.1";
                if (showingApkQr)
                {
                    qrHintLabel.Text = "Phone Camera: Install Mobile v2.5.0\nSame package, preserves existing data";
                    urlLabel.Text = service.BuildApkDownloadUrl() + "\n(click to copy)";
                    qrModeBtn.Text = "Sync QR";
                }
                else
                {
                    // The sync hint names the active profile and its ID, so the user can see which
                    // profile the phone will pair with.
                    qrHintLabel.Text = $"Mobile: SYNC → Scan QR Code\n{service.ActiveProfile.DisplayName} ({service.ActiveProfile.UserId})";
                    urlLabel.Text = $"http://{ip}:{WirelessSyncService.DefaultPort}\n(click to copy LAN URL)";
                    qrModeBtn.Text = "Get App QR";
                }
            }
            catch (Exception ex)
            {
                AppendSyncLog("QR render error: " + ex.Message);
            }
        }

        /// <summary>
        /// A canceled dialog returns null; null, empty and whitespace-only names are all ignored.
        /// Other names are passed on exactly as typed, without trimming.
        /// </summary>
        private void PromptNewUser()
        {
            string name = AskInput("New Sync User", "Enter a display name for the isolated User ID:", "");
            if (!string.IsNullOrWhiteSpace(name)) service.CreateProfile(name);
        }

        /// <summary>
        /// The box is pre-filled with the current name, so pressing OK without editing renames the
        /// profile to the same name.
        /// </summary>
        private void PromptRenameUser()
        {
            string name = AskInput("Rename User", "Enter display name:", service.ActiveProfile.DisplayName);
            if (!string.IsNullOrWhiteSpace(name)) service.RenameActiveProfile(name);
        }

        private void PromptImportGiveawayList()
        {
            // The dialog is disposed after use; a canceled pick does nothing, and an exception
            // from the service is shown as a warning instead of crashing the tab.
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Import Giveaway List";
                ofd.Filter = "Giveaway List (*.json)|*.json|All Files (*.*)|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        service.ImportGiveawayList(ofd.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        private void PromptExportGiveawayList()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Export Giveaway List";
                sfd.FileName = "giveaway-list.json";
                sfd.Filter = "Giveaway List (*.json)|*.json";
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // The live primary data is fetched only after the user confirms a path, so
                        // the export uses the state at that moment.
                        AppData livePrimary = getLivePrimary != null ? getLivePrimary() : null;
                        service.ExportGiveawayList(sfd.FileName, livePrimary);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Shows a small modal box with a prompt, a text field and an OK button. It returns the
        /// typed text when the result is OK, and null when the window is closed any other way.
        /// </summary>
        private string AskInput(string title, string prompt, string initial = "")
        {
            using (ThemedForm form = new ThemedForm())
            {
                form.Text = title;
                form.ClientSize = new Size(360, 148);
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.BackColor = Ui.Surface;
                form.ForeColor = Ui.Text;

                Label lbl = new Label { Text = prompt, Location = new Point(16, 16), Size = new Size(328, 22), ForeColor = Ui.TextSoft };
                TextBox txt = new TextBox { Text = initial, Location = new Point(16, 46), Size = new Size(328, 26), BackColor = Ui.Surface2, ForeColor = Ui.Text, BorderStyle = BorderStyle.FixedSingle };
                UiButton ok = UiButton.Create("OK", UiButtonKind.Primary, 96);
                ok.Location = new Point(248, 92);
                // Giving OK a DialogResult closes the form when it is clicked, and AcceptButton
                // makes Enter do the same.
                ok.DialogResult = DialogResult.OK;
                
                form.Controls.AddRange(new Control[] { lbl, txt, ok });
                form.AcceptButton = ok;
                // The text is read before the using block disposes the form, which is why the
                // return happens inside it.
                return form.ShowDialog(this) == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>
        /// Must run on the UI thread; event handlers reach it through BeginInvoke.
        /// </summary>
        private void AppendSyncLog(string line)
        {
            // Once the log passes 24000 characters it is cleared completely, not trimmed, so older
            // lines disappear all at once before the new line is added.
            if (syncLogBox.TextLength > 24000) syncLogBox.Clear();
            syncLogBox.AppendText(line + Environment.NewLine);
        }
    }
}
