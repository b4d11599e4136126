// Test helpers: a fresh data folder per test, a message pump, the control tree, modal dialogs and
// plain HTTP to the sync server on loopback.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SkinClubGiveawayDesktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every helper works on process-wide state (environment variables, the open forms, one fixed TCP
/// port), so the tests have to run one at a time, as the assembly attribute above sets.
/// </summary>
static class TestEnv
{
    // Points XDG_CONFIG_HOME (the application-data folder under Mono) at a new folder.
    public static string NewDataDir()
    {
        // Each call makes a new random folder, so no test sees another test's files.
        string root = Path.Combine(Path.GetTempPath(), "scgw-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        // DataStore.DataDir is read after the variable is set, so it resolves under the new root.
        Directory.CreateDirectory(DataStore.DataDir);
        return DataStore.DataDir;
    }

    /// <summary>
    /// The condition is checked before any pumping. Between checks, window messages run, so timers
    /// and UI callbacks progress on this thread, and the test fails once timeoutMs has passed.
    /// </summary>
    public static void Pump(Func<bool> until, int timeoutMs = 8000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!until())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Wait(int ms) { Stopwatch watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }

    /// <summary>
    /// Depth-first: each child is tested before its own descendants and the first match wins; null
    /// comes back when nothing matches.
    /// </summary>
    public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            T hit = child as T;
            if (hit != null && (match == null || match(hit))) return hit;
            hit = Find(child, match);
            if (hit != null) return hit;
        }
        return null;
    }

    public static UiButton Button(Control root, string text) { return Find<UiButton>(root, b => b.Text == text); }

    public static string Log(Control root) { return Find<TextBox>(root, t => t.ReadOnly).Text; }

    // Runs `act` on the next modal window that opens, from inside its message loop.
    public static void OnDialog(Action<Form> act)
    {
        // A Forms timer ticks on the UI thread even inside a modal dialog's own message loop, so
        // this must be called before the click that opens the dialog and blocks.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            // The timer is stopped before act is called, so act runs once.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (dialog == null) return;
            timer.Stop();
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    public static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

    public static Dictionary<string, object> Parse(string json) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json); }

    // The items of a merge result's AppData, by URL.
    public static Dictionary<string, Dictionary<string, object>> Items(string resultJson, string list = "Items")
    {
        // Items are keyed by Url, so duplicate Urls make ToDictionary throw.
        object[] items = (object[])((Dictionary<string, object>)Parse(resultJson)["AppData"])[list];
        return items.Cast<Dictionary<string, object>>().ToDictionary(i => (string)i["Url"]);
    }

    // One HTTP request to the sync server on loopback: the status code and the body.
    public static Tuple<int, string> Http(string method, string path, string body = null, string token = null)
    {
        // ReadToEnd returns only once the server closes the connection.
        using (TcpClient client = new TcpClient("127.0.0.1", WirelessSyncService.DefaultPort))
        {
            byte[] content = Encoding.UTF8.GetBytes(body ?? "");
            // Content-Length counts UTF-8 bytes, not characters.
            string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + content.Length + "\r\n"
                + (token != null ? "X-Sync-Token: " + token + "\r\n" : "") + "\r\n";
            NetworkStream stream = client.GetStream();
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            string reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            int split = reply.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            // The status is the second space-separated word, so "HTTP/1.1 403 Forbidden" gives
            // 403; the body is whatever follows the first blank line.
            return Tuple.Create(int.Parse(reply.Split(' ')[1]), reply.Substring(split + 4));
        }
    }
}
