/*
 * Tests the sync service without its window: the HTTP routes on loopback, the token rules for
 * /sync and the field-by-field merge behind ProcessSyncPayload. Each test first points the data
 * folder at a new directory and then builds a WirelessSyncService, which works from the profiles
 * file there. Merge tests go through MergeForUser, which writes a second user's saved list and
 * joined-edit state to disk and merges a phone payload into them. The returned JSON is then read
 * back by Url to check which side each field came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkinClubGiveawayDesktop;
using Xunit;

public class SyncServerTests
{
    const string Alpha = "https://alpha.example/g/150326";
    const string Beta = "https://beta.example/g/160326";
    const string Delta = "https://delta.example/g/180326";

    /// <summary>
    /// Body of a phone sync request; JoinedEdits falls back to an empty object, so the key is
    /// always present.
    /// </summary>
    static string Payload(string userId, object data, object edits = null)
    {
        return TestEnv.Json(new { UserId = userId, UserName = "Phone user", DeviceId = "PHONE-1", AppData = data, JoinedEdits = edits ?? new { } });
    }

    // Saves a PC-side list and joined edits for a second user, then merges a phone payload into it.
    static string MergeForUser(WirelessSyncService service, AppData pc, object phone, object pcEdits = null, object phoneEdits = null)
    {
        // Uses the per-user layout under UsersDir that the /sync test also finds for its user:
        // data.json holds the list and sync-state.json the joined edits. Both files are rewritten
        // on every call, so one test can merge against the same PC side twice.
        string userDir = Path.Combine(WirelessSyncService.UsersDir, "SCU-OTHER");
        Directory.CreateDirectory(userDir);
        File.WriteAllText(Path.Combine(userDir, "data.json"), TestEnv.Json(pc));
        File.WriteAllText(Path.Combine(userDir, "sync-state.json"), TestEnv.Json(new { UserId = "SCU-OTHER", JoinedEdits = pcEdits ?? new { } }));
        return service.ProcessSyncPayload("SCU-OTHER", "Other", TestEnv.Parse(Payload("SCU-OTHER", phone, phoneEdits)), "Test Sync", false);
    }

    [Fact]
    public void PingReportsTheActiveUserAndVersion()
    {
        TestEnv.NewDataDir();
        using (WirelessSyncService service = new WirelessSyncService())
        {
            // StartServer listens on the fixed default port that TestEnv.Http connects to; the
            // using block disposes the service before the next test starts another.
            service.StartServer();
            Tuple<int, string> reply = TestEnv.Http("GET", "/ping");
            Dictionary<string, object> ping = TestEnv.Parse(reply.Item2);
            Assert.Equal(200, reply.Item1);
            Assert.Equal("SkinClubPCSync", ping["app"]);
            Assert.Equal(service.ActiveProfile.UserId, ping["userId"]);
            Assert.Equal(service.ActiveProfile.DisplayName, ping["userName"]);
            Assert.Equal(service.Config.DeviceId, ping["deviceId"]);
            Assert.Equal("2.5.0", ping["version"]);
        }
    }

    [Fact]
    public void DownloadPageAndApkFollowTheApkBesideTheExe()
    {
        TestEnv.NewDataDir();
        // The APK is looked for in the test's base directory. The finally removes it, so later
        // runs start from the missing case again.
        string apk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SkinClubGWFinder-Mobile.apk");
        using (WirelessSyncService service = new WirelessSyncService())
        {
            service.StartServer();
            try
            {
                // Without the file, the page still answers and names the missing APK, while the
                // APK route gives 404.
                Assert.Contains("APK File Not Found", TestEnv.Http("GET", "/download").Item2);
                Assert.Equal(404, TestEnv.Http("GET", "/app.apk").Item1);
                File.WriteAllText(apk, "apk-bytes");
                Assert.Contains("href=\"/app.apk\"", TestEnv.Http("GET", "/download").Item2);
                Tuple<int, string> download = TestEnv.Http("GET", "/app.apk");
                Assert.Equal(200, download.Item1);
                Assert.Equal("apk-bytes", download.Item2);
            }
            finally { File.Delete(apk); }
        }
    }

    [Fact]
    public void SyncNeedsTheTokenUnlessFromLoopbackWithUsbAllowed()
    {
        TestEnv.NewDataDir();
        using (WirelessSyncService service = new WirelessSyncService())
        {
            service.StartServer();
            string body = Payload("SCU-PHONE", new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active" } } });
            // With this off, a loopback request without a token is refused like any other.
            service.AllowLegacyFirstMigration = false;
            Tuple<int, string> none = TestEnv.Http("POST", "/sync", body);
            Assert.Equal(403, none.Item1);
            Assert.Contains("QR pairing required", none.Item2);
            Tuple<int, string> wrong = TestEnv.Http("POST", "/sync", body, "TK-WRONG");
            Assert.Equal(403, wrong.Item1);
            Assert.Contains("Invalid QR pairing token", wrong.Item2);
            Assert.False(Directory.Exists(WirelessSyncService.UsersDir));

            // With the right token the sync goes through. It reports +1 new because this user had
            // no list, the merged item is saved under the user's folder, and one backup of the
            // incoming payload is written.
            Tuple<int, string> paired = TestEnv.Http("POST", "/sync", body, service.Config.PairToken);
            Assert.Equal(200, paired.Item1);
            Assert.Contains("QR Wi-Fi Sync (Phone user): +1 new", paired.Item2);
            Assert.Equal("active", TestEnv.Items(paired.Item2)[Alpha]["Status"]);
            string saved = File.ReadAllText(Path.Combine(WirelessSyncService.UsersDir, "SCU-PHONE", "data.json"));
            Assert.Contains(Alpha, saved);
            Assert.Single(Directory.GetFiles(WirelessSyncService.BackupDir, "mobile-incoming-SCU-PHONE-*.json"));

            // Turning the flag on lets the same tokenless loopback request through, labelled USB
            // Sync. It reports +0 new because the item is already stored, and a backup of the
            // user's data.json is written.
            service.AllowLegacyFirstMigration = true;
            Tuple<int, string> usb = TestEnv.Http("POST", "/sync", body);
            Assert.Equal(200, usb.Item1);
            Assert.Contains("USB Sync (Phone user): +0 new", usb.Item2);
            Assert.NotEmpty(Directory.GetFiles(WirelessSyncService.BackupDir, "data.json-SCU-PHONE.sync-*.bak"));

            Assert.Equal(404, TestEnv.Http("GET", "/nothing-here").Item1);
        }
    }

    [Fact]
    public void MergeTakesTheNewerCheckAndFillsEmptyFieldsFromTheOtherSide()
    {
        TestEnv.NewDataDir();
        using (WirelessSyncService service = new WirelessSyncService())
        {
            // PC side of the merge: Alpha was checked earlier than on the phone, while Beta and
            // Delta were checked later.
            AppData pc = new AppData { Items = {
                new GiveawayItem { Url = Alpha, Creator = "alpha", Status = "active", Ticket = "T-PC", PrizePool = "$10", LastChecked = "2026-01-01T00:00:00Z" },
                new GiveawayItem { Url = Beta, Creator = "beta", Status = "active", Ticket = "T-PC", LastChecked = "2026-03-01T00:00:00Z" },
                new GiveawayItem { Url = Delta, Creator = "delta", Status = "active", LastChecked = "2026-03-01T00:00:00Z" } } };
            // The phone's Delta item carries only some of the fields.
            object phone = new { Items = new object[] {
                new GiveawayItem { Url = Alpha + "/", Status = "active", PrizePool = "$99", LastChecked = "2026-02-01T00:00:00Z" },
                new GiveawayItem { Url = Beta, Status = "active", Ticket = "T-PHONE", LastChecked = "2026-02-01T00:00:00Z" },
                new GiveawayItem { Url = "https://new.example/g/010426", Status = "active" },
                new { Url = Delta, Ticket = "T-PHONE", Joined = true } } };
            // Trace: the phone's Alpha ends in a slash but still pairs with the PC's Alpha, so
            // four items result, not five, and Alpha is keyed by the phone's form of the Url.
            // Alpha's newer check is on the phone, which brings PrizePool $99, while Ticket and
            // Creator, empty on the phone, come from the PC. Beta's newer check is the PC's, so
            // T-PC stays. Delta's phone item has no check time, yet its Ticket and Joined still
            // fill the PC's empty fields.
            string result = MergeForUser(service, pc, phone);
            Dictionary<string, Dictionary<string, object>> items = TestEnv.Items(result);
            Assert.Equal(4, items.Count);
            Dictionary<string, object> alpha = items[Alpha + "/"];
            Assert.Equal("$99", alpha["PrizePool"]);
            Assert.Equal("T-PC", alpha["Ticket"]);
            Assert.Equal("alpha", alpha["Creator"]);
            Assert.Equal("T-PC", items[Beta]["Ticket"]);
            Assert.Equal("T-PHONE", items[Delta]["Ticket"]);
            Assert.True((bool)items[Delta]["Joined"]);
            Assert.Contains("+1 new, 2 updated", result);
        }
    }

    [Fact]
    public void MergeTakesTheLatestJoinedEditAndElseEitherSidesJoin()
    {
        TestEnv.NewDataDir();
        using (WirelessSyncService service = new WirelessSyncService())
        {
            const string Gamma = "https://gamma.example/g/170326";
            AppData pc = new AppData { Items = {
                new GiveawayItem { Url = Alpha, Status = "active", Joined = true, JoinedAt = "2026-03-01T00:00:00Z" },
                new GiveawayItem { Url = Beta, Status = "active" },
                new GiveawayItem { Url = Gamma, Status = "active" } } };
            AppData phone = new AppData { Items = {
                new GiveawayItem { Url = Alpha, Status = "active", Joined = true, JoinedAt = "2026-03-01T00:00:00Z" },
                new GiveawayItem { Url = Beta, Status = "active" },
                new GiveawayItem { Url = Gamma, Status = "active", Joined = true, JoinedAt = "2026-03-02T00:00:00Z" } } };
            // GiveawayKey turns a Url into the key that JoinedEdits is indexed by.
            string key = WirelessSyncService.GiveawayKey(Alpha), betaKey = WirelessSyncService.GiveawayKey(Beta);
            var pcEdits = new Dictionary<string, object> {
                { key, new { Joined = true, UpdatedAt = "2026-03-01T00:00:00Z" } },
                { betaKey, new { Joined = true, UpdatedAt = "2026-03-05T00:00:00Z" } } };
            var phoneEdits = new Dictionary<string, object> {
                { key, new { Joined = false, UpdatedAt = "2026-03-04T00:00:00Z" } },
                { betaKey, new { Joined = false, UpdatedAt = "2026-03-03T00:00:00Z" } } };
            // Trace: Alpha is joined on both sides, but the phone's edit to not joined is newer
            // than the PC's edit, so it wins and JoinedAt is cleared. Beta is joined on neither
            // side, and the PC's newer edit to joined wins. Gamma has no edits, so the phone's
            // join and its JoinedAt are kept. The merged JoinedEdits holds the newer edit for each
            // key.
            string result = MergeForUser(service, pc, phone, pcEdits, phoneEdits);
            Dictionary<string, Dictionary<string, object>> items = TestEnv.Items(result);
            Assert.False((bool)items[Alpha]["Joined"]);
            Assert.Null(items[Alpha]["JoinedAt"]);
            Assert.True((bool)items[Beta]["Joined"]);
            Assert.True((bool)items[Gamma]["Joined"]);
            Assert.Equal("2026-03-02T00:00:00Z", items[Gamma]["JoinedAt"]);
            var edits = (Dictionary<string, object>)TestEnv.Parse(result)["JoinedEdits"];
            Assert.Equal("2026-03-04T00:00:00Z", ((Dictionary<string, object>)edits[key])["UpdatedAt"]);
            Assert.Equal("2026-03-05T00:00:00Z", ((Dictionary<string, object>)edits[betaKey])["UpdatedAt"]);
        }
    }

    [Fact]
    public void MergeGuardsStatusAndTakesTheLatestWinResult()
    {
        TestEnv.NewDataDir();
        using (WirelessSyncService service = new WirelessSyncService())
        {
            // Every PC item here has the newer LastChecked, so each outcome below comes from the
            // status and win rules, not from which check is newer.
            const string Unknown = "https://u.example/g/010326", Ended = "https://e.example/g/020326", Future = "https://f.example/g/030326";
            const string Won = "https://w.example/g/040326", Stale = "https://s.example/g/050326";
            // Built from the local clock, so this deadline stays three days ahead whenever the
            // test runs.
            string later = DateTime.Now.AddDays(3).ToString("yyyy-MM-dd");
            const string Pc = "2026-03-10T00:00:00Z", Old = "2026-03-01T00:00:00Z";
            AppData pc = new AppData { Items = {
                new GiveawayItem { Url = Unknown, Status = "unknown", LastChecked = Pc },
                new GiveawayItem { Url = Ended, Status = "active", Deadline = "2026-01-01", LastChecked = Pc },
                new GiveawayItem { Url = Future, Status = "active", Deadline = later, LastChecked = Pc },
                new GiveawayItem { Url = Won, Status = "ended", ResultsCheckedAt = Old, LastChecked = Pc },
                new GiveawayItem { Url = Stale, Status = "ended", WonPrize = "Knife", ResultsCheckedAt = Pc, LastChecked = Pc } } };
            AppData phone = new AppData { Items = {
                new GiveawayItem { Url = Unknown, Status = "active", LastChecked = Old },
                new GiveawayItem { Url = Ended, Status = "ended", Deadline = "2026-02-02", HistorySince = Old, LastChecked = Old },
                new GiveawayItem { Url = Future, Status = "ended", LastChecked = Old },
                new GiveawayItem { Url = Won, Status = "ended", WonPrize = "Gloves", ResultsCheckedAt = Pc, WinIdentity = "me", LastChecked = Old },
                new GiveawayItem { Url = Stale, Status = "ended", WonPrize = "Nothing", ResultsCheckedAt = Old, LastChecked = Old } } };
            // Trace: a known status beats the PC's unknown. The PC's active item with a past
            // deadline takes the phone's ended status along with its Deadline and HistorySince.
            // The PC's active item whose deadline is three days off stays active despite the
            // phone's ended. Win fields follow the newer ResultsCheckedAt: Gloves and the phone's
            // WinIdentity for Won, and the PC's Knife for Stale.
            Dictionary<string, Dictionary<string, object>> items = TestEnv.Items(MergeForUser(service, pc, phone));
            Assert.Equal("active", items[Unknown]["Status"]);
            Assert.Equal("ended", items[Ended]["Status"]);
            Assert.Equal("2026-02-02", items[Ended]["Deadline"]);
            Assert.Equal(Old, items[Ended]["HistorySince"]);
            Assert.Equal("active", items[Future]["Status"]);
            Assert.Equal("Gloves", items[Won]["WonPrize"]);
            Assert.Equal("me", items[Won]["WinIdentity"]);
            Assert.Equal("Knife", items[Stale]["WonPrize"]);
        }
    }

    [Fact]
    public void MergeTakesQuizzesOfTheNewerScanAndJoinsArchivedHosts()
    {
        TestEnv.NewDataDir();
        using (WirelessSyncService service = new WirelessSyncService())
        {
            // Quizzes come whole from the side with the later LastScan. ArchivedHosts keep the
            // PC's order and then add the phone's hosts not yet present, compared without regard
            // to case, so the phone's lower-case twin of a PC host is dropped.
            AppData pc = new AppData { LastScan = "2026-03-01T00:00:00Z", Quizzes = { new GiveawayItem { Url = "https://q.example/pc" } }, ArchivedHosts = { "old.example", "Both.example" } };
            AppData newer = new AppData { LastScan = "2026-03-02T00:00:00Z", Quizzes = { new GiveawayItem { Url = "https://q.example/phone" } }, ArchivedHosts = { "both.example", "phone.example" } };
            string result = MergeForUser(service, pc, newer);
            Assert.Equal(new[] { "https://q.example/phone" }, TestEnv.Items(result, "Quizzes").Keys);
            var appData = (Dictionary<string, object>)TestEnv.Parse(result)["AppData"];
            Assert.Equal("2026-03-02T00:00:00Z", appData["LastScan"]);
            Assert.Equal(new object[] { "old.example", "Both.example", "phone.example" }, (object[])appData["ArchivedHosts"]);

            // With the phone's scan now older, the PC's quizzes are kept; MergeForUser rewrote the
            // same PC files first.
            newer.LastScan = "2026-02-01T00:00:00Z";
            Assert.Equal(new[] { "https://q.example/pc" }, TestEnv.Items(MergeForUser(service, pc, newer), "Quizzes").Keys);
        }
    }

    [Fact]
    public void JoinedEditIsStoredAndHonouredByTheNextMergeWhenNewer()
    {
        // The primary user's list is DataStore's data.json and its state is sync-state.json, both
        // directly in the data folder rather than under UsersDir.
        string dir = TestEnv.NewDataDir();
        DataStore.Save(new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active" } } });
        using (WirelessSyncService service = new WirelessSyncService())
        {
            string primary = service.ActiveProfile.UserId;
            service.RecordPrimaryJoinedEdit(Alpha, true);
            var edits = (Dictionary<string, object>)TestEnv.Parse(File.ReadAllText(Path.Combine(dir, "sync-state.json")))["JoinedEdits"];
            Assert.True((bool)((Dictionary<string, object>)edits[WirelessSyncService.GiveawayKey(Alpha)])["Joined"]);

            AppData phone = new AppData { Items = { new GiveawayItem { Url = Alpha, Status = "active", Joined = false, JoinedAt = "2026-01-01T00:00:00Z" } } };
            // The phone's item says not joined, but the payload carries no edit for it, so the
            // recorded edit keeps Joined true.
            service.ProcessSyncPayload(primary, null, TestEnv.Parse(Payload(primary, phone)), "Test Sync", false);
            Assert.True(DataStore.Load().Items.Single().Joined);

            // An edit stamped five minutes ahead of now is newer than the one recorded above, so
            // this time the phone's not-joined wins.
            var newer = new Dictionary<string, object> { { WirelessSyncService.GiveawayKey(Alpha), new { Joined = false, UpdatedAt = DateTime.UtcNow.AddMinutes(5).ToString("o") } } };
            service.ProcessSyncPayload(primary, null, TestEnv.Parse(Payload(primary, phone, newer)), "Test Sync", false);
            Assert.False(DataStore.Load().Items.Single().Joined);
        }
    }
}
