/*
 * End-to-end check of phone discovery over Wi-Fi: the profile, the PC's list and the phone's data
 * file are written before the main window starts, and then the discovery button is clicked. The
 * log, the first stat card and the phone's data file show that the scan found the phone, merged
 * its item into the PC list and wrote the merged list back. After the secret is rotated, a second
 * scan finds no phone to sync.
 */
using System;
using System.IO;
using System.Linq;
using SkinClubGiveawayDesktop;
using Xunit;

// Runs only inside the pc namespace of stubs/phone-net (tests/run.sh starts it there), beside the
// phone stand-in: the scan probes every address of each local /24.
public class PhoneScanTests
{
    [Fact, Trait("Net", "PhoneNamespace")]
    public void FindPhoneOnWiFiPullsMergesAndSendsBackThePairedPhonesList()
    {
        // Fails first if the host has any other local IPv4 address, so the scan covers only the
        // expected subnet.
        Assert.Equal(new[] { "10.47.82.1" }, WirelessSyncService.LocalIpv4Addresses());
        string phoneData = Environment.GetEnvironmentVariable("SCGW_PHONE_DATA");
        string user = Environment.GetEnvironmentVariable("SCGW_PHONE_USER"), token = Environment.GetEnvironmentVariable("SCGW_PHONE_TOKEN");
        TestEnv.NewDataDir();
        // The profile's PairToken is the phone's token from the environment, which is what lets
        // the first scan sync.
        File.WriteAllText(WirelessSyncService.ProfilesFile, TestEnv.Json(new SyncProfilesConfig { ActiveUserId = user, DeviceId = "PC-TEST", PairToken = token,
            Profiles = new[] { new SyncUserProfile { UserId = user, DisplayName = "Tester", IsPrimaryPc = true } }.ToList() }));
        DataStore.Save(new AppData { Items = { new GiveawayItem { Url = "https://pc.example/g/010326", Status = "active" } } });
        File.WriteAllText(phoneData, TestEnv.Json(new { AppData = new AppData { Items = { new GiveawayItem { Url = "https://phone.example/g/020326", Status = "active" } } } }));

        using (MainForm form = WindowTests.Start())
        {
            TestEnv.Button(form, "Find Phone on Wi-Fi").PerformClick();
            TestEnv.Pump(() => TestEnv.Log(form).Contains("Wi-Fi Outbound Sync"), 30000);
            Assert.Contains("Discovered phone at 10.47.82.2:47821 (Phone stand-in", TestEnv.Log(form));
            Assert.Contains("Wi-Fi Outbound Sync (Tester): +1 new, 0 updated", TestEnv.Log(form));
            TestEnv.Pump(() => form.Controls.OfType<StatCard>().First().Value == "2");
            TestEnv.Pump(() => File.ReadAllText(phoneData).Contains("https://pc.example/g/010326"));
            Assert.Contains("https://phone.example/g/020326", File.ReadAllText(phoneData));

            // A phone that holds the old secret is not synced, though it answers with the user.
            TestEnv.Button(form, "New Secret").PerformClick();
            // Waits until the button is enabled again before starting the second scan.
            TestEnv.Pump(() => TestEnv.Button(form, "Find Phone on Wi-Fi").Enabled);
            TestEnv.Button(form, "Find Phone on Wi-Fi").PerformClick();
            TestEnv.Pump(() => TestEnv.Log(form).Contains("No waiting SkinClub Mobile devices found on local Wi-Fi."), 30000);
            Assert.Single(TestEnv.Log(form).Split('\n'), line => line.Contains("Discovered phone"));
        }
    }
}
