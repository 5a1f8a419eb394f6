using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// JSON over HTTP to the server; called on background threads.
/// </summary>
static class Rete
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// Sends the JSON body and gives the HTTP status, with the reply read for error statuses too; 0 when
    /// no answer came.
    /// </summary>
    public static int Chiama(string url, string method, string body, int timeoutMs, out string reply)
    {
        reply = null;
        try
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            q.Method = method; q.Timeout = q.ReadWriteTimeout = timeoutMs; q.ContentType = "application/json; charset=utf-8";
            if (body != null) { var b = Encoding.UTF8.GetBytes(body); using (var s = q.GetRequestStream()) s.Write(b, 0, b.Length); }
            HttpWebResponse r;
            try { r = (HttpWebResponse)q.GetResponse(); }
            catch (WebException e) when (e.Response != null) { r = (HttpWebResponse)e.Response; }
            using (r) using (var l = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) { reply = l.ReadToEnd(); return (int)r.StatusCode; }
        }
        catch (Exception e) { Program.Log("rete", url + " " + e.Message); return 0; }
    }

    /// <summary>
    /// The JSON object as a Dictionary; null for null or bad JSON.
    /// </summary>
    public static Dictionary<string, object> Oggetto(string json)
    {
        try { return json == null ? null : Json.Deserialize<Dictionary<string, object>>(json); } catch { return null; }
    }

    public static string GetString(Dictionary<string, object> d, string key) => d != null && d.TryGetValue(key, out var o) ? o as string : null;

    public static List<object> GetList(Dictionary<string, object> d, string key) =>
        d != null && d.TryGetValue(key, out var o) && o is IEnumerable l && !(o is string) ? l.Cast<object>().ToList() : new List<object>();
}
