// Stand-in for Skaffa City's master server (REST API under /api/v1) and its PHP profile backend
// (under /skaffacity/api/). A game's server that this code does not hold: it listens on loopback only,
// keeps its state in memory and reads the few data it serves from data/ beside it.
//
//   dotnet run --project stubs/MasterServer -- --port 25566 [--game-health-port 7001] [--offline-after 10]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 25566;
        var extraPorts = new List<int>();
        double offlineAfter = 10;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--game-health-port") extraPorts.Add(int.Parse(args[i + 1]));
            if (args[i] == "--offline-after") offlineAfter = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
        }
        var server = new MasterServer(Path.Combine(AppContext.BaseDirectory, "data"), offlineAfter);
        server.Start(port, extraPorts);
        Console.WriteLine($"[MasterServer] listening on http://127.0.0.1:{port}/api/v1 (profile backend: /skaffacity/api/)");
        Console.Out.Flush();
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }
}

public sealed class ApiError : Exception
{
    public readonly int Status;
    public ApiError(int status, string message) : base(message) { Status = status; }
}

public sealed class MasterServer
{
    private readonly object gate = new object();
    private readonly double offlineAfter;
    private readonly List<HttpListener> listeners = new List<HttpListener>();

    private readonly List<JObject> users = new List<JObject>();
    private readonly Dictionary<string, long> tokens = new Dictionary<string, long>();
    private readonly Dictionary<string, JObject> players = new Dictionary<string, JObject>();
    private readonly Dictionary<string, DateTime> playerSeen = new Dictionary<string, DateTime>();
    private readonly Dictionary<string, long> playerAccount = new Dictionary<string, long>();
    private readonly List<JObject> factions;
    private readonly Dictionary<long, (int factionId, string role)> membership = new Dictionary<long, (int, string)>();
    private readonly List<JObject> wars = new List<JObject>();
    private readonly List<JObject> kills = new List<JObject>();
    private readonly List<JObject> territories = new List<JObject>();
    private readonly JArray miningLocations;
    private readonly List<JObject> miningSessions = new List<JObject>();
    private readonly JArray shopItems;
    private readonly List<JObject> transactions = new List<JObject>();
    private readonly JObject serverConfig;
    private readonly Dictionary<string, JObject> gameServers = new Dictionary<string, JObject>();
    private readonly Dictionary<string, JObject> profiles = new Dictionary<string, JObject>();
    private long nextUserId = 1, nextId = 1;

