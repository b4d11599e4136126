/*
 * Derives giveaway facts from page links and stored codes, and gives forms a painted backdrop that
 * keeps up with resizing. GiveawayInfo reads a six-digit ddMMyy slug and a www-stripped host from
 * each link. The date and host drive LatestPerCreator, which keeps one item per host, and
 * RepairEntryCodes, which rewrites PromoCode and MinimumDeposit in place and reports whether
 * anything changed. ThemedForm keeps one backdrop bitmap at least as large as its client area; it
 * renders synchronously when the bitmap is too small, and otherwise re-renders on a thread pool
 * task after a 250 ms pause and swaps the result in on the UI thread. During a border drag its
 * layout stays suspended and is caught up 120 ms after the size last changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SkinClubGiveawayDesktop
{
    // A giveaway's link path carries its date (ddMMyy), and only one giveaway is
    // kept per creator, keyed by the link's host.
    public static class GiveawayInfo
    {
        /// <summary>
        /// Matches the first run of exactly six digits that follows a slash and is followed by a
        /// slash, the end or a query, so "/g/123456?x" yields "123456" while "/g/1234567/" matches
        /// nothing.
        /// </summary>
        static readonly Regex UrlSlugRegex = new Regex(@"/(\d{6})(?:/|$|\?)", RegexOptions.Compiled);

        public static string UrlSlug(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            Match m = UrlSlugRegex.Match(url);
            return m.Success ? m.Groups[1].Value : null;
        }

        public static bool HasCode(string code)
        {
            // A lone "-" is the stored placeholder for no code, so it counts as absent just like
            // null or blank text.
            return !string.IsNullOrWhiteSpace(code) && code.Trim() != "-";
        }

        static readonly Regex EntryCodeRegex =
            new Regex(@"^LP-(.+)-(\d{6})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsEntryCodeFor(string code, string url)
        {
            if (!HasCode(code)) return false;
            string slug = UrlSlug(url);
            // Links without a slug accept any present code. Dated links need the LP-<text>-<six
            // digits> shape, ignoring case and surrounding spaces, and the trailing digits are not
            // compared with the slug.
            return slug == null || EntryCodeRegex.IsMatch(code.Trim());
        }

        public static string EntryCodeOrDash(string code, string url)
        {
            // A code that passes is returned as stored, untrimmed.
            return IsEntryCodeFor(code, url) ? code : "-";
        }

        public static DateTime GiveawayDate(string url)
        {
            string slug = UrlSlug(url);
            DateTime date;
            // Two-digit years follow the invariant calendar's century window. An impossible day or
            // month, such as day 31 in month 02, fails to parse, so a missing slug and an invalid
            // slug both yield DateTime.MinValue, with Kind Unspecified.
            if (slug != null && DateTime.TryParseExact(slug, "ddMMyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return DateTime.MinValue;
        }

        public static string HostKey(string url)
        {
            Uri uri;
            // Text that is not an absolute URI, including null, falls back to the whole lowercased
            // string, so such items group only with identical text.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out uri))
                return (url ?? "").ToLowerInvariant();
            string host = uri.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        // A giveaway with a dated link counts as ended one month after its date,
        // unless that is still in the future; otherwise it ends now.
        public static DateTime FirstSeenEnded(string url, DateTime nowUtc)
        {
            DateTime date = GiveawayDate(url);
            if (date == DateTime.MinValue) return nowUtc;
            // AddMonths clamps to the end of a shorter month, so a date on the 31st can end on the
            // 30th or earlier. The result is labelled UTC without shifting its clock value.
            DateTime windowEnd = DateTime.SpecifyKind(date.AddMonths(1), DateTimeKind.Utc);
            return windowEnd < nowUtc ? windowEnd : nowUtc;
        }

        public static DateTime Recency(GiveawayItem item)
        {
            DateTime time;
            // RoundtripKind keeps a "Z" or offset from the text, so those convert exactly, while
            // text without one has Kind Unspecified and ToUniversalTime treats it as local.
            // HistorySince is preferred, LastChecked is the fallback, and MinValue sorts last.
            if (DateTime.TryParse(item.HistorySince, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out time))
                return time.ToUniversalTime();
            if (DateTime.TryParse(item.LastChecked, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out time))
                return time.ToUniversalTime();
            return DateTime.MinValue;
        }

        // One giveaway per creator, so when a scan returns several the newest URL
        // wins: latest date in the path, then the recorded history or check time
        // (which covers slugless URLs).
        public static List<GiveawayItem> LatestPerCreator(IEnumerable<GiveawayItem> items)
        {
            Dictionary<string, GiveawayItem> byHost = new Dictionary<string, GiveawayItem>(StringComparer.OrdinalIgnoreCase);
            foreach (GiveawayItem item in items)
            {
                string key = HostKey(item.Url);
                GiveawayItem existing;
                // The first item seen for a host stays unless a later one is strictly newer, so on
                // a full tie the earlier item in the sequence wins.
                if (!byHost.TryGetValue(key, out existing) || IsNewer(item, existing))
                    byHost[key] = item;
            }
            return byHost.Values.ToList();
        }

        static bool IsNewer(GiveawayItem a, GiveawayItem b)
        {
            // Slugless links date to MinValue, so any dated link beats them. Recency only decides
            // between equal dates, including two slugless links.
            int byDate = GiveawayDate(a.Url).CompareTo(GiveawayDate(b.Url));
            if (byDate != 0) return byDate > 0;
            return Recency(a) > Recency(b);
        }

        // Data healing for saved records with a dated link:
        //  - A code that is not an LP entry code is reset to "-" (and the minimum
        //    deposit too when the code ends in a date).
        //  - An ended giveaway without a code gets its entry code restored when a
        //    valid LP code is stored under the same host.
        public static bool RepairEntryCodes(AppData data)
        {
            bool changed = false;

            // Host -> entry-path number, from good saved LP entry codes.
            Dictionary<string, string> repairNumbers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Builds a map from host to the middle part of a valid LP code, taking only items with
            // dated links; a later item for the same host overwrites an earlier one. The greedy
            // group stops only before the last dash and six digits, so "LP-AB-CD-" plus six digits
            // yields "AB-CD".
            foreach (GiveawayItem item in data.Items)
            {
                if (item == null || !IsEntryCodeFor(item.PromoCode, item.Url) || UrlSlug(item.Url) == null)
                    continue;
                Match lp = EntryCodeRegex.Match(item.PromoCode.Trim());
                if (lp.Success) repairNumbers[HostKey(item.Url)] = lp.Groups[1].Value;
            }

            foreach (GiveawayItem item in data.Items)
            {
                if (item == null) continue;
                string slug = UrlSlug(item.Url);
                if (slug == null) continue;

                // Runs before the restore step, so a code reset here can be rebuilt for an ended
                // item in the same pass.
                if (HasCode(item.PromoCode) && !IsEntryCodeFor(item.PromoCode, item.Url))
                {
                    // A trailing dash and six digits mark a code that carried a date, and only
                    // then is MinimumDeposit cleared along with it.
                    Match trailing = Regex.Match(item.PromoCode.Trim(), @"-(\d{6})$");
                    item.PromoCode = "-";
                    if (trailing.Success) item.MinimumDeposit = "-";
                    changed = true;
                }

                // Only ended items with a dated link and no code are restored; the status check
                // ignores case.
                if (!HasCode(item.PromoCode)
                    && string.Equals(item.Status, "ended", StringComparison.OrdinalIgnoreCase)
                    && repairNumbers.TryGetValue(HostKey(item.Url), out string number))
                {
                    // The rebuilt code joins the host's saved middle part with this item's own
                    // slug, so a saved "ABC" and slug S give "LP-ABC-S".
                    item.PromoCode = "LP-" + number + "-" + slug;
                    changed = true;
                }
            }
            // True whenever any item was rewritten, so the caller can decide whether to save.
            return changed;
        }
    }

    // A form that paints a rendered backdrop behind its controls. The backdrop
    // follows the window size and is re-rendered in the background after a resize.
    public class ThemedForm : Form, IBackdropHost
    {
        /// <summary>
        /// Owned by the form: it is replaced only in Swap and disposed there or in Dispose, and
        /// BackdropVersion rises by one per replacement.
        /// </summary>
        Bitmap backdrop;
        int backdropVersion;
        /// <summary>
        /// rendering is true while a background render is in flight, and renderAgain records a
        /// relayout request that arrived meanwhile. Both are touched only on the UI thread.
        /// </summary>
        bool rendering;
        bool renderAgain;
        public Bitmap Backdrop { get { return backdrop; } }
        public int BackdropVersion { get { return backdropVersion; } }
        protected virtual bool HeroArt { get { return true; } }

        // The exact client size the current backdrop was painted for.
        Size laidOutFor = Size.Empty;
        /// <summary>
        /// Windows Forms timers tick on the UI thread, so their handlers may touch the form
        /// directly.
        /// </summary>
        readonly Timer relayout = new Timer();

        // While the user drags a resize border the layout stays suspended; this timer
        // catches the control tree up to the current size shortly after the size
        // last changed.
        readonly Timer dragLayout = new Timer();
        /// <summary>
        /// Holds the client size the control tree was last laid out at; CatchUpLayout compares
        /// against it.
        /// </summary>
        Size laidOutClient = Size.Empty;
 
        public ThemedForm()
        {
            DoubleBuffered = true;
            BackColor = Ui.Bg;
            ForeColor = Ui.Text;
            relayout.Interval = 250;
            // Each tick stops its own timer, making both timers one-shot delays that OnSizeChanged
            // restarts.
            relayout.Tick += delegate { relayout.Stop(); RelayoutInBackground(); };
            dragLayout.Interval = 120;
            dragLayout.Tick += delegate { dragLayout.Stop(); if (inSizeMove) CatchUpLayout(); };
        }

        // Suspend the layout while the border is held and resume it once the resize ends.
        bool inSizeMove;
        protected override void OnResizeBegin(EventArgs e)
        {
            base.OnResizeBegin(e);
            // The flag keeps SuspendLayout and ResumeLayout paired once per drag, so the suspend
            // count stays balanced.
            if (inSizeMove) return;
            inSizeMove = true;
            laidOutClient = ClientSize;
            SuspendLayout();
        }
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            if (!inSizeMove) return;
            inSizeMove = false;
            // A pending catch-up is dropped because ResumeLayout(true) lays the controls out at
            // the final size here.
            dragLayout.Stop();
            ResumeLayout(true);
            laidOutClient = ClientSize;
        }

        // Lays out the control tree if its size no longer matches the window, then
        // suspends the layout again for the rest of the drag.
        void CatchUpLayout()
        {
            // Resuming and then suspending again keeps the count balanced while letting one layout
            // pass run at the current size.
            if (ClientSize == laidOutClient) return;
            ResumeLayout(true);
            laidOutClient = ClientSize;
            SuspendLayout();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Size client = ClientSize;
            if (client.Width <= 0 || client.Height <= 0) return;   // minimized
            if (inSizeMove)
            {
                // The relayout is frozen for the whole drag: catch up when the border
                // settles, not per step.
                dragLayout.Stop();
                // Restarting on every step makes the catch-up fire only after the size has stayed
                // still for 120 ms.
                dragLayout.Start();
            }
            // A missing or too-small bitmap would leave area unpainted, so it is rendered at once
            // on the UI thread. A bitmap that still covers the client is kept and re-rendered only
            // after the 250 ms debounce.
            if (backdrop == null || backdrop.Width < client.Width || backdrop.Height < client.Height)
                Swap(BackdropArt.Render(CanvasSize(client), client, HeroArt), client);
            else if (client != laidOutFor)
            {
                relayout.Stop();
                relayout.Start();
            }
        }

        // Fixed dialogs keep the client size; other forms render at least the size of
        // the largest screen so the backdrop still covers the window while it grows.
        Size CanvasSize(Size client)
        {
            // For a sizable form on screens of 1920x1080 and 1080x1920 the canvas is 1920x1920,
            // because width and height are maximised separately; a larger client still wins.
            if (FormBorderStyle == FormBorderStyle.FixedDialog) return client;
            int width = client.Width, height = client.Height;
            foreach (Screen screen in Screen.AllScreens)
            {
                width = Math.Max(width, screen.Bounds.Width);
                height = Math.Max(height, screen.Bounds.Height);
            }
            return new Size(width, height);
        }

        void RelayoutInBackground()
        {
            // BeginInvoke needs a live handle, so no render starts without one.
            if (IsDisposed || !IsHandleCreated) return;
            if (rendering) { renderAgain = true; return; }
            Size client = ClientSize;
            // laidOutFor is checked again because a queued rerun or timer tick may find that the
            // backdrop already matches.
            if (client.Width <= 0 || client.Height <= 0 || client == laidOutFor) return;
            rendering = true;
            // Size and HeroArt are read here on the UI thread and captured, so the task never
            // reads form properties.
            Size canvas = CanvasSize(client);
            bool hero = HeroArt;
            Task.Run(delegate
                     {
                         Bitmap art = null;
                         try
                         {
                             // A failed render leaves art null and laidOutFor unchanged, so a
                             // later resize tries again.
                             art = BackdropArt.Render(canvas, client, hero);
                         }
                         catch (Exception ex) { Diag.Swallow("Drawing the background", ex); }
                         try
                         {
                             // Marshals the result to the UI thread, where rendering is cleared
                             // and the bitmap is swapped in; if posting fails, the outer catch
                             // disposes the bitmap.
                             BeginInvoke((Action)delegate
                                 {
                                     rendering = false;
                                     // If the form was disposed while the work ran, there is no one to dispose the result.
                                     if (art != null && !IsDisposed) Swap(art, client);
                                     else if (art != null) art.Dispose();
                                     // A resize that landed meanwhile is relaid again here rather than
                                     // lost: the relayout skipped it while rendering was still set.
                                     if (renderAgain) { renderAgain = false; RelayoutInBackground(); }
                                 });
                         }
                         catch (Exception) { if (art != null) art.Dispose(); }
                     });
        }

        void Swap(Bitmap art, Size layout)
        {
            Bitmap old = backdrop;
            backdrop = art;
            laidOutFor = layout;
            backdropVersion++;
            // The old bitmap is disposed only after the field points at the new one, and
            // Invalidate(true) repaints child controls too.
            if (old != null) old.Dispose();
            Invalidate(true);
        }

        // Copies the clipped area straight from the backdrop, unscaled.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (backdrop == null)
            {
                e.Graphics.Clear(Ui.Bg);
                return;
            }
            Rectangle clip = e.ClipRectangle;
            // SourceCopy overwrites instead of blending, and equal source and destination
            // rectangles with NearestNeighbor copy pixels one to one. A backdrop larger than the
            // client simply shows its top-left part.
            e.Graphics.CompositingMode = CompositingMode.SourceCopy;
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(backdrop, clip, clip, GraphicsUnit.Pixel);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs on every handle creation, so a recreated handle gets Ui.DarkTitleBar again.
            Ui.DarkTitleBar(Handle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                relayout.Dispose();
                dragLayout.Dispose();
                // Clearing the field stops Backdrop from handing out a disposed bitmap after
                // disposal.
                if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
            }
            base.Dispose(disposing);
        }
    }
}
