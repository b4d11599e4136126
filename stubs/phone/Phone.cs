/*
 * Stand-in for the phone app's Wi-Fi sync end, the peer of the PC's Find Phone on Wi-Fi. It is not
 * the phone app: it serves on port 47821 what its data file holds and saves what the PC sends back.
 *   GET  /ping    who the phone is and which pairing token it holds
 *   GET  /export  the phone's payload: UserId, UserName, DeviceId, AppData and JoinedEdits
 *   POST /apply   the PC's merged AppData and JoinedEdits, saved into the data file when the
 *                 X-Sync-Token header is the paired token
 * Usage: SkinClubPhone.exe DATA_FILE USER_ID PAIR_TOKEN [USER_NAME]
 * The data file is {"AppData": {...}, "JoinedEdits": {...}}; a missing file is an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Phone
{
    const int Port = 47821;

    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: SkinClubPhone.exe DATA_FILE USER_ID PAIR_TOKEN [USER_NAME]");
            return 2;
        }
        string dataFile = args[0], userId = args[1], token = args[2];
        string userName = args.Length > 3 ? args[3] : userId;
        JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + Port + "/");
        listener.Start();
        Console.WriteLine("Phone stand-in serving " + dataFile + " on port " + Port);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            int status = 200;
            object reply;
            string path = request.HttpMethod + " " + request.Url.AbsolutePath;
            if (path == "GET /ping")
            {
                reply = new Dictionary<string, object> {
                    { "app", "SkinClubGWMobile" }, { "userId", userId }, { "userName", userName },
                    { "pairToken", token }, { "model", "Phone stand-in (" + Environment.MachineName + ")" } };
            }
            else if (path == "GET /export")
            {
                Dictionary<string, object> saved = Load(json, dataFile);
                reply = new Dictionary<string, object> {
                    { "UserId", userId }, { "UserName", userName }, { "DeviceId", "PHONE-" + userId },
                    { "AppData", saved["AppData"] }, { "JoinedEdits", saved["JoinedEdits"] } };
            }
            else if (path == "POST /apply" && request.Headers["X-Sync-Token"] != token)
            {
                status = 403;
                reply = new Dictionary<string, object> { { "ok", false }, { "error", "Not paired with this token." } };
            }
            else if (path == "POST /apply")
            {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                Dictionary<string, object> sent = json.DeserializeObject(body) as Dictionary<string, object>;
                object appData, edits;
                if (sent == null || !sent.TryGetValue("AppData", out appData) || appData == null)
                {
                    status = 400;
                    reply = new Dictionary<string, object> { { "ok", false }, { "error", "No AppData sent." } };
                }
                else
                {
                    sent.TryGetValue("JoinedEdits", out edits);
                    File.WriteAllText(dataFile, json.Serialize(new Dictionary<string, object> {
                        { "AppData", appData }, { "JoinedEdits", edits ?? new Dictionary<string, object>() } }));
                    Console.WriteLine("Saved the PC's merged list into " + dataFile);
                    reply = new Dictionary<string, object> { { "ok", true } };
                }
            }
            else
            {
                status = 404;
                reply = new Dictionary<string, object> { { "ok", false }, { "error", "Not found" } };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    static Dictionary<string, object> Load(JavaScriptSerializer json, string dataFile)
    {
        Dictionary<string, object> saved = File.Exists(dataFile)
            ? json.DeserializeObject(File.ReadAllText(dataFile, Encoding.UTF8)) as Dictionary<string, object>
            : null;
        saved = saved ?? new Dictionary<string, object>();
        if (!saved.ContainsKey("AppData")) saved["AppData"] = new Dictionary<string, object> { { "Items", new object[0] } };
        if (!saved.ContainsKey("JoinedEdits")) saved["JoinedEdits"] = new Dictionary<string, object>();
        return saved;
    }
}
