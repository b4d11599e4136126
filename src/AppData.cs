/*
 * The saved data of the app: a giveaway list (AppData and its GiveawayItems), the sync profiles
 * (SyncProfilesConfig, SyncUserProfile) and the result of one merge (DictMergeResult). Every
 * class is a plain JSON shape read and written through JavaScriptSerializer.
 */
using System.Collections.Generic;

namespace SkinClubGiveawayDesktop
{
    // The giveaway list: the keys that WirelessSyncService.StripExtrasForPc writes.
    public class AppData
    {
        public List<GiveawayItem> Items { get; set; } = new List<GiveawayItem>();
        public List<GiveawayItem> Quizzes { get; set; } = new List<GiveawayItem>();
        public string LastScan { get; set; }
        public string LastDeepScan { get; set; }
        public List<string> ArchivedHosts { get; set; } = new List<string>();
    }

    // One giveaway or quiz: the fields of WirelessSyncService.NormalizeItem.
    public class GiveawayItem
    {
        public string Creator { get; set; }
        public string Url { get; set; }
        public string Status { get; set; }
        public string Ticket { get; set; }
        public string PromoCode { get; set; }
        public string MinimumDeposit { get; set; }
        public string PrizePool { get; set; }
        public string Deadline { get; set; }
        public string LastChecked { get; set; }
        public string Source { get; set; }
        public string Error { get; set; }
        public bool Joined { get; set; }
        public string JoinedAt { get; set; }
        public string HistorySince { get; set; }
        public string RenderedAt { get; set; }
        public string EndsAt { get; set; }
        public string WonPrize { get; set; }
        public string ResultsCheckedAt { get; set; }
        public string WinIdentity { get; set; }
    }

    // sync-profiles.json: the users whose data this PC keeps, and the pairing secret.
    public class SyncProfilesConfig
    {
        public string ActiveUserId { get; set; }
        public string DeviceId { get; set; }
        public string PairToken { get; set; }
        public List<SyncUserProfile> Profiles { get; set; }
    }

    public class SyncUserProfile
    {
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public bool IsPrimaryPc { get; set; }
        public string CreatedAt { get; set; }
    }

    public class DictMergeResult
    {
        public Dictionary<string, object> Data { get; set; }
        public Dictionary<string, object> Edits { get; set; }
        public bool PcChanged { get; set; }
        public int AddedFromMobile { get; set; }
        public int UpdatedCount { get; set; }
    }
}