    public MasterServer(string dataDir, double offlineAfter)
    {
        this.offlineAfter = offlineAfter;
        miningLocations = JArray.Parse(File.ReadAllText(Path.Combine(dataDir, "mining-locations.json")));
        shopItems = JArray.Parse(File.ReadAllText(Path.Combine(dataDir, "shop-items.json")));
        serverConfig = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "server-config.json")));
        factions = JArray.Parse(File.ReadAllText(Path.Combine(dataDir, "factions.json"))).Cast<JObject>().ToList();
        foreach (var f in factions)
        {
            f["leader_id"] = 0;
            f["leader_username"] = null;
            f["created_at"] = DateTime.UtcNow;
            f["members"] = new JArray();
        }
    }

    public void Start(int port, IEnumerable<int> healthOnlyPorts)
    {
        Listen(port, false);
        foreach (int p in healthOnlyPorts) Listen(p, true);
    }

    public void Stop()
    {
        foreach (var l in listeners) l.Close();
    }

    private void Listen(int port, bool healthOnly)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        listeners.Add(listener);
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx, healthOnly ? port : 0));
            }
        });
    }

    // ---------------- plumbing ----------------

    /// <summary>gamePort: a game server's health address, answered by the master for that game server.</summary>
    private void Handle(HttpListenerContext ctx, int gamePort)
    {
        int status = 200;
        object body;
        try
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string method = ctx.Request.HttpMethod;
            string raw = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JObject json = raw.TrimStart().StartsWith("{") ? JObject.Parse(raw) : new JObject();
            var query = ctx.Request.QueryString;
            string token = (ctx.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "").Trim();
            if (gamePort != 0 && path != "/api/v1/health") throw new ApiError(404, "Not found");
            lock (gate)
            {
                if (gamePort != 0 && !gameServers.Values.Any(s => (int)s["port"] == gamePort && (string)s["status"] == "running"))
                    throw new ApiError(503, $"No game server online on port {gamePort}");
                body = path.StartsWith("/skaffacity/api/")
                    ? Profile(path.Substring("/skaffacity/api/".Length), method, json, query)
                    : Route(path.StartsWith("/api/v1") ? path.Substring(7) : path, method, json, query, token, ctx.Request.RemoteEndPoint);
            }
        }
        catch (ApiError e)
        {
            status = e.Status;
            body = new { success = false, status = "error", message = e.Message };
        }
        catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException || e is NullReferenceException)
        {
            status = 400;
            body = new { success = false, status = "error", message = "Bad request: " + e.Message };
        }
        Console.WriteLine($"[MasterServer] {ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {status}");
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        try
        {
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (HttpListenerException) { }
    }

    private static JObject Ok(object data, string message = "OK", object extra = null)
    {
        var o = new JObject
        {
            ["success"] = true,
            ["status"] = "success",
            ["message"] = message,
            ["data"] = data == null ? null : JToken.FromObject(data)
        };
        if (extra != null) o.Merge(JObject.FromObject(extra));
        return o;
    }

    private JObject Account(string token)
    {
        if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out long id)) throw new ApiError(401, "Not authenticated");
        return users.First(u => (long)u["id"] == id);
    }

    private JObject AccountOrNull(string token) =>
        !string.IsNullOrEmpty(token) && tokens.TryGetValue(token, out long id) ? users.First(u => (long)u["id"] == id) : null;

    private static JObject PublicUser(JObject u) => new JObject
    {
        ["id"] = u["id"], ["username"] = u["username"], ["email"] = u["email"], ["displayName"] = u["displayName"],
        ["role"] = u["role"], ["skaff"] = u["skaff"], ["ovenSpins"] = u["ovenSpins"]
    };

    private static string Need(JObject json, string field)
    {
        string v = (string)json[field];
        if (string.IsNullOrWhiteSpace(v)) throw new ApiError(400, $"Field '{field}' is required");
        return v;
    }

    private static int Int(JObject json, string field)
    {
        if (json[field] == null || json[field].Type == JTokenType.Null) throw new ApiError(400, $"Field '{field}' is required");
        return (int)json[field];
    }

    // ---------------- routes ----------------

    private object Route(string path, string method, JObject json, System.Collections.Specialized.NameValueCollection query, string token, IPEndPoint remote)
    {
        string[] seg = path.Trim('/').Split('/');
        string key = method + " " + path;
        switch (key)
        {
            case "GET /health": return new { success = true, status = "ok", time = DateTime.UtcNow };
            case "POST /client/connectmaster":
                return Ok(new { availableServers = ServerList() }, "Connected to master server");
            case "POST /client/joinserver":
            {
                Account(token);
                var s = Server(Need(json, "serverId"));
                return Ok(JoinData(s), $"Joined {s["name"]}");
            }
            case "POST /auth/register": return Register(json);
            case "POST /auth/login": return Login(json);
            case "GET /auth/me": return Ok(new { user = PublicUser(Account(token)) });
            case "POST /players/register": return RegisterPlayer(json, token);
            case "POST /players/position":
            {
                var p = Player((string)json["id"]);
                p["position"] = json["position"];
                p["rotation"] = json["rotation"];
                playerSeen[(string)p["id"]] = DateTime.UtcNow;
                return Ok(new { player = p });
            }
            case "POST /players/attributes":
            {
                var p = Player((string)json["id"]);
                if (json["health"] != null && json["health"].Type != JTokenType.Null) p["health"] = (float)json["health"];
                if (json["maxHealth"] != null && json["maxHealth"].Type != JTokenType.Null) p["maxHealth"] = (float)json["maxHealth"];
                if (json["factionId"] != null && json["factionId"].Type != JTokenType.Null) p["factionId"] = (int)json["factionId"];
                p["isAlive"] = (float)p["health"] > 0;
                playerSeen[(string)p["id"]] = DateTime.UtcNow;
                return Ok(new { player = p });
            }
            case "GET /players":
            {
                bool offline = query["showOffline"] == "true";
                string exclude = query["exclude"];
                var list = players.Values.Where(p => (string)p["id"] != exclude
                    && (offline || (DateTime.UtcNow - playerSeen[(string)p["id"]]).TotalSeconds <= offlineAfter));
                return new JArray(list);
            }
            case "GET /factions": return Ok(factions.Select(f => FactionView(f, AccountOrNull(token))).ToList());
            case "POST /factions/join":
            {
                var p = Player(Need(json, "playerId"));
                var f = Faction(Int(json, "factionId"));
                p["factionId"] = (int)f["id"];
                playerSeen[(string)p["id"]] = DateTime.UtcNow;
                return Ok(new { player = p }, $"Joined {f["name"]}");
            }
            case "GET /factions/relations":
            {
                var me = Account(token);
                int mine = membership.TryGetValue((long)me["id"], out var m) ? m.factionId : -1;
                var rel = factions.Where(f => (int)f["id"] != mine).Select(f => new
                {
                    factionId = (int)f["id"],
                    status = wars.Any(w => (string)w["status"] == "active" && Involves(w, mine, (int)f["id"])) ? "war" : "neutral"
                });
                return Ok(new { data = rel });
            }
            case "POST /factions/create": return CreateFaction(Account(token), json);
            case "POST /factions/leave":
            {
                var me = Account(token);
                if (!membership.Remove((long)me["id"], out var m)) throw new ApiError(400, "Not a member of any faction");
                return Ok(null, $"Left {Faction(m.factionId)["name"]}");
            }
            case "POST /factions/declare-war": return DeclareWar(Account(token), json);
            case "POST /factions/register-kill":
            {
                var me = Account(token);
                if (!membership.TryGetValue((long)me["id"], out var m)) throw new ApiError(403, "Must be member of a faction");
                var kill = JObject.FromObject(new { id = nextId++, killer_id = me["id"], faction_id = m.factionId, victim_id = Int(json, "victim_id"), kill_method = (string)json["kill_method"] ?? "combat", created_at = DateTime.UtcNow });
                kills.Add(kill);
                return Ok(kill, $"Kill registered for {Faction(m.factionId)["name"]}");
            }
            case "POST /factions/claim-territory": return ClaimTerritory(Account(token), json);
            case "GET /factions/territory-map": return Ok(territories);
            case "GET /factions/wars": return Ok(wars.Where(w => (string)w["status"] == "active").ToList());
            case "GET /economy/balance":
            {
                var me = Account(token);
                return Ok(new { data = new { username = me["username"], skaff = me["skaff"] } }, "Balance", new { balance = (long)me["skaff"] });
            }
            case "POST /economy/reward":
            {
                string pid = Need(json, "playerId");
                int amount = Int(json, "amount");
                if (amount <= 0) throw new ApiError(400, "Amount must be positive");
                if (!playerAccount.TryGetValue(pid, out long accountId)) throw new ApiError(404, $"Unknown player '{pid}'");
                var u = users.First(x => (long)x["id"] == accountId);
                u["skaff"] = (long)u["skaff"] + amount;
                return Ok(new { playerId = pid, amount, reason = (string)json["reason"], balance = u["skaff"] }, $"{amount} SKAFF rewarded");
            }
            case "POST /economy/transfer": return Transfer(Account(token), json);
            case "GET /mining/locations": return Ok(miningLocations);
            case "POST /mining/start": return StartMining(Account(token), json);
            case "GET /mining/status":
            {
                var me = Account(token);
                var s = miningSessions.FirstOrDefault(x => (long)x["player_id"] == (long)me["id"] && (string)x["status"] == "active");
                return s == null ? new JObject { ["success"] = false, ["status"] = "error", ["message"] = "No active mining session" } : Ok(s);
            }
            case "GET /shop/items":
            {
                string cat = query["category"];
                return Ok(shopItems.Where(i => string.IsNullOrEmpty(cat) || (string)i["category"] == cat).ToList());
            }
            case "GET /shop/categories": return Ok(shopItems.Select(i => (string)i["category"]).Distinct().ToList());
            case "POST /shop/buy": return Buy(Account(token), json);
            case "POST /shop/sell": return Sell(Account(token), json);
            case "GET /shop/history":
            {
                var me = Account(token);
                int limit = int.TryParse(query["limit"], out int l) ? l : 50;
                return Ok(transactions.Where(t => (long)t["player_id"] == (long)me["id"]).Reverse().Take(limit).ToList());
            }
            case "GET /gameservers":
            {
                Account(token);
                var list = ServerList();
                return Ok(new { servers = list, totalServers = list.Count, availableSlots = list.Sum(s => (int)s["maxPlayers"] - (int)s["playerCount"]) });
            }
            case "POST /gameservers/join":
            {
                Account(token);
                string preferred = (string)json["preferredServerId"];
                JObject s = !string.IsNullOrEmpty(preferred) ? Server(preferred)
                    : gameServers.Values.Where(x => (int)x["playerCount"] < (int)x["maxPlayers"])
                        .OrderBy(x => (double)(int)x["playerCount"] / Math.Max(1, (int)x["maxPlayers"])).FirstOrDefault()
                      ?? throw new ApiError(503, "No game server available");
                var data = JoinData(s);
                data["queuePosition"] = 0;
                data["estimatedWaitTime"] = 0;
                return Ok(data, $"Assigned to {s["name"]}");
            }
            case "POST /gameservers/leave":
                Account(token);
                return Ok(null, "Left game server");
            case "POST /servers/register":
            case "POST /internal/servers/register":
                return RegisterServer(json, remote, key.Contains("internal"));
            case "POST /servers/heartbeat":
            case "POST /internal/servers/heartbeat":
            {
                var s = Server(Need(json, "serverId"));
                s["playerCount"] = (int?)json["playerCount"] ?? (int?)json["currentPlayers"] ?? (int)s["playerCount"];
                s["lastHeartbeat"] = DateTime.UtcNow;
                return Ok(null, "Heartbeat received");
            }
            case "POST /internal/servers/status":
            {
                var s = Server(Need(json, "serverId"));
                s["status"] = (string)json["status"] == "online" ? "running" : (string)json["status"];
                return Ok(null, "Status updated");
            }
            case "POST /internal/servers/player-event":
            {
                var s = Server(Need(json, "serverId"));
                string action = Need(json, "action");
                s["playerCount"] = Math.Max(0, (int)s["playerCount"] + (action == "join" ? 1 : action == "leave" ? -1 : 0));
                return Ok(null, $"Player {action} recorded");
            }
            case "POST /internal/servers/unregister":
                return UnregisterServer(Need(json, "serverId"));
        }
        if (method == "GET" && seg.Length == 2 && seg[0] == "players") return Player(seg[1]);
        if (method == "GET" && seg.Length == 3 && seg[0] == "servers" && seg[1] == "config")
            return new JObject { ["success"] = true, ["message"] = $"Config for {seg[2]}", ["config"] = serverConfig.DeepClone() };
        if (method == "DELETE" && seg.Length == 3 && seg[0] == "servers" && seg[1] == "unregister") return UnregisterServer(seg[2]);
        if (method == "POST" && seg.Length == 3 && seg[0] == "factions" && seg[2] == "join") return JoinWarFaction(Account(token), int.Parse(seg[1]));
        if (method == "POST" && seg.Length == 3 && seg[0] == "mining" && seg[1] == "complete") return CompleteMining(Account(token), long.Parse(seg[2]));
        throw new ApiError(404, $"No endpoint {method} {path}");
    }

    // ---------------- accounts ----------------

    private object Register(JObject json)
    {
        string username = Need(json, "username"), email = Need(json, "email"), password = Need(json, "password");
        if (users.Any(u => string.Equals((string)u["username"], username, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "Username is already taken");
        var user = new JObject
        {
            ["id"] = nextUserId++, ["username"] = username, ["email"] = email, ["password"] = password,
            ["displayName"] = username, ["role"] = "player", ["skaff"] = 100L, ["ovenSpins"] = 0, ["level"] = 1
        };
        users.Add(user);
        string token = NewToken(user);
        return Ok(new { user = PublicUser(user), token }, "Account created", new { token });
    }

    private object Login(JObject json)
    {
        string username = Need(json, "username"), password = Need(json, "password");
        var user = users.FirstOrDefault(u => string.Equals((string)u["username"], username, StringComparison.OrdinalIgnoreCase));
        if (user == null || (string)user["password"] != password) throw new ApiError(401, "Invalid username or password");
        string token = NewToken(user);
        return Ok(new { user = PublicUser(user), token }, "Login successful",
            new { token, player = new { id = user["id"], username = user["username"], level = user["level"] } });
    }

    private string NewToken(JObject user)
    {
        string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        tokens[token] = (long)user["id"];
        return token;
    }

    // ---------------- players ----------------

    private object RegisterPlayer(JObject json, string token)
    {
        string id = Need(json, "id");
        var p = new JObject
        {
            ["id"] = id,
            ["username"] = (string)json["username"] ?? "Unnamed Player",
            ["position"] = json["position"] ?? new JArray(0, 0, 0),
            ["rotation"] = json["rotation"] ?? new JArray(0, 0, 0),
            ["health"] = (float?)json["health"] ?? 100f,
            ["maxHealth"] = (float?)json["maxHealth"] ?? 100f,
            ["factionId"] = (int?)json["factionId"] ?? 0
        };
        p["isAlive"] = (float)p["health"] > 0;
        players[id] = p;
        playerSeen[id] = DateTime.UtcNow;
        var account = AccountOrNull(token);
        if (account != null) playerAccount[id] = (long)account["id"];
        return Ok(new { player = p }, "Player registered");
    }

    private JObject Player(string id)
    {
        if (id == null || !players.TryGetValue(id, out var p)) throw new ApiError(404, $"Unknown player '{id}'");
        return p;
    }

    // ---------------- factions ----------------

    private JObject Faction(int id) => factions.FirstOrDefault(f => (int)f["id"] == id) ?? throw new ApiError(404, $"Unknown faction {id}");

    private JObject FactionView(JObject f, JObject account)
    {
        int id = (int)f["id"];
        int members = membership.Values.Count(m => m.factionId == id) + players.Values.Count(p => (int)p["factionId"] == id && id != 0);
        bool isMember = account != null && membership.TryGetValue((long)account["id"], out var m) && m.factionId == id;
        return new JObject
        {
            ["id"] = id, ["factionId"] = id, ["name"] = f["name"], ["description"] = f["description"], ["color"] = f["color"],
            ["member_count"] = members, ["memberCount"] = members, ["leader_id"] = f["leader_id"], ["leader_username"] = f["leader_username"],
            ["created_at"] = f["created_at"], ["is_member"] = isMember,
            ["role"] = isMember ? membership[(long)account["id"]].role : null,
            ["baseLocation"] = f["baseLocation"], ["safeZoneRadius"] = f["safeZoneRadius"]
        };
    }

    private object CreateFaction(JObject me, JObject json)
    {
        string name = Need(json, "name");
        if (membership.ContainsKey((long)me["id"])) throw new ApiError(400, "Already member of a faction");
        if (factions.Any(f => string.Equals((string)f["name"], name, StringComparison.OrdinalIgnoreCase))) throw new ApiError(409, "Faction name is already taken");
        int id = factions.Max(f => (int)f["id"]) + 1;
        var f = new JObject
        {
            ["id"] = id, ["name"] = name, ["description"] = (string)json["description"] ?? "", ["color"] = "#FFFFFF",
            ["baseLocation"] = new JArray(0, 0, 0), ["safeZoneRadius"] = 0, ["leader_id"] = me["id"],
            ["leader_username"] = me["username"], ["created_at"] = DateTime.UtcNow
        };
        factions.Add(f);
        membership[(long)me["id"]] = (id, "leader");
        return Ok(FactionView(f, me), $"Faction {name} created");
    }

    private object JoinWarFaction(JObject me, int factionId)
    {
        var f = Faction(factionId);
        if (membership.ContainsKey((long)me["id"])) throw new ApiError(400, "Already member of a faction");
        membership[(long)me["id"]] = (factionId, "member");
        return Ok(FactionView(f, me), $"Joined {f["name"]}");
    }

    private static bool Involves(JObject w, int a, int b) =>
        ((int)w["attacker_faction_id"] == a && (int)w["defender_faction_id"] == b) || ((int)w["attacker_faction_id"] == b && (int)w["defender_faction_id"] == a);

    private object DeclareWar(JObject me, JObject json)
    {
        if (!membership.TryGetValue((long)me["id"], out var m)) throw new ApiError(403, "Must be member of a faction to declare war");
        var target = Faction(Int(json, "target_faction_id"));
        if ((int)target["id"] == m.factionId) throw new ApiError(400, "Cannot declare war on your own faction");
        if (wars.Any(w => (string)w["status"] == "active" && Involves(w, m.factionId, (int)target["id"]))) throw new ApiError(409, "Already at war");
        var war = new JObject
        {
            ["id"] = nextId++, ["attacker_faction_id"] = m.factionId, ["defender_faction_id"] = target["id"], ["status"] = "active",
            ["started_at"] = DateTime.UtcNow, ["ended_at"] = null, ["winner_faction_id"] = null,
            ["attacker_faction"] = FactionView(Faction(m.factionId), me), ["defender_faction"] = FactionView(target, me)
        };
        wars.Add(war);
        return Ok(war, $"War declared on {target["name"]}");
    }

    private object ClaimTerritory(JObject me, JObject json)
    {
        if (!membership.TryGetValue((long)me["id"], out var m)) throw new ApiError(403, "Must be member of a faction to claim territory");
        float x = (float)json["x_coordinate"], z = (float)json["z_coordinate"];
        const float radius = 25f;
        foreach (var t in territories)
        {
            float dx = (float)t["x_coordinate"] - x, dz = (float)t["z_coordinate"] - z;
            if (MathF.Sqrt(dx * dx + dz * dz) < (float)t["radius"] + radius) throw new ApiError(409, "Overlaps an existing territory");
        }
        var territory = new JObject
        {
            ["id"] = nextId++, ["faction_id"] = m.factionId, ["x_coordinate"] = x, ["z_coordinate"] = z, ["radius"] = radius,
            ["claimed_at"] = DateTime.UtcNow, ["faction"] = FactionView(Faction(m.factionId), me)
        };
        territories.Add(territory);
        return Ok(territory, "Territory claimed");
    }

    // ---------------- economy ----------------

    private object Transfer(JObject me, JObject json)
    {
        int amount = Int(json, "amount");
        if (amount <= 0) throw new ApiError(400, "Amount must be positive");
        string recipient = (string)json["recipientId"] ?? (string)json["toUsername"] ?? throw new ApiError(400, "Field 'recipientId' is required");
        if ((long)me["skaff"] < amount) throw new ApiError(400, "Insufficient SKAFF balance");
        JObject to = users.FirstOrDefault(u => (string)u["username"] == recipient || u["id"].ToString() == recipient);
        if (to == null && playerAccount.TryGetValue(recipient, out long acc)) to = users.First(u => (long)u["id"] == acc);
        me["skaff"] = (long)me["skaff"] - amount;
        if (to != null) to["skaff"] = (long)to["skaff"] + amount;
        string reason = (string)json["reason"] ?? (string)json["description"] ?? "";
        return Ok(new { from = me["username"], to = recipient, amount, reason, balance = me["skaff"] }, $"{amount} SKAFF transferred");
    }

    // ---------------- mining ----------------

    private object StartMining(JObject me, JObject json)
    {
        int locationId = Int(json, "location_id");
        var loc = miningLocations.FirstOrDefault(l => (int)l["id"] == locationId) ?? throw new ApiError(404, $"Unknown mining location {locationId}");
        if ((int)me["level"] < (int)loc["min_level_required"]) throw new ApiError(403, "Level too low for this location");
        if (miningSessions.Any(s => (long)s["player_id"] == (long)me["id"] && (string)s["status"] == "active"))
            throw new ApiError(409, "Already have an active mining session");
        var session = new JObject
        {
            ["id"] = nextId++, ["player_id"] = me["id"], ["location_id"] = locationId, ["status"] = "active",
            ["started_at"] = DateTime.UtcNow, ["completed_at"] = null, ["skaff_reward"] = null, ["xp_reward"] = null, ["item_rewards"] = null
        };
        miningSessions.Add(session);
        return Ok(session, $"Mining started at {loc["name"]}");
    }

    private object CompleteMining(JObject me, long sessionId)
    {
        var s = miningSessions.FirstOrDefault(x => (long)x["id"] == sessionId && (long)x["player_id"] == (long)me["id"])
            ?? throw new ApiError(404, "Unknown mining session");
        if ((string)s["status"] != "active") throw new ApiError(400, "Mining session is not active");
        var loc = miningLocations.First(l => (int)l["id"] == (int)s["location_id"]);
        int skaff = (int)Math.Round((int)loc["base_reward"] * (double)loc["difficulty_multiplier"]);
        s["status"] = "completed";
        s["completed_at"] = DateTime.UtcNow;
        s["skaff_reward"] = skaff;
        s["xp_reward"] = (int)loc["base_reward"] / 2;
        me["skaff"] = (long)me["skaff"] + skaff;
        return Ok(s, $"Mining completed: {skaff} SKAFF");
    }

    // ---------------- shop ----------------

    private JToken Item(int id) => shopItems.FirstOrDefault(i => (int)i["id"] == id) ?? throw new ApiError(404, $"Unknown item {id}");

    private object Buy(JObject me, JObject json)
    {
        var item = Item(Int(json, "item_id"));
        int quantity = (int?)json["quantity"] ?? 1;
        if (quantity <= 0) throw new ApiError(400, "Quantity must be positive");
        if (!(bool)item["is_available"]) throw new ApiError(400, $"{item["name"]} is not available");
        int stock = (int)item["stock_quantity"];
        if (stock >= 0 && stock < quantity) throw new ApiError(400, $"{item["name"]} is sold out");
        int total = (int)item["price"] * quantity;
        if ((long)me["skaff"] < total) throw new ApiError(400, "Insufficient SKAFF balance");
        me["skaff"] = (long)me["skaff"] - total;
        if (stock >= 0) item["stock_quantity"] = stock - quantity;
        return Ok(Transaction(me, item, "buy", quantity, (int)item["price"]), $"Bought {quantity}x {item["name"]}");
    }

    private object Sell(JObject me, JObject json)
    {
        var item = Item(Int(json, "item_id"));
        int quantity = Int(json, "quantity");
        if (quantity <= 0) throw new ApiError(400, "Quantity must be positive");
        int held = transactions.Where(t => (long)t["player_id"] == (long)me["id"] && (int)t["item_id"] == (int)item["id"])
            .Sum(t => (string)t["transaction_type"] == "buy" ? (int)t["quantity"] : -(int)t["quantity"]);
        if (held < quantity) throw new ApiError(400, $"You hold only {held}x {item["name"]}");
        int price = (int)item["price"] / 2;
        me["skaff"] = (long)me["skaff"] + price * quantity;
        if ((int)item["stock_quantity"] >= 0) item["stock_quantity"] = (int)item["stock_quantity"] + quantity;
        return Ok(Transaction(me, item, "sell", quantity, price), $"Sold {quantity}x {item["name"]}");
    }

    private JObject Transaction(JObject me, JToken item, string type, int quantity, int price)
    {
        var t = new JObject
        {
            ["id"] = nextId++, ["player_id"] = me["id"], ["item_id"] = item["id"], ["transaction_type"] = type, ["quantity"] = quantity,
            ["price_per_unit"] = price, ["total_amount"] = price * quantity, ["created_at"] = DateTime.UtcNow, ["item"] = item.DeepClone()
        };
        transactions.Add(t);
        return t;
    }

    // ---------------- game servers ----------------

    private List<JObject> ServerList() => gameServers.Values.Select(s => new JObject
    {
        ["id"] = s["id"], ["name"] = s["name"], ["address"] = s["address"], ["port"] = s["port"],
        ["playerCount"] = s["playerCount"], ["maxPlayers"] = s["maxPlayers"], ["status"] = s["status"]
    }).ToList();

    private JObject Server(string id) =>
        id != null && gameServers.TryGetValue(id, out var s) ? s : throw new ApiError(404, $"Unknown game server '{id}'");

    private static JObject JoinData(JObject s) => new JObject
    {
        ["serverId"] = s["id"], ["serverAddress"] = s["address"], ["serverPort"] = s["port"],
        ["connectionToken"] = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()
    };

    private object RegisterServer(JObject json, IPEndPoint remote, bool internalApi)
    {
        string id = Need(json, "serverId");
        gameServers.TryGetValue(id, out var s);
        s ??= new JObject { ["id"] = id, ["playerCount"] = 0 };
        s["name"] = (string)json["serverName"] ?? (string)s["name"] ?? $"SkaffaCity Server {id}";
        s["address"] = (string)json["ipAddress"] ?? (string)s["address"] ?? remote.Address.ToString();
        s["port"] = (int?)json["port"] ?? (int?)json["serverPort"] ?? (int)s["port"];
        s["maxPlayers"] = (int?)json["maxPlayers"] ?? 50;
        if (json["currentPlayers"] != null) s["playerCount"] = (int)json["currentPlayers"];
        s["status"] = "running";
        s["lastHeartbeat"] = DateTime.UtcNow;
        gameServers[id] = s;
        Console.WriteLine($"[MasterServer] game server {id} registered at {s["address"]}:{s["port"]}{(internalApi ? " (internal API)" : "")}");
        return new JObject { ["success"] = true, ["status"] = "success", ["message"] = "Server registered", ["serverId"] = id };
    }

    private object UnregisterServer(string id)
    {
        if (!gameServers.Remove(id)) throw new ApiError(404, $"Unknown game server '{id}'");
        Console.WriteLine($"[MasterServer] game server {id} unregistered");
        return new JObject { ["success"] = true, ["status"] = "success", ["message"] = "Server unregistered", ["serverId"] = id };
    }

    // ---------------- profile backend (PHP in the real game) ----------------

    private object Profile(string script, string method, JObject json, System.Collections.Specialized.NameValueCollection query)
    {
        if (script == "profile.php" && method == "GET")
        {
            string id = query["player_id"];
            if (string.IsNullOrEmpty(id)) throw new ApiError(400, "player_id is required");
            if (!profiles.TryGetValue(id, out var p))
            {
                p = new JObject
                {
                    ["playerId"] = id, ["factionId"] = 0, ["skaff"] = 0L, ["health"] = 100, ["level"] = 1, ["xp"] = 0,
                    ["username"] = id, ["lastOvenReset"] = null
                };
                profiles[id] = p;
            }
            return p;
        }
        string field = script switch
        {
            "update_health.php" => "health",
            "update_skaff.php" => "skaff",
            "update_faction.php" => "faction",
            "update_oven.php" => "reset",
            _ => throw new ApiError(404, $"No script {script}")
        };
        string pid = (string)json["player_id"];
        if (pid == null || !profiles.TryGetValue(pid, out var profile) || json[field] == null) return new { ok = false };
        switch (field)
        {
            case "health": profile["health"] = (int)json["health"]; break;
            case "skaff": profile["skaff"] = (long)json["skaff"]; break;
            case "faction": profile["factionId"] = (int)json["faction"]; break;
            case "reset": profile["lastOvenReset"] = (string)json["reset"]; break;
        }
        return new { ok = true };
    }
}
