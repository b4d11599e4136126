/*
 * Starts the app: the main window holds the brand header, stat cards of the live giveaway list and
 * the Wireless Sync panel. The list is loaded, healed and saved here, and the sync service gets the
 * live list, takes back merged lists and runs its merges on the UI thread.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SkinClubGiveawayDesktop
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    public class MainForm : ThemedForm
    {
        AppData data;
        readonly WirelessSyncService sync = new WirelessSyncService();
        readonly QrSyncTabView syncView;
        readonly StatCard giveawaysCard = new StatCard("Giveaways", Ui.Pink, "wrapped_gift");
        readonly StatCard joinedCard = new StatCard("Joined", Ui.Lime, "trophy");
        readonly StatCard quizzesCard = new StatCard("Quizzes", Ui.Cyan, "star");

        public MainForm()
        {
            string version = typeof(MainForm).Assembly.GetName().Version.ToString(3);
            Text = "SkinClub GW Finder v" + version;
            ClientSize = new Size(1180, 780);
            MinimumSize = new Size(980, 700);
            StartPosition = FormStartPosition.CenterScreen;

            data = DataStore.Load();
            if (GiveawayInfo.RepairEntryCodes(data)) DataStore.Save(data);
            sync.AttachUiHost(() => data, merged => { data = merged; RefreshCards(); }, RunOnUi);

            // The header lies on the form itself, whose backdrop shows behind it; the top padding
            // keeps the docked sync panel below it.
            Padding = new Padding(0, 180, 0, 0);
            Controls.Add(new BrandMark { Location = new Point(20, 16) });
            Controls.Add(new BrandTitle("v" + version) { Location = new Point(74, 16) });
            Controls.AddRange(new Control[] { giveawaysCard, joinedCard, quizzesCard });

            syncView = new QrSyncTabView(sync, () => data);
            Controls.Add(syncView);
            RefreshCards();
        }

        // The cards share the header's width: 20-pixel margins and 12-pixel gaps.
        protected override void OnLayout(LayoutEventArgs e)
        {
            int width = (ClientSize.Width - 64) / 3;
            StatCard[] cards = { giveawaysCard, joinedCard, quizzesCard };
            for (int i = 0; i < cards.Length; i++) cards[i].Bounds = new Rectangle(20 + i * (width + 12), 76, width, 90);
            base.OnLayout(e);
        }

        void RefreshCards()
        {
            Tuple<int, int, int> stats = sync.GetProfileStats(sync.Config.Profiles.FirstOrDefault(p => p.IsPrimaryPc), data);
            giveawaysCard.SetValue(stats.Item1.ToString(), "in your list");
            joinedCard.SetValue(stats.Item3.ToString(), "entered");
            quizzesCard.SetValue(stats.Item2.ToString(), "from the last scan");
        }

        // Inline when already on the UI thread: Import List merges from there and waits for it.
        void RunOnUi(Action action)
        {
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            sync.StartServer();
            sync.AbsorbPendingMobileSyncIfPresent();
            syncView.RefreshState();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) sync.Dispose();
            base.Dispose(disposing);
        }
    }
}
