/*
 * The app's data folder under the user's application-data folder ($XDG_CONFIG_HOME or ~/.config
 * under Mono): the primary PC's giveaway list (data.json), the settings (settings.json) and the
 * activity log (activity.log).
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SkinClubGiveawayDesktop
{
    public static class DataStore
    {
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkinClubGWFinder"); }
        }

        public static string DataFile { get { return Path.Combine(DataDir, "data.json"); } }

        internal static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        // An empty list when nothing was saved yet.
        public static AppData Load()
        {
            if (!File.Exists(DataFile)) return new AppData();
            return Serializer().Deserialize<AppData>(File.ReadAllText(DataFile, Encoding.UTF8));
        }

        public static void Save(AppData data)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(DataFile, Serializer().Serialize(data), Encoding.UTF8);
        }
    }

    public sealed class AppSettings
    {
        // How many history entries the phone keeps, handed to it with each sync.
        public int HistoryLimit { get; set; } = 500;

        public static string SettingsFile { get { return Path.Combine(DataStore.DataDir, "settings.json"); } }

        public static AppSettings Current
        {
            get
            {
                if (!File.Exists(SettingsFile)) return new AppSettings();
                return DataStore.Serializer().Deserialize<AppSettings>(File.ReadAllText(SettingsFile, Encoding.UTF8));
            }
        }
    }

    public static class ActivityLog
    {
        static readonly object writeLock = new object();

        public static string LogFile { get { return Path.Combine(DataStore.DataDir, "activity.log"); } }

        public static void Write(string tag, string message)
        {
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + tag + "] " + message + Environment.NewLine;
            lock (writeLock)
            {
                Directory.CreateDirectory(DataStore.DataDir);
                File.AppendAllText(LogFile, line, Encoding.UTF8);
            }
        }
    }

    public static class Diag
    {
        // Records an exception that the caller chose to survive.
        public static void Swallow(string what, Exception ex)
        {
            ActivityLog.Write("ERROR", what + ": " + ex);
        }
    }
}
