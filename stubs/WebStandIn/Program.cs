// WebStandIn: a local stand-in for the QuataTo launcher's web backend, the Steam web
// endpoints it calls and the game servers' A2S_INFO replies. It is NOT the real services:
// every answer is read from a data folder (layout in README.md), and only what the
// launcher asks is answered (anything else is 404; a known path whose data file is
// missing is 500, except collections.json and profiles.json, which count as empty). Point the launcher at it with QUATATO_API_BASE=http://127.0.0.1:<port>.
//
//   dotnet WebStandIn.dll <port> <data folder>
//
// Prints "listening on ..." once the HTTP port and every A2S port are bound.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: WebStandIn <port> <data folder>");
    return 2;
}
var data = Path.GetFullPath(args[1]);
var unlocked = new ConcurrentDictionary<string, bool>(); // sessionids that sent the right parental PIN

// A2S_INFO: one UDP responder per server of servers.json that has an "a2s" object.
foreach (var s in Load("servers.json") as JsonArray ?? [])
    if (s?["a2s"] is JsonObject a2s && int.TryParse((string?)s["queryPort"], out var qp))
        _ = ServeA2S(new UdpClient(new IPEndPoint(IPAddress.Loopback, qp)), a2s);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

async Task Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    var q = HttpUtility.ParseQueryString(req.Url!.Query);
    var form = HttpUtility.ParseQueryString(req.HasEntityBody ? await new StreamReader(req.InputStream).ReadToEndAsync() : "");
    (int code, string type, byte[] body) r;
    try
    {
        r = Route(req.Url.AbsolutePath, q, form, req.Headers["Cookie"] ?? "") is { } res
            ? (200, res.type, res.body as byte[] ?? Encoding.UTF8.GetBytes(res.body.ToString()!))
            : (404, "text/plain", "not found"u8.ToArray());
    }
    catch (Exception ex) // a missing or broken data file
    {
        r = (500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
    }
    ctx.Response.StatusCode = r.code;
    ctx.Response.ContentType = r.type;
    ctx.Response.ContentLength64 = r.body.Length; // как настоящий сервер: по длине клиент считает прогресс
    await ctx.Response.OutputStream.WriteAsync(r.body);
    ctx.Response.Close();
}

