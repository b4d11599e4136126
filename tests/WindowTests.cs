using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SkinClubGiveawayDesktop;
using Xunit;

public class WindowTests
{
    [Fact]
    public void StartShowsTheWindowWithRepairedSavedData()
    {
        string dir = TestEnv.NewDataDir();
        File.WriteAllText(Path.Combine(dir, "data.json"),
            "{\"Items\":[{\"Url\":\"https://beta.example/g/100426\",\"Status\":\"active\",\"PromoCode\":\"BAD-100426\",\"MinimumDeposit\":\"$5\",\"Joined\":true}," +
            "{\"Url\":\"https://gamma.example/x\",\"Status\":\"active\"}],\"Quizzes\":[{\"Url\":\"https://q.example/1\"}]}");
        using (MainForm form = new MainForm())
        {
            form.Show();
            TestEnv.Pump(() => form.Backdrop != null && TestEnv.Find<QrSyncTabView>(form) != null);
            Assert.NotNull(TestEnv.Find<BrandMark>(form));
            Assert.Contains("v2.5.0", form.Text);
            string[] cards = form.Controls.OfType<StatCard>().Select(c => c.Title + "=" + c.Value).ToArray();
            Assert.Equal(new[] { "Giveaways=2", "Joined=1", "Quizzes=1" }, cards);
            AppData saved = DataStore.Load();
            Assert.Equal("-", saved.Items[0].PromoCode);
            Assert.Equal("-", saved.Items[0].MinimumDeposit);
        }
    }
}
