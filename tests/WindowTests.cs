/*
 * UI tests that drive the main window as a user would: they click buttons, answer modal dialogs,
 * resize the form, and read labels, stat cards, the log box and the files the app writes. Start,
 * which the phone scan test also uses, shows the window and waits until the sync panel reports the
 * server. A dialog is answered by queuing a handler with Answer or TestEnv.OnDialog before the
 * click that opens it, since that click does not return until the dialog closes. Helpers such as
 * Setting read what the app saved to disk rather than its in-memory state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SkinClubGiveawayDesktop;
using Xunit;

public class WindowTests
{
    const string Alpha = "https://alpha.example/g/150326";

    // The main window as Program.Main runs it, once shown and its sync panel filled in.
    internal static MainForm Start()
    {
        MainForm form = new MainForm();
        form.Show();
        // Waits for both the server status label and the port in the log, because the sync panel
        // fills in after Show while messages are pumped.
        TestEnv.Pump(() => StatusLine(form).StartsWith("Wi-Fi Server") && TestEnv.Log(form).Contains("47821"));
        return form;
    }

    /// <summary>
    /// Returns an empty string while no such label exists, so Pump can poll before the panel is
    /// built.
    /// </summary>
    static string StatusLine(Control form) { Label l = TestEnv.Find<Label>(form, x => x.Text.StartsWith("Wi-Fi Server")); return l != null ? l.Text : ""; }

    static string StatsLine(Control form) { return TestEnv.Find<Label>(form, x => x.Text.Contains(" giveaways  ·  ")).Text; }

    /// <summary>
    /// Single means exactly one card may carry the title.
    /// </summary>
    static string Card(Control form, string title) { return form.Controls.OfType<StatCard>().Single(c => c.Title == title).Value; }

    static string Setting(string key) { return (string)TestEnv.Parse(File.ReadAllText(WirelessSyncService.ProfilesFile))[key]; }

    /// <summary>
    /// Labels have no PerformClick, so the protected OnClick is invoked by reflection, which runs
    /// the Click handlers as a mouse click would.
    /// </summary>
    static void Click(Control control) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty }); }

    // Answers the next modal window: the input box with `text`, a file dialog with `path`.
    static void Answer(string text, Action afterwards = null)
    {
        // afterwards runs before the confirm click, so it can queue a handler for a second dialog
        // that this click opens, as the import test does.
        TestEnv.OnDialog(d =>
        {
            if (afterwards != null) afterwards();
            // Only an editable ComboBox of exactly that type is taken, not a subclass; failing
            // that, the first TextBox receives the text.
            ComboBox name = TestEnv.Find<ComboBox>(d, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
            (name != null ? (Control)name : TestEnv.Find<TextBox>(d)).Text = text;
            // The confirm button may read OK, Open or Save, depending on the dialog.
            TestEnv.Find<Button>(d, b => b.Text == "OK" || b.Text == "Open" || b.Text == "Save").PerformClick();
        });
    }

    static bool SameImage(Image a, Bitmap b)
    {
        Bitmap x = (Bitmap)a;
        // Samples every third pixel across b's size, then compares the sizes last.
        for (int y = 0; y < b.Height; y += 3)
            for (int i = 0; i < b.Width; i += 3)
                if (x.GetPixel(i, y) != b.GetPixel(i, y)) return false;
        return x.Size == b.Size;
    }

    [Fact]
    public void StartShowsTheWindowWithRepairedSavedData()
    {
        string dir = TestEnv.NewDataDir();
        // The first saved item has values that Start replaces with "-" and saves; the second has a
        // Url of another shape, which still counts as a giveaway.
        File.WriteAllText(Path.Combine(dir, "data.json"),
            "{\"Items\":[{\"Url\":\"https://beta.example/g/100426\",\"Status\":\"active\",\"PromoCode\":\"BAD-100426\",\"MinimumDeposit\":\"$5\",\"Joined\":true}," +
            "{\"Url\":\"https://gamma.example/x\",\"Status\":\"active\"}],\"Quizzes\":[{\"Url\":\"https://q.example/1\"}]}");
        using (MainForm form = Start())
        {
            Assert.NotNull(form.Backdrop);
            Assert.NotNull(TestEnv.Find<BrandMark>(form));
            Assert.NotNull(TestEnv.Find<BrandTitle>(form));
            Assert.NotNull(TestEnv.Find<QrSyncTabView>(form));
            Assert.Contains("v2.5.0", form.Text);
            Assert.Equal(new[] { "2", "1", "1" }, new[] { Card(form, "Giveaways"), Card(form, "Joined"), Card(form, "Quizzes") });
            AppData saved = DataStore.Load();
            Assert.Equal("-", saved.Items[0].PromoCode);
            Assert.Equal("-", saved.Items[0].MinimumDeposit);
        }
    }

    [Fact]
    public void StartSavesNothingWhenTheDataNeedsNoRepair()
    {
        string dir = TestEnv.NewDataDir();
        // Written by hand and compared byte for byte: only the constructor runs, and a re-save
        // writing every field would produce a different file.
        string clean = "{\"Items\":[{\"Url\":\"" + Alpha + "\",\"PromoCode\":\"LP-A-150326\"}]}";
        File.WriteAllText(Path.Combine(dir, "data.json"), clean);
        using (MainForm form = new MainForm())
            Assert.Equal(clean, File.ReadAllText(Path.Combine(dir, "data.json")));
    }

    class DraggedForm : ThemedForm
    {
        /// <summary>
        /// Exposes the protected resize-begin and resize-end hooks, so the test can act like a user
        /// dragging the border.
        /// </summary>
        public void Drag(bool start) { if (start) OnResizeBegin(EventArgs.Empty); else OnResizeEnd(EventArgs.Empty); }
    }

    [Fact]
    public void ResizeRendersAtOnceWhenOutgrownElseAfterAPauseAndLayoutCatchesUpDuringADrag()
    {
        TestEnv.NewDataDir();
        using (DraggedForm form = new DraggedForm { ClientSize = new Size(400, 300) })
        {
            Panel child = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(child);
            form.Show();
            TestEnv.Pump(() => form.Backdrop != null);
            int version = form.BackdropVersion;
            Size canvas = form.Backdrop.Size;

            // Trace: growing within the current canvas leaves the backdrop version unchanged at
            // first, and the backdrop renders once resizing has paused for at least 240 ms.
            form.ClientSize = new Size(500, 350);
            Assert.Equal(version, form.BackdropVersion);
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            TestEnv.Pump(() => form.BackdropVersion == version + 1);
            Assert.True(watch.ElapsedMilliseconds >= 240);

            // Growing 40 px past the canvas width renders at once, bumping the version without any
            // pump, and the new canvas is at least that wide.
            form.ClientSize = new Size(canvas.Width + 40, 360);
            Assert.Equal(version + 2, form.BackdropVersion);
            Assert.True(form.Backdrop.Width >= canvas.Width + 40);

            // During a drag, the docked child is not laid out immediately; it reaches the new
            // width after at least 100 ms.
            form.Drag(true);
            form.ClientSize = new Size(600, 420);
            Assert.NotEqual(600, child.Width);
            watch.Restart();
            TestEnv.Pump(() => child.Width == 600);
            Assert.True(watch.ElapsedMilliseconds >= 100);
            form.Drag(false);
        }
    }

    [Fact]
    public void ResizeKeepsTheThreeStatCardsWholeAcrossTheHeader()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
            foreach (Size size in new[] { new Size(1000, 720), new Size(1390, 890) })
            {
                form.ClientSize = size;
                // Layout rule: 20 px margins and 12 px gaps, so each card is (width - 64) / 3
                // wide. At 1000 px that is 312, and 20 + 3 × 312 + 2 × 12 = 980, the inner edge of
                // the right margin.
                TestEnv.Pump(() => form.Controls.OfType<StatCard>().Max(c => c.Right) == size.Width - 20);
                StatCard[] cards = form.Controls.OfType<StatCard>().OrderBy(c => c.Left).ToArray();
                Assert.Equal(20, cards[0].Left);
                Assert.All(cards, c => Assert.Equal((size.Width - 64) / 3, c.Width));
                Assert.Equal(cards[1].Left - 12, cards[0].Right);
            }
    }

    [Fact]
    public void ServerStatusIsOnlineOnThePortOrOfflineWithTheError()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
        {
            Assert.Matches(@"^Wi-Fi Server Online: http://[\d.]+:47821$", StatusLine(form));
            Assert.Contains("\"app\":\"SkinClubPCSync\"", TestEnv.Http("GET", "/ping").Item2);
            // A second window cannot listen on the port the first one holds, so its status shows
            // Offline with the error in parentheses.
            using (MainForm second = Start())
                Assert.Matches(@"^Wi-Fi Server Offline \(.+\)$", StatusLine(second));
        }
    }

    [Fact]
    public void SyncFromThePrimaryUsersPhoneUpdatesTheLiveListCardsAndSavedData()
    {
        string dir = TestEnv.NewDataDir();
        DataStore.Save(new AppData { Items = { new GiveawayItem { Url = "https://old.example/g/010326", Status = "active" } } });
        using (MainForm form = Start())
        {
            string user = Setting("ActiveUserId");
            string body = TestEnv.Json(new { UserId = user, AppData = new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active", Joined = true, JoinedAt = "2026-03-15T00:00:00Z" } } } });
            // The merge runs on this (the UI) thread, so the request goes from another one.
            Tuple<int, string> reply = null;
            string token = Setting("PairToken");
            new System.Threading.Thread(() => reply = TestEnv.Http("POST", "/sync", body, token)).Start();
            TestEnv.Pump(() => reply != null);
            Assert.Equal(200, reply.Item1);
            // The reply's list holds the saved item plus the phone's, and a backup of data.json is
            // written under backups.
            Assert.Equal(2, TestEnv.Items(reply.Item2).Count);
            TestEnv.Pump(() => StatsLine(form).Contains("2 giveaways  ·  0 quizzes  ·  1 joined"));
            Assert.Equal(new[] { "2", "1" }, new[] { Card(form, "Giveaways"), Card(form, "Joined") });
            Assert.Equal(2, DataStore.Load().Items.Count);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "backups"), "data.json.sync-*.bak"));
        }
    }

    [Fact]
    public void QrPanelShowsThePairingPayloadOrTheDownloadLinkAndCopiesTheUrl()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
        using (WirelessSyncService sameData = new WirelessSyncService())
        {
            PictureBox qr = TestEnv.Find<PictureBox>(form);
            // sameData reads the same profiles file as the window's service, so its payload and QR
            // match what the window drew.
            var payload = TestEnv.Parse(sameData.BuildQrPayloadJson());
            Assert.Equal(new object[] { Setting("ActiveUserId"), Setting("DeviceId"), Setting("PairToken") }, new[] { payload["userId"], payload["deviceId"], payload["token"] });
            Assert.All((object[])payload["urls"], u => Assert.EndsWith(":47821", (string)u));
            Color dark = Color.FromArgb(18, 16, 38);
            // The reference image is rendered at 178 px in the panel's colours; SameImage compares
            // a grid of sampled pixels.
            using (Bitmap expected = QrEncoder.RenderBitmap(sameData.BuildQrPayloadJson(), 178, dark, Color.White))
                Assert.True(SameImage(qr.Image, expected));

            // Get App QR switches the panel to the APK download link; clicking the URL label
            // copies the link and logs the copy.
            TestEnv.Button(form, "Get App QR").PerformClick();
            string link = sameData.BuildApkDownloadUrl();
            using (Bitmap expected = QrEncoder.RenderBitmap(link, 178, dark, Color.White))
                Assert.True(SameImage(qr.Image, expected));
            Label url = TestEnv.Find<Label>(form, l => l.Text.StartsWith(link));
            Click(url);
            Assert.Contains("Copied URL: " + link, TestEnv.Log(form));

            // Switching back to Sync QR leaves the mode buttons in place and returns the URL label
            // to its copy hint.
            TestEnv.Button(form, "Sync QR").PerformClick();
            Assert.NotNull(TestEnv.Button(form, "Get App QR"));
            Assert.Contains("(click to copy LAN URL)", url.Text);
        }
    }

    [Fact]
    public void NewSecretRotatesTheTokenAndRedrawsTheQr()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
        {
            string token = Setting("PairToken");
            Image before = TestEnv.Find<PictureBox>(form).Image;
            TestEnv.Button(form, "New Secret").PerformClick();
            // The new token is already saved when the click returns; only the QR redraw has to be
            // waited for.
            Assert.NotEqual(token, Setting("PairToken"));
            TestEnv.Pump(() => TestEnv.Find<PictureBox>(form).Image != before && TestEnv.Log(form).Contains("Generated a new QR pairing secret."));
        }
    }

    [Fact]
    public void ProfilesAreCreatedSwitchedRenamedAndTheirIdCopied()
    {
        TestEnv.NewDataDir();
        DataStore.Save(new AppData { Items = { new GiveawayItem { Url = Alpha } } });
        using (MainForm form = Start())
        {
            string primary = Setting("ActiveUserId");
            // A blank name creates no profile: after this click and the next, the picker holds
            // just the primary user and Sam, and the new profile becomes active and selected.
            Answer("   ");
            TestEnv.Button(form, "+ New User").PerformClick();
            Answer("Sam");
            TestEnv.Button(form, "+ New User").PerformClick();
            UiPicker picker = TestEnv.Find<UiPicker>(form);
            TestEnv.Pump(() => picker.Items.Count == 2 && StatsLine(form) == "Sam:  0 giveaways  ·  0 quizzes  ·  0 joined");
            Assert.Equal(1, picker.SelectedIndex);
            Assert.NotEqual(primary, Setting("ActiveUserId"));

            // Changing the selection saves the active user at once, with no pump, and the stats
            // then show the primary user's one item.
            picker.SelectedIndex = 0;
            Assert.Equal(primary, Setting("ActiveUserId"));
            TestEnv.Pump(() => StatsLine(form).EndsWith(":  1 giveaways  ·  0 quizzes  ·  0 joined"));

            Answer("Main desk");
            TestEnv.Button(form, "Rename").PerformClick();
            // The primary profile is listed with a [Main PC] suffix after its name.
            TestEnv.Pump(() => (string)picker.Items[0] == "Main desk [Main PC]");
            Click(TestEnv.Find<Label>(form, l => l.Text.StartsWith("ID: ")));
            Assert.Contains("Copied User ID: " + primary, TestEnv.Log(form));
        }
    }

    [Fact]
    public void InputDialogIsAThemedFixedBoxAndClosingItChangesNothing()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
        {
            string name = null;
            // Closing without OK must leave the saved name equal to the text the box opened with.
            TestEnv.OnDialog(d =>
            {
                Assert.IsAssignableFrom<ThemedForm>(d);
                Assert.Equal(FormBorderStyle.FixedDialog, d.FormBorderStyle);
                name = TestEnv.Find<TextBox>(d).Text;
                TestEnv.Find<TextBox>(d).Text = "Changed";
                d.Close();
            });
            TestEnv.Button(form, "Rename").PerformClick();
            var profile = (System.Collections.Generic.Dictionary<string, object>)((object[])TestEnv.Parse(File.ReadAllText(WirelessSyncService.ProfilesFile))["Profiles"])[0];
            Assert.Equal(profile["DisplayName"], name);
        }
    }

    [Fact]
    public void AllowFirewallAddsOneRuleThroughCmdOrLogsTheFailure()
    {
        string dir = TestEnv.NewDataDir();
        string path = Environment.GetEnvironmentVariable("PATH");
        // The repository's stubs folder is put first on PATH, so the command the app runs is the
        // one found there, which writes the rules file read below, beside the data folder.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        using (MainForm form = Start())
        {
            try
            {
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
                TestEnv.Button(form, "Allow Firewall").PerformClick();
                // Two clicks but a single matching rule line: asking again does not add a second
                // rule.
                TestEnv.Button(form, "Allow Firewall").PerformClick();
                Assert.Contains("Windows Firewall rule allowed on port 47821", TestEnv.Log(form));
                string[] rules = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(dir), "stub-firewall", "rules.txt"));
                Assert.Single(rules, r => r.Contains("localport=47821") && r.Contains("dir=in action=allow protocol=TCP"));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // With PATH pointing nowhere, the command cannot start, and the failure is logged
            // rather than thrown.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try { TestEnv.Button(form, "Allow Firewall").PerformClick(); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Contains("Firewall permission canceled/failed: ", TestEnv.Log(form));
        }
    }

    [Fact]
    public void ImportListMergesAFileIntoTheActiveListAndRefusesOneWithoutItems()
    {
        string dir = TestEnv.NewDataDir();
        string list = Path.Combine(dir, "list.json"), bad = Path.Combine(dir, "bad.json");
        File.WriteAllText(list, TestEnv.Json(new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active" } } }));
        File.WriteAllText(bad, "{\"Quizzes\":[]}");
        using (MainForm form = Start())
        {
            // The file dialog gets the list's path; the file is merged into the active list, which
            // is then saved.
            Answer(list);
            TestEnv.Button(form, "Import List").PerformClick();
            Assert.Equal("1", Card(form, "Giveaways"));
            Assert.Equal(Alpha, DataStore.Load().Items.Single().Url);

            string warning = null;
            // The warning box opens from inside the file dialog's OK click, so its handler is
            // queued in afterwards, once the file dialog is already open. The refused file lacks
            // Items, and the list keeps its single item.
            Answer(bad, () => TestEnv.OnDialog(box => { warning = box.Text; box.Close(); }));
            TestEnv.Button(form, "Import List").PerformClick();
            Assert.Equal("Import failed", warning);
            Assert.Single(DataStore.Load().Items);
        }
    }

    [Fact]
    public void ExportListWritesTheActiveList()
    {
        string dir = TestEnv.NewDataDir();
        DataStore.Save(new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active" } } });
        string file = Path.Combine(dir, "exported.json");
        using (MainForm form = Start())
        {
            Answer(file);
            TestEnv.Button(form, "Export List").PerformClick();
            // The exported file is a bare AppData, so it is wrapped for TestEnv.Items to read.
            Assert.Equal(new[] { Alpha }, TestEnv.Items("{\"AppData\":" + File.ReadAllText(file) + "}").Keys);
        }
    }

    [Fact]
    public void UsbBoxDecidesWhetherLoopbackSyncNeedsTheToken()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
        {
            string body = TestEnv.Json(new { UserId = "SCU-USB", AppData = new AppData() });
            CheckBox usb = TestEnv.Find<CheckBox>(form);
            // Unchecked by default; each toggle takes effect on the very next tokenless loopback
            // request.
            Assert.False(usb.Checked);
            Assert.Equal(403, TestEnv.Http("POST", "/sync", body).Item1);
            usb.Checked = true;
            Assert.Equal(200, TestEnv.Http("POST", "/sync", body).Item1);
            usb.Checked = false;
            Assert.Equal(403, TestEnv.Http("POST", "/sync", body).Item1);
        }
    }

    [Fact]
    public void SyncLogShowsServiceEventsAndIsClearedPast24000Characters()
    {
        TestEnv.NewDataDir();
        using (MainForm form = Start())
        {
            Assert.Contains("Wireless QR Sync listening on 0.0.0.0:47821", TestEnv.Log(form));
            // Each of the 25 names is over 1000 characters, so their log lines together pass
            // 24000. The oldest entries, from startup and the first profiles, are gone, while the
            // last one remains.
            for (int i = 0; i < 25; i++)
            {
                Answer(i.ToString("D2") + new string('x', 1000));
                TestEnv.Button(form, "+ New User").PerformClick();
            }
            TestEnv.Pump(() => TestEnv.Log(form).Contains("Created user profile: 24x"));
            Assert.DoesNotContain("Wireless Sync integrated", TestEnv.Log(form));
            Assert.DoesNotContain("Created user profile: 00x", TestEnv.Log(form));
        }
    }

    [Fact]
    public void PendingPhoneSyncIsMergedAtStartAndRemoved()
    {
        string dir = TestEnv.NewDataDir();
        // A pending phone sync left in the data folder is merged into the list at start and then
        // deleted, and the merge is logged.
        string pending = Path.Combine(dir, "pending-mobile-sync.json");
        File.WriteAllText(pending, TestEnv.Json(new { AppData = new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active" } } } }));
        using (MainForm form = Start())
        {
            Assert.False(File.Exists(pending));
            Assert.Equal("1", Card(form, "Giveaways"));
            Assert.Equal(Alpha, DataStore.Load().Items.Single().Url);
            Assert.Contains("Pending Queue Merge", TestEnv.Log(form));
        }
    }
}