(string type, object body)? Route(string path, NameValueCollection q, NameValueCollection form, string cookie)
{
    const string json = "application/json", html = "text/html; charset=utf-8";
    switch (path)
    {
        case "/api/getservers.php": return (json, Read("servers.json"));
        case "/api/getgiveaways.php": return (json, Take(Items("giveaways.json"), q["limit"]));
        case "/api/getnews.php": return (json, Take(Items("news.json"), q["limit"]));
        case "/api/getpolls.php":
            return (json, Take(Items("polls.json").Where(p => q["includeClosed"] != "0" || (bool?)p["IsOpen"] == true), q["limit"]));
        case "/api/launcher-version.json": return (json, Read("launcher-version.json"));
        case "/api/launcher-history.php": return (json, Read("launcher-history.json"));
        case "/api/workshop-query.php": return (json, WorkshopQuery(q));
        case "/api/workshop-details.php":
        {
            var ids = (q["ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var found = Items("workshop.json").Where(i => ids.Contains((string?)i["id"])).ToList();
            var notFound = ids.Where(id => !found.Any(i => (string?)i["id"] == id));
            return (json, new JsonObject { ["items"] = Json(found), ["notFound"] = Json(notFound) });
        }
        case "/ISteamRemoteStorage/GetPublishedFileDetails/v1/":
        {
            int.TryParse(form["itemcount"], out var n);
            var workshop = Items("workshop.json").ToList();
            // Each found file carries only its title, size, update time, preview URL and creator,
            // far fewer fields than Steam's GetPublishedFileDetails returns; ids not in
            // workshop.json get result 9.
            var list = Enumerable.Range(0, n).Select(i => form[$"publishedfileids[{i}]"]).Select(id =>
                workshop.FirstOrDefault(x => (string?)x["id"] == id) is { } it
                    ? new JsonObject
                    {
                        ["publishedfileid"] = id, ["result"] = 1, ["title"] = (string?)it["title"],
                        ["file_size"] = ((long?)it["fileSize"] ?? 0).ToString(), ["time_updated"] = (long?)it["timeUpdated"] ?? 0,
                        ["preview_url"] = (string?)it["previewUrl"], ["creator"] = (string?)it["creator"],
                    }
                    : new JsonObject { ["publishedfileid"] = id, ["result"] = 9 });
            return (json, new JsonObject { ["response"] = new JsonObject { ["result"] = 1, ["resultcount"] = n, ["publishedfiledetails"] = Json(list) } });
        }
        case "/ISteamRemoteStorage/GetCollectionDetails/v1/":
        {
            // A "mature" collection gives no children here, as Steam does; only its page lists them.
            var id = form["publishedfileids[0]"];
            // Only publishedfileids[0] is read and resultcount is fixed at 1, whereas Steam's
            // GetCollectionDetails answers every id up to collectioncount.
            var col = Collection(id);
            var entry = new JsonObject { ["publishedfileid"] = id, ["result"] = col == null ? 9 : 1 };
            if (col != null && (bool?)col["mature"] != true)
                entry["children"] = Json(Children(col).Select((c, i) => new JsonObject { ["publishedfileid"] = c, ["sortorder"] = i, ["filetype"] = 0 }));
            return (json, new JsonObject { ["response"] = new JsonObject { ["result"] = 1, ["resultcount"] = 1, ["collectiondetails"] = Json(new[] { entry }) } });
        }
        case "/sharedfiles/filedetails/":
        {
            var id = q["id"];
            var col = Collection(id);
            if (col == null && !Items("workshop.json").Any(i => (string?)i["id"] == id)) return null;
            var kids = col != null && ((bool?)col["mature"] != true || cookie.Contains("mature_content=1")) ? Children(col) : [];
            // The page holds only the file's marker div and one collectionItem div per child, not
            // Steam's full workshop page.
            return (html, $"<html><body><div id=\"sharedfile_{id}\"></div>" + string.Concat(kids.Select(c =>
                $"<div class=\"collectionItem\" id=\"sharedfile_{c}\"><a href=\"https://steamcommunity.com/sharedfiles/filedetails/?id={c}\">{c}</a></div>")) + "</body></html>");
        }
        case "/parental/ajaxunlock":
        {
            var pin = Pin();
            if (pin != null && form["pin"] != pin) return (json, """{"success":false,"eresult":15}""");
            unlocked[form["sessionid"] ?? ""] = true;
            return (json, """{"success":true}""");
        }
        case "/sharedfiles/unsubscribe":
        {
            if (Pin() != null && !unlocked.ContainsKey(form["sessionid"] ?? ""))
                return (html, "<html><head><title>Family View</title></head><body>parental_unlock</body></html>");
            // Shared with the Steam stand-in: STEAM_STANDIN_DIR = this data folder.
            var file = Path.Combine(data, "workshop", "subscribed.txt");
            var lines = File.Exists(file) ? File.ReadAllLines(file) : [];
            var kept = lines.Where(l => l.Split('#')[0].Trim() != form["id"]).ToArray();
            if (kept.Length < lines.Length) File.WriteAllLines(file, kept);
            return (json, kept.Length < lines.Length ? """{"success":1}""" : """{"success":2}""");
        }
    }
    if (path.StartsWith("/profiles/"))
    {
        // Takes the id straight from the path and ignores the query, and answers only steamID and
        // avatarMedium, whereas Steam's community profile XML carries many more fields, such as
        // steamID64 and avatarFull.
        var p = Load("profiles.json")?[path.Split('/')[2]];
        return ("text/xml; charset=utf-8", p == null
            ? "<response><error><![CDATA[The specified profile could not be found.]]></error></response>"
            : $"<profile><steamID><![CDATA[{p["name"]}]]></steamID><avatarMedium><![CDATA[{p["avatar"]}]]></avatarMedium></profile>");
    }
    if (path.StartsWith("/downloads/"))
        return ("application/octet-stream", File.ReadAllBytes(Path.Combine(data, "downloads", Path.GetFileName(path))));
    return null;
}

JsonObject WorkshopQuery(NameValueCollection q)
{
    var search = q["search"] ?? "";
    var tags = (q["tags"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var key = q["sort"] switch { "lastupdated" => "timeUpdated", "mostrecent" => "timeCreated", _ => "subscriptions" };
    var items = Items("workshop.json")
        .Where(i => ((string?)i["title"] ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)
                    && tags.All(t => (i["tags"] as JsonArray ?? []).Any(x => string.Equals((string?)x, t, StringComparison.OrdinalIgnoreCase))))
        .OrderByDescending(i => (long?)i[key] ?? 0).ToList();
    int count = int.TryParse(q["count"], out var c) && c > 0 ? c : 30;
    int page = int.TryParse(q["page"], out var p) && p > 0 ? p : 1;
    return new JsonObject
    {
        ["items"] = Json(items.Skip((page - 1) * count).Take(count)),
        ["total"] = items.Count, ["totalPages"] = (items.Count + count - 1) / count, ["page"] = page,
    };
}

async Task ServeA2S(UdpClient udp, JsonObject info)
{
    var challenge = BitConverter.GetBytes(Random.Shared.Next());
    while (true)
    {
        try
        {
            var r = await udp.ReceiveAsync();
            var b = r.Buffer; // FF FF FF FF 54 "Source Engine Query\0" [challenge]
            if (b.Length < 25 || b[4] != 0x54) continue;
            byte[] reply = b.Length == 29 && b.AsSpan(25).SequenceEqual(challenge) ? InfoReply(info) : [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. challenge];
            await udp.SendAsync(reply, r.RemoteEndPoint);
        }
        catch (SocketException) { }
    }
}

static byte[] InfoReply(JsonObject a)
{
    var ms = new MemoryStream();
    void Str(string? s) { ms.Write(Encoding.UTF8.GetBytes(s ?? "")); ms.WriteByte(0); }
    ms.Write([0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17]);
    // The folder and game names are fixed rather than read from the a2s object, the app id and bot
    // count written next are always zero, and no extra-data flag byte follows the version, which
    // real Source servers normally add.
    Str((string?)a["name"]); Str((string?)a["map"]); Str("ConanSandbox"); Str("Conan Exiles");
    // app id (i16), players, max, bots, type, environment, visibility, VAC
    ms.Write([0, 0, (byte)((int?)a["players"] ?? 0), (byte)((int?)a["maxPlayers"] ?? 0), 0, (byte)'d', (byte)'w', 0, 0]);
    Str("1.0");
    return ms.ToArray();
}

JsonNode? Load(string name) => File.Exists(Path.Combine(data, name)) ? JsonNode.Parse(Read(name)) : null;
string Read(string name) => File.ReadAllText(Path.Combine(data, name));
IEnumerable<JsonNode> Items(string name) => JsonNode.Parse(Read(name))!.AsArray().OfType<JsonNode>();
JsonArray Take(IEnumerable<JsonNode> items, string? limit) => Json(int.TryParse(limit, out var n) ? items.Take(n) : items);
JsonNode? Collection(string? id) => Load("collections.json")?[id ?? ""];
IEnumerable<string> Children(JsonNode col) => (col["children"] as JsonArray ?? []).Select(c => (string)c!);
string? Pin() => File.Exists(Path.Combine(data, "parental-pin.txt")) ? Read("parental-pin.txt").Trim() : null;
static JsonArray Json<T>(IEnumerable<T> items) => new(items.Select(i => i is JsonNode n ? n.DeepClone() : JsonValue.Create(i)).ToArray());
