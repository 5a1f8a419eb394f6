// Stands in for the Vetrino server, which is not here: answers /api/smista, /api/schermo, /api/chat and,
// started with --robot, asks for the robot check at /turnstile. Each answer is worked out from the request.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public class Server
{
    public bool Robot;
    private readonly HttpListener ascolto = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private readonly Dictionary<string, Dictionary<string, object>> sessioni = new Dictionary<string, Dictionary<string, object>>();
    private readonly HashSet<string> gettoni = new HashSet<string>();

    /// <summary>
    /// Answers one request at a time, on a thread of its own.
    /// </summary>
    public Server(int porta)
    {
        ascolto.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        ascolto.Prefixes.Add("http://localhost:" + porta + "/");
        ascolto.Start();
        new Thread(() => { for (;;) Rispondi(ascolto.GetContext()); }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Server.exe [port] [--robot]; 8787 by default.
    /// </summary>
    public static void Main(string[] args)
    {
        int porta = int.TryParse(args.FirstOrDefault(a => a != "--robot"), out var p) ? p : 8787;
        new Server(porta) { Robot = args.Contains("--robot") };
        Console.WriteLine("http://127.0.0.1:" + porta + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    private static Dictionary<string, object> Errore(string e) => new Dictionary<string, object> { ["error"] = e };

    /// <summary>
    /// True when the text asks how or where to do something on the PC.
    /// </summary>
    private static bool Schermo(string t) => Regex.IsMatch(t ?? "", @"\b(come|dove|apri|clic\w*|how|where|open|click)\b", RegexOptions.IgnoreCase);

    private static string[] Parole(object t) => Regex.Split(((t as string) ?? "").ToLowerInvariant(), @"\W+").Where(p => p.Length > 0).ToArray();

    private void Rispondi(HttpListenerContext c)
    {
        int stato = 200;
        object r;
        string percorso = c.Request.Url.AbsolutePath, tipo = "application/json; charset=utf-8";
        try
        {
            var q = c.Request.HasEntityBody ? json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()) : new Dictionary<string, object>();
            q.TryGetValue("testo", out var testo);
            if (percorso == "/api/smista") r = new Dictionary<string, object> { ["schermo"] = Schermo(testo as string) };
            else if (percorso == "/api/chat") r = new Dictionary<string, object> { ["bolle"] = new[] { Chat(q) }, ["schermo"] = Schermo(testo as string) };
            else if (percorso == "/api/schermo") r = Passo(q, ref stato);
            else if (percorso == "/turnstile")
            {
                var g = Guid.NewGuid().ToString("N");
                gettoni.Add(g);
                tipo = "text/html; charset=utf-8";
                r = "<html><body><p>Vetrino</p><button onclick=\"location='/turnstile?token=" + g + "'\">Non sono un robot</button></body></html>";
            }
            else { stato = 404; r = Errore("not found"); }
        }
        catch (Exception e) { stato = 400; r = Errore(e.Message); }
        var b = Encoding.UTF8.GetBytes(r as string ?? json.Serialize(r));
        c.Response.StatusCode = stato; c.Response.ContentType = tipo;
        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
        Console.WriteLine(c.Request.HttpMethod + " " + percorso + " " + stato);
    }

    /// <summary>
    /// Says what came: the screenshot's size in pixels, else the text's words.
    /// </summary>
    private static string Chat(Dictionary<string, object> q)
    {
        if (q.TryGetValue("immagine", out var im))
            using (var i = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)im))))
                return "Ho ricevuto il tuo schermo: " + i.Width + "×" + i.Height + " pixel.";
        return "Hai scritto: " + string.Join(" ", Parole(q["testo"]));
    }

    /// <summary>
    /// One step of a screen session: a new one targets the label that shares most words with the
    /// text; with an id, "fatto" ends it and anything else points at the same target again.
    /// </summary>
    private Dictionary<string, object> Passo(Dictionary<string, object> q, ref int stato)
    {
        var jpeg = Convert.FromBase64String(q.TryGetValue("immagine", out var im) ? im as string ?? "" : "");
        if (Robot && !(q.TryGetValue("turnstile", out var t) && gettoni.Contains(t as string ?? ""))) { stato = 429; return new Dictionary<string, object> { ["code"] = "robot", ["error"] = "robot check needed" }; }
        if (jpeg.Length < 3 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF) { stato = 400; return Errore("immagine is not a JPEG"); }
        var parole = Parole(q["testo"]);
        Dictionary<string, object> segno;
        string id = q.TryGetValue("id", out var i) ? i as string : null, bolla;
        if (id == null)
        {
            var scritte = (q.TryGetValue("parole", out var s) ? s as IEnumerable : null)?.OfType<Dictionary<string, object>>().ToList() ?? new List<Dictionary<string, object>>();
            segno = scritte.OrderByDescending(d => Parole(d["t"]).Intersect(parole).Count()).FirstOrDefault();
            if (segno == null || !Parole(segno["t"]).Intersect(parole).Any())
                return new Dictionary<string, object> { ["fine"] = true, ["bolle"] = new[] { "Non l'ho trovato tra le " + scritte.Count + " scritte che vedo." } };
            id = Guid.NewGuid().ToString("N");
            sessioni[id] = segno;
            bolla = "Premi «" + segno["t"] + "».";
        }
        else
        {
            if (!sessioni.TryGetValue(id, out segno)) { stato = 404; return Errore("unknown session"); }
            if (Regex.IsMatch((string)q["testo"], @"^\s*(fatto|ok|ho fatto)", RegexOptions.IgnoreCase))
            {
                sessioni.Remove(id);
                return new Dictionary<string, object> { ["fine"] = true, ["id"] = id, ["bolle"] = new[] { "Bene, fatto!" } };
            }
            double x = Convert.ToDouble(segno["x"]) + Convert.ToDouble(segno["w"]) / 2, y = Convert.ToDouble(segno["y"]) + Convert.ToDouble(segno["h"]) / 2;
            bolla = "«" + segno["t"] + "» è " + (y < 0.5 ? "in alto" : "in basso") + " a " + (x < 0.5 ? "sinistra" : "destra") + ".";
        }
        var b = new Dictionary<string, object> { ["x"] = segno["x"], ["y"] = segno["y"], ["w"] = segno["w"], ["h"] = segno["h"] };
        return new Dictionary<string, object> { ["fine"] = false, ["id"] = id, ["bolle"] = new[] { bolla }, ["bersaglio"] = b, ["segni"] = new[] { b } };
    }
}
