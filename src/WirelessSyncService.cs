/*
 * Runs a small HTTP server on one fixed TCP port so phones can pair by QR payload and push their
 * giveaway data, then merges that data with what the PC holds for the matching user profile and
 * sends the merged result back. Profiles, the device id and the pairing token live in a JSON
 * config loaded at construction. Non-primary profiles each get their own data and sync-state files
 * under the users directory, while the primary profile uses the app's main data file. Requests
 * flow from AcceptLoopAsync to HandleClientAsync, which parses raw HTTP, checks the token and
 * calls ProcessSyncPayload; that method merges through MergeDicts, backs up, writes atomically and
 * returns JSON. The primary profile is merged against live in-memory data on the UI thread only
 * after AttachUiHost has supplied all three callbacks; otherwise it is merged from its file.
 * Outbound sync scans the local /24 ranges for phones that report the same token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SkinClubGiveawayDesktop {
    /// <summary>
    /// Dispose only stops the server; profiles and files stay on disk and can be reloaded by a new
    /// instance.
    /// </summary>
    public sealed class WirelessSyncService : IDisposable {
        /// <summary>
        /// The same port is used for listening, for the QR and download URLs, for the firewall rule
        /// and for probing phones, so phones must listen on it too for the outbound scan to find
        /// them.
        /// </summary>
        public const int DefaultPort = 47821;
        /// <summary>
        /// Three-part assembly version, such as "2.4.1", reported by /ping and shown on the
        /// download page.
        /// </summary>
        static readonly string AppVersion = typeof(WirelessSyncService).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// A non-null listener is what IsListening reports; it is cleared when the server stops or
        /// fails to start.
        /// </summary>
        TcpListener listener;
        /// <summary>
        /// A new source is created on each successful StartServer; its token is what lets
        /// AcceptLoopAsync tell a deliberate stop from an accept error.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Guards Config and the per-user data and sync-state files. C# monitors are reentrant, so
        /// nested uses such as ActiveProfile or SaveProfiles inside another locked block do not
        /// block themselves.
        /// </summary>
        private readonly object stateLock = new object();

        /// <summary>
        /// These three callbacks come from AttachUiHost; all of them must be set before
        /// ProcessSyncPayload merges the primary profile against live data.
        /// </summary>
        Func<AppData> getLivePrimary;
        Action<AppData> applyLivePrimary;
        Action<Action> uiMarshal;

        public SyncProfilesConfig Config { get; private set; }
        public bool IsListening { get { return listener != null; } }
        public string LastListenError { get; private set; }
        public string LastSyncSummary { get; private set; }
        public DateTime? LastSyncUtc { get; private set; }
        public event Action<string> OnLog;
        public event Action OnStateChanged;

        public static string BaseDataDir { get { return DataStore.DataDir; } }
        public static string ProfilesFile { get { return Path.Combine(BaseDataDir, "sync-profiles.json"); } }
        public static string PrimarySyncStateFile { get { return Path.Combine(BaseDataDir, "sync-state.json"); } }
        public static string PrimaryPendingFile { get { return Path.Combine(BaseDataDir, "pending-mobile-sync.json"); } }
        public static string BackupDir { get { return Path.Combine(BaseDataDir, "backups"); } }
        public static string UsersDir { get { return Path.Combine(BaseDataDir, "users"); } }

        /// <summary>
        /// Constructing the service touches disk: it creates the data directory and may write a
        /// fresh profiles file.
        /// </summary>
        public WirelessSyncService() {
            AllowLegacyFirstMigration = false;
            LastSyncSummary = "Not synced yet in this session";
            LoadOrInitProfiles();
        }

        /// <summary>
        /// ProcessSyncPayload blocks its worker thread until the action passed to marshalToUi has
        /// run, so the marshaller must eventually execute every action it is given.
        /// </summary>
        public void AttachUiHost(Func<AppData> getPrimary, Action<AppData> applyPrimary, Action<Action> marshalToUi) {
            getLivePrimary = getPrimary;
            applyLivePrimary = applyPrimary;
            uiMarshal = marshalToUi;
        }

        /// <summary>
        /// When true, a POST /sync from a loopback address is accepted without a token and labelled
        /// "USB Sync"; the constructor sets it to false.
        /// </summary>
        public bool AllowLegacyFirstMigration { get; set; }

        /// <summary>
        /// Reloads the config when it has no profiles, and falls back to the first profile when
        /// ActiveUserId matches none. That lookup is case-sensitive, unlike the one in
        /// ProcessSyncPayload.
        /// </summary>
        public SyncUserProfile ActiveProfile {
            get {
                lock (stateLock) {
                    if (Config == null || Config.Profiles == null || Config.Profiles.Count == 0) LoadOrInitProfiles();
                    var a = Config.Profiles.FirstOrDefault(x => x.UserId == Config.ActiveUserId);
                    return a ?? Config.Profiles[0];
                }
            }
        }

        /// <summary>
        /// Lifts the serializer's default JSON length limit, so whole data sets and large payloads
        /// serialize and parse without hitting it.
        /// </summary>
        static JavaScriptSerializer MakeSerializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>
        /// Draws 8 random bytes, writes them as 16 uppercase hex digits and keeps the first
        /// hexChars. For example, NewShortId("PC", 8) gives "PC-" plus 8 hex digits. A hexChars
        /// above 16 makes Substring throw.
        /// </summary>
        static string NewShortId(string prefix, int hexChars) {
            var bytes = new byte[8];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            var sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("X2"));
            return prefix + "-" + sb.ToString().Substring(0, hexChars);
        }

        /// <summary>
        /// Loads the profiles file and fills in any blank DeviceId, PairToken or ActiveUserId.
        /// Those filled-in values stay in memory only until the next SaveProfiles call.
        /// </summary>
        void LoadOrInitProfiles() {
            lock (stateLock) {
            Directory.CreateDirectory(BaseDataDir);
            if (File.Exists(ProfilesFile)) {
                try {
                    // A leading byte-order mark is trimmed so the serializer does not fail on
                    // files written with one.
                    var raw = File.ReadAllText(ProfilesFile, Encoding.UTF8).TrimStart('\uFEFF');
                    var c = MakeSerializer().Deserialize<SyncProfilesConfig>(raw);
                        // A file that parses but has a null or empty Profiles list is treated like
                        // a missing file.
                        if (c != null && c.Profiles != null && c.Profiles.Count > 0) {
                            if (string.IsNullOrWhiteSpace(c.DeviceId)) c.DeviceId = NewShortId("PC", 8);
                            // Tokens drop the dash, so "TK-" plus 12 hex digits becomes a
                            // 14-character string such as "TK" followed by the digits.
                            if (string.IsNullOrWhiteSpace(c.PairToken)) c.PairToken = NewShortId("TK", 12).Replace("-", "");
                            if (string.IsNullOrWhiteSpace(c.ActiveUserId)) c.ActiveUserId = c.Profiles[0].UserId;
                            Config = c;
                            return;
                        }
                    } catch { }
                }
            // Reached when the file is missing, unreadable, malformed or holds no profiles. A
            // single primary profile named after the OS user is created and saved;
            // WriteStringAtomic keeps any previous file as sync-profiles.json.bak.
            var firstId = NewShortId("SCU", 8);
            Config = new SyncProfilesConfig {
                ActiveUserId = firstId,
                DeviceId = NewShortId("PC", 8),
                PairToken = NewShortId("TK", 12).Replace("-", ""),
                Profiles = new List<SyncUserProfile> {
                    new SyncUserProfile { UserId = firstId, DisplayName = string.IsNullOrWhiteSpace(Environment.UserName) ? "Primary PC User" : Environment.UserName, IsPrimaryPc = true, CreatedAt = DateTime.UtcNow.ToString("o") }
                }
            };
            SaveProfiles();
            }
        }

        /// <summary>
        /// Every profile change goes through this method, so the config on disk always matches the
        /// last mutation made under the lock.
        /// </summary>
        void SaveProfiles() {
            lock (stateLock) WriteStringAtomic(ProfilesFile, MakeSerializer().Serialize(Config));
        }

        /// <summary>
        /// A blank name becomes "User N", where N is the profile count plus one; with two profiles
        /// the new one is "User 3". The new profile becomes the active one and is saved before the
        /// log line and the state event fire.
        /// </summary>
        public SyncUserProfile CreateProfile(string displayName) {
            var name = string.IsNullOrWhiteSpace(displayName) ? "User " + (Config.Profiles.Count + 1) : displayName.Trim();
            SyncUserProfile p; lock (stateLock) { p = new SyncUserProfile { UserId = NewShortId("SCU", 8), DisplayName = name, IsPrimaryPc = false, CreatedAt = DateTime.UtcNow.ToString("o") }; Config.Profiles.Add(p); Config.ActiveUserId = p.UserId; SaveProfiles(); }
            Log("Created user profile: " + p.DisplayName + " (" + p.UserId + ")");
            RaiseStateChanged();
            return p;
        }

        /// <summary>
        /// Returns without saving or raising an event when the id is already active (compared
        /// ignoring case) or when no profile has exactly that id.
        /// </summary>
        public void SwitchActiveProfile(string userId) {
            lock (stateLock) {
            if (string.Equals(Config.ActiveUserId, userId, StringComparison.OrdinalIgnoreCase)) return;
            if (!Config.Profiles.Any(p => p.UserId == userId)) return;
            Config.ActiveUserId = userId;
            SaveProfiles();
            }
            RaiseStateChanged();
        }

        /// <summary>
        /// Blank names are ignored; otherwise the trimmed name is applied to whatever ActiveProfile
        /// resolves to, which may be the first profile if the active id is stale.
        /// </summary>
        public void RenameActiveProfile(string name) {
            lock (stateLock) {
                if (string.IsNullOrWhiteSpace(name)) return;
                ActiveProfile.DisplayName = name.Trim(); SaveProfiles();
            }
            RaiseStateChanged();
        }

        /// <summary>
        /// Phones still holding the old token are refused with 403 on /sync and skipped by the
        /// outbound scan until they scan the new QR code.
        /// </summary>
        public void RotateToken() {
            lock (stateLock) {
                Config.PairToken = NewShortId("TK", 12).Replace("-", "");
                SaveProfiles();
            }
            Log("Generated a new QR pairing secret.");
            RaiseStateChanged();
        }

        /// <summary>
        /// Lists IPv4 addresses of adapters that are up, skipping loopback, tunnel and adapters
        /// whose name or description suggests a virtual network.
        /// </summary>
        public static List<string> LocalIpv4Addresses() {
            var list = new List<string>();
            try {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var desc = (n.Description ?? "") + " " + (n.Name ?? "");
                    // The match is a substring search ignoring case, so any adapter with "Virtual"
                    // anywhere in its description or name is skipped, not only hypervisor
                    // adapters.
                    if (desc.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("VirtualBox", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("WSL", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    foreach (var ua in n.GetIPProperties().UnicastAddresses) {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var s = ua.Address.ToString();
                        // Loopback and link-local (169.254.x.x) addresses are dropped because
                        // phones on the Wi-Fi network cannot reach them.
                        if (s.StartsWith("127.") || s.StartsWith("169.254.")) continue;
                        list.Add(s);
                    }
                }
            } catch { }
            // If interface enumeration throws, the addresses gathered before the failure are still
            // returned; duplicates across adapters are removed.
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Builds the JSON the UI encodes as a QR code. It carries the active user, the device id,
        /// the pairing token and one URL per local address, and falls back to a loopback URL when
        /// no address is found.
        /// </summary>
        public string BuildQrPayloadJson() {
            var p = ActiveProfile;
            var urls = LocalIpv4Addresses().Select(ip => "http://" + ip + ":" + DefaultPort).ToList();
            if (urls.Count == 0) urls.Add("http://127.0.0.1:" + DefaultPort);
            var d = new Dictionary<string, object> {
                { "v", 2 },
                { "kind", "skinclub-gw-sync" },
                { "userId", p.UserId },
                { "userName", p.DisplayName },
                { "deviceId", Config.DeviceId },
                { "token", Config.PairToken },
                { "urls", urls },
                { "port", DefaultPort }
            };
            return MakeSerializer().Serialize(d);
        }

        /// <summary>
        /// Uses only the first local address, so on a multi-adapter PC the link may point at a
        /// network the phone is not on.
        /// </summary>
        public string BuildApkDownloadUrl() {
            var hostIp = LocalIpv4Addresses().FirstOrDefault() ?? "127.0.0.1";
            return "http://" + hostIp + ":" + DefaultPort + "/download";
        }

        /// <summary>
        /// Search order: a named APK beside the executable, then a release build output, then a
        /// debug build output. When none exists the first path is returned anyway, so callers must
        /// still check that the file exists.
        /// </summary>
        public static string ResolveApkPath() {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var defaultPath = Path.Combine(baseDir, "SkinClubGWFinder-Mobile.apk");
            if (File.Exists(defaultPath)) return defaultPath;
            var path = Path.Combine(baseDir, "mobile\\app\\build\\outputs\\apk\\release\\app-release.apk");
            if (File.Exists(path)) return path;
            path = Path.Combine(baseDir, "mobile\\app\\build\\outputs\\apk\\debug\\app-debug.apk");
            if (File.Exists(path)) return path;
            return defaultPath;
        }

        /// <summary>
        /// Returns at once if already listening. On a bind failure, such as the port being in use,
        /// the error text is kept in LastListenError and the listener is cleared so IsListening
        /// reports false.
        /// </summary>
        public void StartServer() {
            if (listener != null) return;
            try {
                cts = new CancellationTokenSource();
                // IPAddress.Any binds every interface, which lets phones on the LAN connect, not
                // just local clients.
                listener = new TcpListener(IPAddress.Any, DefaultPort);
                listener.Start();
                LastListenError = null;
                Log("Wireless QR Sync listening on 0.0.0.0:" + DefaultPort);
                // The loop runs on the thread pool with this start's token; StartServer returns
                // without waiting for it.
                Task.Run(() => AcceptLoopAsync(cts.Token));
                RaiseStateChanged();
            } catch (Exception ex) {
                LastListenError = ex.Message;
                try { if (listener != null) listener.Stop(); } catch { }
                listener = null;
                Log("Port " + DefaultPort + " busy/unavailable: " + ex.Message);
                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Cancelling first means that when Stop makes the pending accept throw, the loop sees the
        /// cancellation and exits instead of retrying. No state-changed event is raised here.
        /// </summary>
        public void StopServer() {
            try { if (cts != null) cts.Cancel(); } catch { }
            try { if (listener != null) listener.Stop(); } catch { }
            listener = null;
        }

        /// <summary>
        /// Records a joined or unjoined toggle made on the PC, with a UTC timestamp, in the primary
        /// profile's sync-state file. MergeEdits and MergeDicts can then compare it with phone
        /// edits by UpdatedAt. Any failure is swallowed.
        /// </summary>
        public void RecordPrimaryJoinedEdit(string url, bool joined) {
            try {
                // URLs that reduce to an empty key, such as blank ones, are not recorded.
                var key = GiveawayKey(url); if (string.IsNullOrEmpty(key)) return;
                // Edits are always filed under the profile flagged as primary, falling back to the
                // active profile only when none is flagged.
                var owner = Config.Profiles.FirstOrDefault(x => x.IsPrimaryPc) ?? ActiveProfile;
                var syncFile = SyncStateFileFor(owner);
                lock (stateLock) {
                    var state = ReadJsonDict(syncFile) ?? new Dictionary<string, object>();
                    object raw = null;
                    if (state.ContainsKey("JoinedEdits")) raw = state["JoinedEdits"];
                    // A missing or non-dictionary JoinedEdits value is replaced by an empty map
                    // before the new entry is written.
                    var edits = raw as Dictionary<string, object> ?? new Dictionary<string, object>();
                    edits[key] = new Dictionary<string, object> { { "Joined", joined }, { "UpdatedAt", DateTime.UtcNow.ToString("o") } };
                    state["UserId"] = owner.UserId; state["JoinedEdits"] = edits;
                    WriteStringAtomic(syncFile, MakeSerializer().Serialize(state));
                }
            } catch { }
        }

        /// <summary>
        /// Merges a queued payload into the primary profile once the UI host is attached. No
        /// incoming snapshot is saved for it. The file is deleted even when it lacks AppData, but
        /// it stays for the next call if the merge throws.
        /// </summary>
        public void AbsorbPendingMobileSyncIfPresent() {
            if (!File.Exists(PrimaryPendingFile) || getLivePrimary == null || applyLivePrimary == null) return;
            try {
                var root = ReadJsonDict(PrimaryPendingFile);
                if (root != null && root.ContainsKey("AppData")) {
                    var owner = Config.Profiles.FirstOrDefault(x => x.IsPrimaryPc) ?? ActiveProfile;
                    ProcessSyncPayload(owner.UserId, owner.DisplayName, root, "Pending Queue Merge", false);
                }
                if (File.Exists(PrimaryPendingFile)) File.Delete(PrimaryPendingFile);
            } catch (Exception ex) { Log("Pending queue merge skipped: " + ex.Message); }
        }

        /// <summary>
        /// Returns (items, quizzes, joined items). Live data is used only for the primary profile
        /// when it is passed in; otherwise the profile's data file is read, and a missing file
        /// gives (0, 0, 0).
        /// </summary>
        public Tuple<int, int, int> GetProfileStats(SyncUserProfile p, AppData livePrimaryIfLoaded) {
            if (p != null && p.IsPrimaryPc && livePrimaryIfLoaded != null) {
                int total = livePrimaryIfLoaded.Items == null ? 0 : livePrimaryIfLoaded.Items.Count;
                int quiz = livePrimaryIfLoaded.Quizzes == null ? 0 : livePrimaryIfLoaded.Quizzes.Count;
                int joined = livePrimaryIfLoaded.Items == null ? 0 : livePrimaryIfLoaded.Items.Count(x => x != null && x.Joined);
                return Tuple.Create(total, quiz, joined);
            }
            var dict = ReadJsonDict(DataFileFor(p));
            if (dict == null) return Tuple.Create(0, 0, 0);
            var items = ExtractList(dict, "Items");
            var quizzes = ExtractList(dict, "Quizzes");
            return Tuple.Create(items.Count, quizzes.Count, items.Count(x => AsBool(x, "Joined")));
        }

        /// <summary>
        /// Each accepted client is handed to its own task without awaiting it, so slow clients do
        /// not hold up accepts.
        /// </summary>
        async Task AcceptLoopAsync(CancellationToken token) {
            while (!token.IsCancellationRequested && listener != null) {
                try {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Task.Run(() => HandleClientAsync(client));
                } catch { if (token.IsCancellationRequested) break; await Task.Delay(200).ConfigureAwait(false); }
            }
        }

        /// <summary>
        /// Serves exactly one request per connection; every response carries Connection: close and
        /// the client is disposed on exit.
        /// </summary>
        async Task HandleClientAsync(TcpClient client) {
            using (client) {
                // These timeouts apply to the synchronous reads in ReadHttpRequest, so a client
                // that stalls mid-request is dropped after 15 seconds.
                client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
                var ep = client.Client.RemoteEndPoint as IPEndPoint;
                // The loopback check matters only for the legacy token-free path in /sync.
                bool isLocal = ep != null && IPAddress.IsLoopback(ep.Address);
                var stream = client.GetStream();
                string method, path, body;
                Dictionary<string, string> headers;
                // A connection that closes before the header ends gets no response at all.
                if (!ReadHttpRequest(stream, out method, out path, out headers, out body)) return;
                string err = null;
                try {
                    // Reports the active profile and the device id, letting a phone confirm it has
                    // reached this PC before syncing.
                    if (method == "GET" && path == "/ping") {
                        var d = new Dictionary<string, object> { {"ok",true},{"app","SkinClubPCSync"},{"userId",ActiveProfile.UserId},{"userName",ActiveProfile.DisplayName},{"deviceId",Config.DeviceId},{"pcRunning",true},{"version",AppVersion} };
                        await WriteJsonResponseAsync(stream, 200, MakeSerializer().Serialize(d)).ConfigureAwait(false); return;
                    }
                    if (method == "GET" && path == "/download") {
                        var apkPath = ResolveApkPath(); bool has = !string.IsNullOrEmpty(apkPath) && File.Exists(apkPath);
                        var html = BuildDownloadHtml(has);
                        await WriteTextResponseAsync(stream, 200, "text/html; charset=utf-8", html).ConfigureAwait(false); return;
                    }
                    // The whole APK is read into memory and sent with an explicit Content-Length
                    // and a fixed download filename, whatever the file is named on disk.
                    if (method == "GET" && path == "/app.apk") {
                        var apkPath = ResolveApkPath();
                        if (string.IsNullOrEmpty(apkPath) || !File.Exists(apkPath)) { await WriteTextResponseAsync(stream, 404, "text/plain", "APK file not found on PC.").ConfigureAwait(false); return; }
                        var data = File.ReadAllBytes(apkPath);
                        var header = "HTTP/1.1 200 OK\r\nContent-Type: application/vnd.android.package-archive\r\nContent-Disposition: attachment; filename=\"SkinClubGWFinder-Mobile.apk\"\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n";
                        var hb = Encoding.ASCII.GetBytes(header);
                        await stream.WriteAsync(hb, 0, hb.Length).ConfigureAwait(false);
                        await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                        await stream.FlushAsync().ConfigureAwait(false);
                        Log("Served mobile APK download over Wi-Fi (" + (data.Length / 1024) + " KB)."); return;
                    }
                    // The token comes from the X-Sync-Token header, matched ignoring case because
                    // the header map uses OrdinalIgnoreCase, or else from the payload's Token
                    // field.
                    if (method == "POST" && path == "/sync") {
                        var payload = DeserializeDict(body);
                        var hToken = headers.ContainsKey("x-sync-token") ? headers["x-sync-token"] : AsStr(payload, "Token");
                        // The token must match exactly and case-sensitively; an empty token never
                        // authorizes.
                        bool authorized = !string.IsNullOrEmpty(hToken) && string.Equals(hToken, Config.PairToken, StringComparison.Ordinal);
                        // Unauthorized requests go through only when they come from loopback and
                        // AllowLegacyFirstMigration is set. The 403 message says whether the token
                        // was missing or wrong.
                        if (!authorized && !(isLocal && AllowLegacyFirstMigration)) {
                            var msg = string.IsNullOrEmpty(hToken) ? "QR pairing required. Scan the QR code in SkinClub GW Finder on the PC." : "Invalid QR pairing token. Re-scan the QR code in SkinClub GW Finder on the PC.";
                            await WriteJsonResponseAsync(stream, 403, MakeSerializer().Serialize(new Dictionary<string, object> { {"ok",false},{"error",msg}})).ConfigureAwait(false); return;
                        }
                        var uid = AsStr(payload, "UserId"); var uname = AsStr(payload, "UserName");
                        // A payload without UserId is merged into the active profile.
                        if (string.IsNullOrWhiteSpace(uid)) uid = ActiveProfile.UserId;
                        var res = ProcessSyncPayload(uid, uname, payload, authorized ? "QR Wi-Fi Sync" : "USB Sync", true);
                        await WriteJsonResponseAsync(stream, 200, res).ConfigureAwait(false); return;
                    }
                    // Any other method and path combination gets a fixed 404 JSON body.
                    await WriteJsonResponseAsync(stream, 404, "{\"ok\":false,\"error\":\"Not found\"}").ConfigureAwait(false);
                } catch (Exception ex) { err = ex.Message; }
                // Exceptions from routing or merging become a 500 response whose error field
                // carries the exception message, and the message is also logged.
                if (err != null) {
                    Log("HTTP Sync error: " + err);
                    await WriteJsonResponseAsync(stream, 500, MakeSerializer().Serialize(new Dictionary<string, object> { {"ok",false},{"error",err}})).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Shows a download button linking to /app.apk when the APK exists, or rebuild instructions
        /// when it does not.
        /// </summary>
        static string BuildDownloadHtml(bool hasApk) {
            var body = hasApk ? "<h2>SkinClub GW Finder Mobile v" + AppVersion + "</h2><p>Updates in place and keeps all existing phone data.</p><p><a href=\"/app.apk\" style=\"display:inline-block;padding:16px 28px;background:#FF005E;color:#fff;text-decoration:none;font-weight:bold;border-radius:10px;\">Download APK</a></p>" : "<h2>APK File Not Found</h2><p>Rebuild mobile APK or place SkinClubGWFinder-Mobile.apk next to SkinClubGWFinder.exe.</p>";
            return "<!doctype html><html><head><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"></head><body style=\"background:#121026;color:#F7F6FF;font-family:sans-serif;text-align:center;padding:40px;\">" + body + "</body></html>";
        }

        /// <summary>
        /// Central merge routine used by HTTP sync, the pending queue, file import and the outbound
        /// scan. It resolves or registers the profile, merges PC and phone data, writes backups and
        /// results, updates the summary, and returns the JSON response sent back to the phone.
        /// </summary>
        public string ProcessSyncPayload(string userId, string userName, Dictionary<string, object> payload, string channelLabel, bool saveIncomingBackup) {
            SyncUserProfile profile;
            lock (stateLock) {
                // Profiles are matched ignoring case. An unknown id is registered as a non-primary
                // profile named from userName or "User N", and the active profile is left
                // unchanged.
                profile = Config.Profiles.FirstOrDefault(p => string.Equals(p.UserId, userId, StringComparison.OrdinalIgnoreCase));
                if (profile == null) { profile = new SyncUserProfile { UserId = string.IsNullOrWhiteSpace(userId) ? ActiveProfile.UserId : userId.Trim(), DisplayName = string.IsNullOrWhiteSpace(userName) ? "User " + (Config.Profiles.Count + 1) : userName.Trim(), IsPrimaryPc = false, CreatedAt = DateTime.UtcNow.ToString("o") }; Config.Profiles.Add(profile); SaveProfiles(); Log("Registered new User ID: " + profile.DisplayName + " (" + profile.UserId + ")"); }
            }
            // The raw payload is saved before merging so the phone's data survives even if the
            // merge fails.
            if (saveIncomingBackup && payload != null) SaveIncomingMobileSnapshot(profile, payload);
            // A missing or non-object AppData or JoinedEdits becomes null, which MergeDicts treats
            // as an empty side.
            var mobData = payload != null && payload.ContainsKey("AppData") ? payload["AppData"] as Dictionary<string, object> : null;
            var mobEdits = payload != null && payload.ContainsKey("JoinedEdits") ? payload["JoinedEdits"] as Dictionary<string, object> : null;
            var mobDevId = AsStr(payload, "DeviceId") ?? Config.DeviceId;
            Dictionary<string, object> resultAppDataDict = null; Dictionary<string, object> resultEdits = null; int added = 0, updated = 0;
            // The primary profile is merged against live UI data only when all three host
            // callbacks are attached; otherwise it falls through to the file-based path using the
            // main data file.
            if (profile.IsPrimaryPc && getLivePrimary != null && applyLivePrimary != null && uiMarshal != null) {
                Exception uiErr = null;
                using (var done = new ManualResetEventSlim()) {
                    // Reading live data, saving and applying the result all run on the UI thread,
                    // so the app's in-memory data is not changed while the UI uses it.
                    uiMarshal(() => {
                        try {
                            var cur = getLivePrimary();
                            var pcDict = AppDataToDict(cur);
                            var syncFile = SyncStateFileFor(profile);
                            var sState = ReadJsonDict(syncFile);
                            object pcEditsRaw = null;
                            if (sState != null && sState.ContainsKey("JoinedEdits")) pcEditsRaw = sState["JoinedEdits"];
                            var pcEdits = pcEditsRaw as Dictionary<string, object>;
                            var merged = MergeDicts(pcDict, mobData, pcEdits, mobEdits, profile.UserId, mobDevId);
                            // The current data file is copied to the backup directory before
                            // DataStore.Save overwrites it.
                            BackupDataFile(DataFileFor(profile), profile);
                            var newApp = DictToAppData(merged.Data);
                            DataStore.Save(newApp);
                            applyLivePrimary(newApp);
                            WriteStringAtomic(syncFile, MakeSerializer().Serialize(new Dictionary<string, object> { {"UserId",profile.UserId},{"JoinedEdits",merged.Edits},{"LastSyncAt",DateTime.UtcNow.ToString("o")}}));
                            // A pending queue file is deleted once a live merge succeeds, so it is
                            // not merged again later.
                            if (File.Exists(PrimaryPendingFile)) File.Delete(PrimaryPendingFile);
                            resultAppDataDict = TagItemsWithUser(merged.Data, profile.UserId); resultEdits = merged.Edits; added = merged.AddedFromMobile; updated = merged.UpdatedCount;
                        } catch (Exception ex) { uiErr = ex; }
                        finally { done.Set(); }
                    });
                    // The worker blocks here until the UI action signals done in its finally
                    // block, even when the action threw.
                    done.Wait();
                }
                // UI-side errors are rethrown on the worker thread, so HandleClientAsync can turn
                // them into a 500 response.
                if (uiErr != null) throw new Exception(uiErr.Message, uiErr);
            } else lock (stateLock) {
                var dataFile = DataFileFor(profile); var syncFile = SyncStateFileFor(profile);
                var pcDict = ReadJsonDict(dataFile) ?? EmptyAppDataDict();
                var sState = ReadJsonDict(syncFile);
                object pcEditsRaw = null;
                if (sState != null && sState.ContainsKey("JoinedEdits")) pcEditsRaw = sState["JoinedEdits"];
                var pcEdits = pcEditsRaw as Dictionary<string, object>;
                var merged = MergeDicts(pcDict, mobData, pcEdits, mobEdits, profile.UserId, mobDevId);
                BackupDataFile(dataFile, profile);
                // The stored file keeps only the normalized item fields, while the response built
                // below adds Id and UserId to each entry.
                WriteStringAtomic(dataFile, MakeSerializer().Serialize(StripExtrasForPc(merged.Data)));
                WriteStringAtomic(syncFile, MakeSerializer().Serialize(new Dictionary<string, object> { {"UserId",profile.UserId},{"JoinedEdits",merged.Edits},{"LastSyncAt",DateTime.UtcNow.ToString("o")}}));
                resultAppDataDict = TagItemsWithUser(merged.Data, profile.UserId); resultEdits = merged.Edits; added = merged.AddedFromMobile; updated = merged.UpdatedCount;
            }
            // Example summary: "QR Wi-Fi Sync (User 2): +3 new, 1 updated".
            var summary = channelLabel + " (" + profile.DisplayName + "): +" + added + " new, " + updated + " updated";
            LastSyncSummary = summary;
            LastSyncUtc = DateTime.UtcNow;
            Log(summary);
            RaiseStateChanged();
            // Besides the merged data and edits, the phone receives the PC's history limit from
            // AppSettings and flags saying the PC app is running and nothing is queued.
            var result = new Dictionary<string, object> { {"ok",true},{"UserId",profile.UserId},{"UserName",profile.DisplayName},{"AppData",resultAppDataDict},{"JoinedEdits",resultEdits},{"PcAppRunning",true},{"PendingQueuedOnPc",false},{"Message",summary},{"PcHistoryLimit",AppSettings.Current.HistoryLimit}};
            return MakeSerializer().Serialize(result);
        }

        /// <summary>
        /// Treats a JSON file with an Items key as a phone payload for the active profile. The
        /// edits are empty, so joined state falls back to each item's Joined and JoinedAt fields.
        /// </summary>
        public string ImportGiveawayList(string filePath) {
            var raw = File.ReadAllText(filePath, Encoding.UTF8);
            var data = DeserializeDict(raw);
            if (data == null || !data.ContainsKey("Items")) throw new InvalidDataException("Selected file is not a valid Giveaway List JSON.");
            var payload = new Dictionary<string, object> { {"UserId",ActiveProfile.UserId},{"UserName",ActiveProfile.DisplayName},{"DeviceId","FILE-IMPORT"},{"AppData",data},{"JoinedEdits",new Dictionary<string,object>()} };
            return ProcessSyncPayload(ActiveProfile.UserId, ActiveProfile.DisplayName, payload, "Giveaway List Import", true);
        }

        /// <summary>
        /// Writes the active profile's data in the normalized PC shape, using live data for the
        /// primary profile when it is passed in, otherwise its data file, or an empty data set if
        /// the file is missing.
        /// </summary>
        public void ExportGiveawayList(string filePath, AppData livePrimaryIfLoaded) {
            var p = ActiveProfile; Dictionary<string, object> data;
            if (p.IsPrimaryPc && livePrimaryIfLoaded != null) data = StripExtrasForPc(AppDataToDict(livePrimaryIfLoaded));
            else data = StripExtrasForPc(ReadJsonDict(DataFileFor(p)) ?? EmptyAppDataDict());
            var json = MakeSerializer().Serialize(data);
            WriteStringAtomic(filePath, json);
            Log("Exported Giveaway List for " + p.DisplayName + " to " + filePath);
        }

        public async Task<int> ScanSubnetAndSyncPhonesAsync() {
            var profile = ActiveProfile;
            var localIps = LocalIpv4Addresses();
            var candidates = new List<string>();
            foreach (var localIp in localIps) {
                var parts = localIp.Split('.');
                if (parts.Length == 4) {
                    var subnet = parts[0] + "." + parts[1] + "." + parts[2] + ".";
                    for (int i = 1; i <= 254; i++) {
                        var targetIp = subnet + i;
                        if (targetIp != localIp) candidates.Add(targetIp);
                    }
                }
            }
            Log("Scanning " + candidates.Count + " Wi-Fi addresses for SkinClub Mobile...");
            // At most 64 probes run at once; the semaphore is disposed only after every task has
            // finished.
            using (var sem = new SemaphoreSlim(64, 64)) {
                var tasks = candidates.Select(targetIp => ProbeAndSyncPhoneAsync(targetIp, profile, sem)).ToArray();
                var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                int synced = results.Count(r => r);
                if (synced == 0) Log("No waiting SkinClub Mobile devices found on local Wi-Fi.");
                return synced;
            }
        }

        /// <summary>
        /// Connects with a 350 ms timeout, then requires /ping to name the mobile app and report
        /// this PC's token. It then fetches /export, merges it, and posts the merged response to
        /// /apply. Any failure counts as not synced.
        /// </summary>
        async Task<bool> ProbeAndSyncPhoneAsync(string ip, SyncUserProfile profile, SemaphoreSlim sem) {
            await sem.WaitAsync().ConfigureAwait(false);
            try {
                try {
                    using (var tcp = new TcpClient()) {
                        var connectTask = tcp.ConnectAsync(ip, DefaultPort);
                        var timeoutTask = Task.Delay(350);
                        var first = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                        // A connect that has not finished within 350 ms, or that failed, means
                        // nothing is listening there.
                        if (first != connectTask || !tcp.Connected) return false;
                    }
                    using (var wc = new WebClient()) {
                        wc.Encoding = Encoding.UTF8;
                        var pingJson = await wc.DownloadStringTaskAsync("http://" + ip + ":" + DefaultPort + "/ping").ConfigureAwait(false);
                        var pingDict = DeserializeDict(pingJson);
                        // Any device answering with a different app identifier is ignored.
                        if (pingDict == null || AsStr(pingDict, "app") != "SkinClubGWMobile") return false;
                        var mobUser = AsStr(pingDict, "userId"); var mobToken = AsStr(pingDict, "pairToken");
                        bool tokenMatch = !string.IsNullOrEmpty(mobToken) && mobToken == Config.PairToken;
                        // Phones paired with another PC, or with a token rotated away, are skipped
                        // silently.
                        if (!tokenMatch) return false;
                        Log("Discovered phone at " + ip + ":" + DefaultPort + " (" + AsStr(pingDict, "model") + ")");
                        wc.Headers["X-Sync-Token"] = Config.PairToken;
                        var exportJson = await wc.DownloadStringTaskAsync("http://" + ip + ":" + DefaultPort + "/export").ConfigureAwait(false);
                        var phoneDict = DeserializeDict(exportJson);
                        // The phone's own user id decides the target profile; the active profile
                        // is used only when the phone reports none.
                        var targetUser = !string.IsNullOrEmpty(mobUser) ? mobUser : profile.UserId;
                        var responseJson = ProcessSyncPayload(targetUser, AsStr(pingDict, "userName"), phoneDict, "Wi-Fi Outbound Sync", true);
                        // The content type and token header are set on this client before posting
                        // the merged JSON to /apply.
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        wc.Headers["X-Sync-Token"] = Config.PairToken;
                        await wc.UploadStringTaskAsync("http://" + ip + ":" + DefaultPort + "/apply", "POST", responseJson).ConfigureAwait(false);
                        return true;
                    }
                } catch { return false; }
            } finally { sem.Release(); }
        }

        /// <summary>
        /// Runs cmd elevated through the "runas" verb to delete any existing rule with this name
        /// and add an inbound allow rule for the TCP port on every firewall profile. It waits up to
        /// 10 seconds. If the elevation prompt is declined, Process.Start throws to the caller.
        /// </summary>
        public static void OpenFirewallPortWithUac() {
            var psi = new ProcessStartInfo {
                FileName = "cmd.exe",
                Arguments = "/c netsh advfirewall firewall delete rule name=\"SkinClub GW Wireless Sync\" >nul 2>&1 & netsh advfirewall firewall add rule name=\"SkinClub GW Wireless Sync\" dir=in action=allow protocol=TCP localport=" + DefaultPort + " profile=any",
                Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            var proc = Process.Start(psi);
            if (proc != null) proc.WaitForExit(10000);
        }

        /// <summary>
        /// Null and primary profiles map to the app's main data file; others map to
        /// users/&lt;sanitized id&gt;/data.json.
        /// </summary>
        public string DataFileFor(SyncUserProfile p) { if (p == null || p.IsPrimaryPc) return DataStore.DataFile; return Path.Combine(UsersDir, SanitizeId(p.UserId), "data.json"); }
        public string SyncStateFileFor(SyncUserProfile p) { if (p == null || p.IsPrimaryPc) return PrimarySyncStateFile; return Path.Combine(UsersDir, SanitizeId(p.UserId), "sync-state.json"); }
        /// <summary>
        /// Keeps only letters, digits, '-' and '_', so an id like "SCU-AB../x" becomes "SCU-ABx"
        /// and cannot leave the users directory; null becomes "unknown".
        /// </summary>
        static string SanitizeId(string id) { return new string((id ?? "unknown").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()); }

        /// <summary>
        /// Snapshot names use local time to the second, so two payloads for one user in the same
        /// second write to the same name. Only the 30 newest snapshots, across all users, are kept.
        /// </summary>
        void SaveIncomingMobileSnapshot(SyncUserProfile p, Dictionary<string, object> payload) {
            Directory.CreateDirectory(BackupDir);
            var path = Path.Combine(BackupDir, "mobile-incoming-" + SanitizeId(p.UserId) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            WriteStringAtomic(path, MakeSerializer().Serialize(payload));
            var old = new DirectoryInfo(BackupDir).GetFiles("mobile-incoming-*.json").OrderByDescending(f => f.LastWriteTimeUtc).Skip(30);
            foreach (var f in old) try { f.Delete(); } catch { }
        }

        /// <summary>
        /// Does nothing when the data file does not exist yet. Primary backups have no id suffix,
        /// and the 40 newest backups across all profiles are kept.
        /// </summary>
        void BackupDataFile(string dataFile, SyncUserProfile profile) {
            if (!File.Exists(dataFile)) return;
            Directory.CreateDirectory(BackupDir);
            var suffix = profile == null || profile.IsPrimaryPc ? "" : "-" + SanitizeId(profile.UserId);
            var dest = Path.Combine(BackupDir, "data.json" + suffix + ".sync-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak");
            File.Copy(dataFile, dest, true);
            var old = new DirectoryInfo(BackupDir).GetFiles("data.json*.bak").OrderByDescending(f => f.LastWriteTimeUtc).Skip(40);
            foreach (var f in old) try { f.Delete(); } catch { }
        }

        /// <summary>
        /// Converts typed AppData into the loose dictionary form by round-tripping through JSON; a
        /// null input becomes an empty AppData first.
        /// </summary>
        Dictionary<string, object> AppDataToDict(AppData appData) { var json = MakeSerializer().Serialize(appData ?? new AppData()); return DeserializeDict(json) ?? EmptyAppDataDict(); }
        /// <summary>
        /// Fields are normalized before deserializing, so extras such as Id and UserId never reach
        /// AppData.
        /// </summary>
        AppData DictToAppData(Dictionary<string, object> dict) { var json = MakeSerializer().Serialize(StripExtrasForPc(dict)); return MakeSerializer().Deserialize<AppData>(json) ?? new AppData(); }

        /// <summary>
        /// Returns null for a missing file, blank content or JSON whose root is not an object.
        /// </summary>
        static Dictionary<string, object> ReadJsonDict(string path) { if (!File.Exists(path)) return null; var raw = File.ReadAllText(path, Encoding.UTF8); return DeserializeDict(raw); }
        static Dictionary<string, object> DeserializeDict(string json) { if (string.IsNullOrWhiteSpace(json)) return null; return MakeSerializer().DeserializeObject(json.TrimStart('\uFEFF')) as Dictionary<string, object>; }
        /// <summary>
        /// Writes to a .tmp file first, then File.Replace swaps it in and keeps the previous
        /// version as .bak, so readers never see a half-written file.
        /// </summary>
        static void WriteStringAtomic(string path, string json) { var dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); var tmp = path + ".tmp"; File.WriteAllText(tmp, json, Encoding.UTF8); if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path); }
        /// <summary>
        /// The empty data set has the same five keys that StripExtrasForPc and TagItemsWithUser
        /// produce.
        /// </summary>
        static Dictionary<string, object> EmptyAppDataDict() { return new Dictionary<string, object> { { "Items", new List<object>() }, { "Quizzes", new List<object>() }, { "LastScan", null }, { "LastDeepScan", null }, { "ArchivedHosts", new List<object>() } }; }

        /// <summary>
        /// Unions the archived host lists in argument order, trimming entries and removing
        /// duplicates ignoring case; the first spelling seen wins.
        /// </summary>
        static List<object> ArchivedHostsOf(params Dictionary<string, object>[] sources) {
            var result = new List<object>();
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var src in sources) {
                if (src == null || !src.ContainsKey("ArchivedHosts")) continue;
                // A string is itself enumerable, so a lone string value is skipped rather than
                // split into characters.
                var seq = src["ArchivedHosts"] as System.Collections.IEnumerable; if (seq == null || src["ArchivedHosts"] is string) continue;
                foreach (var u in seq) { var host = (Convert.ToString(u, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim(); if (host.Length <= 0) continue; if (have.Add(host)) result.Add(host); }
            }
            return result;
        }

        public static string GiveawayKey(string url) {
            if (string.IsNullOrWhiteSpace(url)) return "";
            try { var uri = new Uri(url); var host = uri.Host.ToLowerInvariant(); if (host.StartsWith("www.")) host = host.Substring(4); var path = uri.AbsolutePath.TrimEnd('/').ToLowerInvariant(); return host + path; } catch { var s = url.Trim(); int q = s.IndexOf('?'); if (q >= 0) s = s.Substring(0, q); return s.TrimEnd('/').ToLowerInvariant(); }
        }

        /// <summary>
        /// Strings without an offset are read as UTC; unparsable or non-string values give null,
        /// which the merge rules treat as "no timestamp".
        /// </summary>
        static DateTime? ParseUtc(object rawObj) { var raw = rawObj as string; if (string.IsNullOrWhiteSpace(raw)) return null; DateTimeOffset dto; if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dto)) return dto.UtcDateTime; return null; }
        /// <summary>
        /// A lone "-" counts as empty, since NormalizeItem uses it as a placeholder.
        /// </summary>
        static bool HasValue(object rawObj) { var s = rawObj as string; return !string.IsNullOrWhiteSpace(s) && s.Trim() != "-"; }

        static string AsStr(Dictionary<string, object> d, string k) { if (d == null || !d.ContainsKey(k) || d[k] == null) return null; return Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accepts real booleans or "true"/"false" text ignoring case; anything else, including
        /// missing keys, is false.
        /// </summary>
        static bool AsBool(Dictionary<string, object> d, string k) { if (d == null || !d.ContainsKey(k) || d[k] == null) return false; if (d[k] is bool) return (bool)d[k]; bool b; if (bool.TryParse(Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture), out b)) return b; return false; }

        /// <summary>
        /// Copies a fixed list of fields and drops every other key. Missing Joined becomes false,
        /// Creator and Url become "", and Status becomes "unknown".
        /// </summary>
        static Dictionary<string, object> NormalizeItem(Dictionary<string, object> raw) {
            var o = new Dictionary<string, object>(); var fields = new[] { "Creator", "Url", "Status", "Ticket", "PromoCode", "MinimumDeposit", "PrizePool", "Deadline", "LastChecked", "Source", "Error", "Joined", "JoinedAt", "HistorySince", "RenderedAt", "EndsAt", "WonPrize", "ResultsCheckedAt", "WinIdentity" };
            foreach (var f in fields) o[f] = raw != null && raw.ContainsKey(f) ? raw[f] : null;
            if (o["Joined"] == null) o["Joined"] = false;
            if (o["Creator"] == null) o["Creator"] = "";
            if (o["Url"] == null) o["Url"] = "";
            if (o["Status"] == null) o["Status"] = "unknown";
            // Blank detail fields get the "-" placeholder, which HasValue later treats as missing
            // when the two sides are filled from each other.
            foreach (var f in new[] { "Ticket", "PromoCode", "MinimumDeposit", "PrizePool", "Deadline" }) if (string.IsNullOrWhiteSpace(o[f] as string)) o[f] = "-";
            return o;
        }

        /// <summary>
        /// Produces the PC storage shape: normalized items and quizzes, scan timestamps as strings,
        /// and a deduplicated host list.
        /// </summary>
        static Dictionary<string, object> StripExtrasForPc(Dictionary<string, object> data) {
            var items = new List<object>(); foreach (var it in ExtractList(data, "Items")) items.Add(NormalizeItem(it));
            var quizzes = new List<object>(); foreach (var q in ExtractList(data, "Quizzes")) quizzes.Add(NormalizeItem(q));
            return new Dictionary<string, object> { { "Items", items }, { "Quizzes", quizzes }, { "LastScan", AsStr(data, "LastScan") }, { "LastDeepScan", AsStr(data, "LastDeepScan") }, { "ArchivedHosts", ArchivedHostsOf(data) } };
        }

        /// <summary>
        /// Like StripExtrasForPc, but each entry also gets UserId and an Id such as
        /// "SCU-1A2B3C4D::example.com/g/12"; quiz ids add "::quiz::" so a quiz and an item with the
        /// same URL stay distinct.
        /// </summary>
        static Dictionary<string, object> TagItemsWithUser(Dictionary<string, object> data, string userId) {
            var items = new List<object>();
            foreach (var it in ExtractList(data, "Items")) { var n = NormalizeItem(it); var key = GiveawayKey(AsStr(n, "Url")); n["Id"] = userId + "::" + key; n["UserId"] = userId; items.Add(n); }
            var quizzes = new List<object>();
            foreach (var q in ExtractList(data, "Quizzes")) { var n = NormalizeItem(q); var key = GiveawayKey(AsStr(n, "Url")); n["Id"] = userId + "::quiz::" + key; n["UserId"] = userId; quizzes.Add(n); }
            return new Dictionary<string, object> { { "Items", items }, { "Quizzes", quizzes }, { "LastScan", AsStr(data, "LastScan") }, { "LastDeepScan", AsStr(data, "LastDeepScan") }, { "ArchivedHosts", ArchivedHostsOf(data) } };
        }

        /// <summary>
        /// Elements that are not JSON objects are skipped; a missing or null key yields an empty
        /// list.
        /// </summary>
        static List<Dictionary<string, object>> ExtractList(Dictionary<string, object> root, string key) {
            var result = new List<Dictionary<string, object>>(); if (root == null || !root.ContainsKey(key) || root[key] == null) return result;
            var seq = root[key] as System.Collections.IEnumerable; if (seq == null) return result;
            foreach (var obj in seq) { var d = obj as Dictionary<string, object>; if (d != null) result.Add(d); }
            return result;
        }

        /// <summary>
        /// Starts from a's edits and takes b's entry when a lacks the key, or when b's UpdatedAt
        /// parses and is later than a's or a's is unparsable. Ties keep a. Keys compare ignoring
        /// case.
        /// </summary>
        static Dictionary<string, object> MergeEdits(Dictionary<string, object> a, Dictionary<string, object> b) {
            var outEd = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (a != null) foreach (var kv in a) outEd[kv.Key] = kv.Value;
            if (b == null) return outEd;
            foreach (var kv in b) {
                var bd = kv.Value as Dictionary<string, object>; if (bd == null) continue;
                var ad = outEd.ContainsKey(kv.Key) ? outEd[kv.Key] as Dictionary<string, object> : null;
                var au = ad != null ? ParseUtc(AsStr(ad, "UpdatedAt")) : null;
                var bu = ParseUtc(AsStr(bd, "UpdatedAt"));
                if (ad == null || (bu.HasValue && (!au.HasValue || bu.Value > au.Value))) outEd[kv.Key] = bd;
            }
            return outEd;
        }

        /// <summary>
        /// Takes the other side's status when ours is unknown and theirs is active or ended, or
        /// when ours is active, theirs is ended and our deadline is not today or later. The
        /// deadline is copied only if the other side has a real one.
        /// </summary>
        internal static void ApplyStatusGuards(Dictionary<string, object> outItem, Dictionary<string, object> other) {
            var a = AsStr(outItem, "Status") ?? "unknown"; var b = AsStr(other, "Status") ?? "unknown";
            bool otherKnown = b == "active" || b == "ended";
            bool use = (a == "unknown" && otherKnown) || (a == "active" && b == "ended" && !HasFutureDeadline(AsStr(outItem, "Deadline")));
            if (!use) return;
            outItem["Status"] = b;
            outItem["Deadline"] = HasValue(other["Deadline"]) ? other["Deadline"] : outItem["Deadline"];
            outItem["HistorySince"] = other["HistorySince"] ?? outItem["HistorySince"];
        }

        /// <summary>
        /// Copies WonPrize, ResultsCheckedAt and WinIdentity together from the other side when its
        /// check time is later, or equal and only it has a prize. If neither side has a time, a
        /// prize on the other side is still copied.
        /// </summary>
        internal static void ApplyWinResult(Dictionary<string, object> outItem, Dictionary<string, object> other) {
            var a = ParseUtc(AsStr(outItem, "ResultsCheckedAt"));
            var b = ParseUtc(AsStr(other, "ResultsCheckedAt"));
            bool otherHasResult = !string.IsNullOrWhiteSpace(AsStr(other, "WonPrize"));
            bool take = b.HasValue && (!a.HasValue || b.Value > a.Value || (b.Value == a.Value && otherHasResult && string.IsNullOrWhiteSpace(AsStr(outItem, "WonPrize"))));
            if (!take && a.HasValue) return;
            if (!take && !otherHasResult) return;
            outItem["WonPrize"] = other["WonPrize"]; outItem["ResultsCheckedAt"] = other["ResultsCheckedAt"]; outItem["WinIdentity"] = other["WinIdentity"];
        }

        /// <summary>
        /// Compares calendar dates in local time, so a deadline of today still counts as future. An
        /// unparsable or blank deadline counts as not future.
        /// </summary>
        static bool HasFutureDeadline(string deadline) { DateTime dt; if (!string.IsNullOrWhiteSpace(deadline) && DateTime.TryParse(deadline, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dt)) return dt.Date >= DateTime.Now.Date; return false; }

        /// <summary>
        /// Merges items keyed by GiveawayKey, quizzes as a whole list, scan timestamps by recency
        /// and hosts by union; joined edits are merged separately. PcChanged, AddedFromMobile and
        /// UpdatedCount describe what the phone contributed.
        /// </summary>
        static DictMergeResult MergeDicts(Dictionary<string, object> pcData, Dictionary<string, object> mobileData, Dictionary<string, object> pcEdits, Dictionary<string, object> mobileEdits, string userId, string deviceId) {
            var outEditsFinal = MergeEdits(pcEdits, mobileEdits);
            var pcItems = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            // Only the first item per key is kept on each side, and items whose Url yields an
            // empty key are left out of the merged result.
            foreach (var it in ExtractList(pcData, "Items")) { var k = GiveawayKey(AsStr(it, "Url")); if (!string.IsNullOrEmpty(k) && !pcItems.ContainsKey(k)) pcItems[k] = it; }
            var mobileItems = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in ExtractList(mobileData, "Items")) { var k = GiveawayKey(AsStr(it, "Url")); if (!string.IsNullOrEmpty(k) && !mobileItems.ContainsKey(k)) mobileItems[k] = it; }
            var all = pcItems.Keys.Union(mobileItems.Keys, StringComparer.OrdinalIgnoreCase).ToList();
            var merged = new List<object>(); int added = 0, updated = 0; bool pcChanged = false;
            foreach (var k in all) {
                var pc = pcItems.ContainsKey(k) ? pcItems[k] : null; var mob = mobileItems.ContainsKey(k) ? mobileItems[k] : null;
                // Phone-only items are added and counted as new; PC-only items pass through
                // normalized and are not counted.
                if (pc == null && mob != null) { merged.Add(NormalizeItem(mob)); added++; pcChanged = true; continue; }
                if (pc != null && mob == null) { merged.Add(NormalizeItem(pc)); continue; }
                var pL = ParseUtc(AsStr(pc, "LastChecked")); var mL = ParseUtc(AsStr(mob, "LastChecked"));
                bool mWinner = false;
                // The phone's copy wins when its LastChecked parses and is later than the PC's or
                // the PC's is missing.
                if (mL.HasValue) { if (!pL.HasValue || mL.Value > pL.Value) mWinner = true; }
                // On equal timestamps, including both missing, the phone still wins if it knows a
                // status the PC marks unknown; otherwise ties go to the PC.
                if (mL == pL && AsStr(mob, "Status") != "unknown" && AsStr(pc, "Status") == "unknown") mWinner = true;
                pc = NormalizeItem(pc); mob = NormalizeItem(mob);
                var outItem = mWinner ? mob : pc; var other = mWinner ? pc : mob;
                var nOut = NormalizeItem(outItem);
                // Blank detail fields on the winner are filled from the loser, so the result keeps
                // details from both sides.
                foreach (var f in new[] { "Ticket", "PromoCode", "MinimumDeposit", "PrizePool", "Deadline" }) { if (!HasValue(nOut[f]) && HasValue(other[f])) nOut[f] = other[f]; }
                if (string.IsNullOrWhiteSpace(AsStr(nOut, "Creator"))) nOut["Creator"] = other["Creator"];
                if (string.IsNullOrWhiteSpace(AsStr(nOut, "HistorySince")) && other["HistorySince"] != null) nOut["HistorySince"] = other["HistorySince"];
                if (string.IsNullOrWhiteSpace(AsStr(nOut, "RenderedAt")) && other["RenderedAt"] != null) nOut["RenderedAt"] = other["RenderedAt"];
                ApplyStatusGuards(nOut, other);
                ApplyWinResult(nOut, other);
                var pcEdit = pcEdits != null && pcEdits.ContainsKey(k) ? pcEdits[k] as Dictionary<string, object> : null;
                var mobEdit = mobileEdits != null && mobileEdits.ContainsKey(k) ? mobileEdits[k] as Dictionary<string, object> : null;
                // Each side's joined state comes from its explicit edit when present, else from
                // the item. The timestamp is the edit's UpdatedAt, else the item's JoinedAt.
                bool pcJ = pcEdit != null ? AsBool(pcEdit, "Joined") : AsBool(pc, "Joined");
                bool mobJ = mobEdit != null ? AsBool(mobEdit, "Joined") : AsBool(mob, "Joined");
                DateTime? pcT = pcEdit != null ? ParseUtc(AsStr(pcEdit, "UpdatedAt")) : ParseUtc(AsStr(pc, "JoinedAt"));
                DateTime? mobT = mobEdit != null ? ParseUtc(AsStr(mobEdit, "UpdatedAt")) : ParseUtc(AsStr(mob, "JoinedAt"));
                // The later timestamp decides Joined, and ties go to the PC. With no timestamps at
                // all, the item counts as joined if either side says so. Unjoined results clear
                // JoinedAt.
                if (pcT.HasValue && mobT.HasValue) {
                    if (mobT.Value > pcT.Value) { nOut["Joined"] = mobJ; nOut["JoinedAt"] = mobJ ? (mob["JoinedAt"] ?? mobEdit["UpdatedAt"]) : null; }
                    else { nOut["Joined"] = pcJ; nOut["JoinedAt"] = pcJ ? (pc["JoinedAt"] ?? pcEdit["UpdatedAt"]) : null; }
                } else if (mobT.HasValue) { nOut["Joined"] = mobJ; nOut["JoinedAt"] = mobJ ? (mob["JoinedAt"] ?? mobEdit["UpdatedAt"]) : null; }
                else if (pcT.HasValue) { nOut["Joined"] = pcJ; nOut["JoinedAt"] = pcJ ? (pc["JoinedAt"] ?? pcEdit["UpdatedAt"]) : null; }
                else { bool j = AsBool(pc, "Joined") || AsBool(mob, "Joined"); nOut["Joined"] = j; nOut["JoinedAt"] = j ? (pc["JoinedAt"] ?? mob["JoinedAt"]) : null; }
                // An item counts as updated when its joined state differs from the PC's or the
                // phone's copy won; new items are counted only in added.
                if (AsBool(nOut, "Joined") != AsBool(pc, "Joined") || mWinner) { pcChanged = true; updated++; }
                merged.Add(nOut);
            }
            // Quizzes are not merged per item: the phone's list replaces the PC's when the PC has
            // none, or when the phone's LastScan is later.
            var pcQ = ExtractList(pcData, "Quizzes"); var mQ = ExtractList(mobileData, "Quizzes");
            var pLS = ParseUtc(AsStr(pcData, "LastScan")); var mLS = ParseUtc(AsStr(mobileData, "LastScan"));
            // For example, with 5 PC quizzes, 4 phone quizzes and phone LastScan an hour later,
            // the phone's 4 are used; with no phone LastScan, the PC's 5 stay.
            bool useMobQ = mQ.Count > 0 && (pcQ.Count == 0 || (mLS.HasValue && (!pLS.HasValue || mLS.Value > pLS.Value)));
            var mergedQ = new List<object>();
            if (useMobQ) { foreach (var x in mQ) mergedQ.Add(NormalizeItem(x)); pcChanged = true; }
            else { foreach (var x in pcQ) mergedQ.Add(NormalizeItem(x)); }
            // Each of LastScan and LastDeepScan is taken from whichever side's value parses as
            // later, with the PC's kept on ties or when the phone's is missing.
            var pDS = ParseUtc(AsStr(pcData, "LastDeepScan")); var mDS = ParseUtc(AsStr(mobileData, "LastDeepScan"));
            var resObj = new Dictionary<string, object> {
                { "Items", merged }, { "Quizzes", mergedQ },
                { "LastScan", (mLS.HasValue && (!pLS.HasValue || mLS.Value > pLS.Value)) ? AsStr(mobileData, "LastScan") : AsStr(pcData, "LastScan") },
                { "LastDeepScan", (mDS.HasValue && (!pDS.HasValue || mDS.Value > pDS.Value)) ? AsStr(mobileData, "LastDeepScan") : AsStr(pcData, "LastDeepScan") },
                { "ArchivedHosts", ArchivedHostsOf(pcData, mobileData) }
            };
            // New hosts from the phone grow the union beyond the PC's own list, which marks the PC
            // data as changed.
            if (((IList<object>)resObj["ArchivedHosts"]).Count != ArchivedHostsOf(pcData).Count) pcChanged = true;
            return new DictMergeResult { Data = resObj, Edits = outEditsFinal, PcChanged = pcChanged, AddedFromMobile = added, UpdatedCount = updated };
        }

        /// <summary>
        /// Reads one HTTP/1.1 request by hand: the header up to the blank line, then exactly
        /// Content-Length bytes of body. It returns false only on an early close or an unusable
        /// request line.
        /// </summary>
        static bool ReadHttpRequest(NetworkStream stream, out string method, out string path, out Dictionary<string, string> headers, out string body) {
            method = "";
            path = "";
            body = "";
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var ms = new MemoryStream();
            int state = 0;
            // The header is capped at 64 KiB; if no blank line arrives by then, parsing goes on
            // with what was read.
            while (ms.Length < 65536) {
                int b = stream.ReadByte();
                if (b == -1) return false;
                ms.WriteByte((byte)b);
                // The state counts progress through CR LF CR LF: 1 after CR, 2 after CR LF, 3
                // after CR LF CR. Any other byte resets it to 0, or to 1 if it is a CR.
                if (state == 0 && b == 13) state = 1;
                else if (state == 1 && b == 10) state = 2;
                else if (state == 2 && b == 13) state = 3;
                else if (state == 3 && b == 10) break;
                else state = (b == 13) ? 1 : 0;
            }

            var header = Encoding.ASCII.GetString(ms.ToArray());
            var lines = header.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return false;
            // "POST /sync?x=1 HTTP/1.1" gives method "POST" and path "/sync"; the query string is
            // discarded.
            var rl = lines[0].Trim().Split(' ');
            if (rl.Length < 2) return false;
            method = rl[0].ToUpperInvariant();
            path = rl[1].Split('?')[0];

            int contentLength = 0;
            for (int i = 1; i < lines.Length; i++) {
                int c = lines[i].IndexOf(':');
                if (c <= 0) continue;
                var key = lines[i].Substring(0, c).Trim();
                var val = lines[i].Substring(c + 1).Trim();
                // Repeated header names keep the last value, matched ignoring case.
                headers[key] = val;
                if (string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out contentLength);
            }

            if (contentLength > 0) {
                // The body is capped at 32 MiB; longer bodies are cut off and the rest stays
                // unread on the socket.
                int maxB = Math.Min(contentLength, 33554432);
                var buf = new byte[maxB];
                int rd = 0;
                while (rd < maxB) {
                    int rr = stream.Read(buf, rd, maxB - rd);
                    // If the client closes early, the bytes received so far are decoded as UTF-8
                    // and returned as the body.
                    if (rr <= 0) break;
                    rd += rr;
                }
                body = Encoding.UTF8.GetString(buf, 0, rd);
            }
            return true;
        }

        static Task WriteJsonResponseAsync(NetworkStream stream, int code, string json) { return WriteTextResponseAsync(stream, code, "application/json; charset=utf-8", json); }

        /// <summary>
        /// Writes the status line, the headers and the UTF-8 body, with a Content-Length that
        /// counts bytes, not characters. Codes other than 200, 403 and 404 get the "Internal Server
        /// Error" reason text.
        /// </summary>
        static async Task WriteTextResponseAsync(NetworkStream stream, int code, string contentType, string text) {
            var bytes = Encoding.UTF8.GetBytes(text ?? ""); string status = code == 200 ? "OK" : (code == 403 ? "Forbidden" : (code == 404 ? "Not Found" : "Internal Server Error"));
            var headerStr = "HTTP/1.1 " + code + " " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(headerStr);
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The activity log receives the bare message, while OnLog subscribers receive it with a
        /// local time prefix. Both run on the calling thread, which may be a thread-pool thread.
        /// </summary>
        void Log(string msg) { var line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg; ActivityLog.Write("SYNC", msg); var h = OnLog; if (h != null) h(line); }
        /// <summary>
        /// Subscribers run on whatever thread changed the state, often a thread-pool thread during
        /// syncs, so UI handlers must marshal themselves.
        /// </summary>
        void RaiseStateChanged() { var h = OnStateChanged; if (h != null) h(); }
        public void Dispose() { StopServer(); }
    }
}
