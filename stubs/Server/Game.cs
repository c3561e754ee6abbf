// Stand-in for the game server at https://play.melririx.com (the game host named in src/ProxyDiagnostics.cs).
// No graphics: one page (GET /), one client module (/assets/client.js, in GamePage/Page.cs) and a small JSON
// API; all state is in memory.
//
// Accounts: any username matching [a-z0-9_]{3,20} logs in with the password "secret" (the account is made on
// first login); any other password is refused with a credentials error. A new login replaces the account's
// live session ("session-replaced" on the old page). Six characters per account, "<user>-1" … "<user>-6" in
// slots 0..5; server "mr1" with channels 1..6 (world id 1000 + channel). In the world the map changes every
// 30 s (2 s loading) unless at the NPC, and each change drops one piece of equipment into the bag.
//
// Page-side API (client.js). Every action returns Promise<{ok, message, state}>.
//   window.game.view() → {screen, error, reason, exit, account, character, slot, server, channel, world, map,
//     loading, ping, frameMs, listOpen, channelsLoading, quickChannel, party:{leader, members[]}|null, invite,
//     partyPaused, bootFailed}; screen: boot, login, authenticating, server-select, connecting,
//     character-select, entering-world, world, reconnecting, disconnected (reason drop|network|replaced|
//     terminated). window.game.state → the last server state (below).
//   game.party.invite(name, world) / accept(leader) / decline() / leave().
//   game.npc.go(): walks to the shop NPC (state.traveling ~2 s, then state.atNpc; back to the field after 60 s
//     without trade); game.npc.leave().
//   game.shop.buy(itemId, count): potions by item id at the shop's unit price, stacked (a new stack needs a free
//     bag slot); game.shop.sell([uid, …]) sells equipment for its price, answer also {sold:[uid],
//     refused:[{uid, reason: missing|not-equipment|locked}]}. Both need state.atNpc.
//   Server state: {stage, account, server, channel, lastChannel, slot (-1 none), character, characters[6],
//     world, mapId, map, loading, traveling, atNpc, npc, party, invite, gold, capacity, items:[{uid, itemId,
//     name, kind: equipment|potion, count, price, protected, locked}], shop:[{itemId, name, price}]}.
//     Every item (equipment piece or potion stack) takes one of `capacity` bag slots.
//   DOM: #app[data-screen][data-error]; #login[data-visit] #login-form #login-user #login-pass #login-submit
//     #login-error; #channel-quick #channel-quick-enter #channel-list-open #channel-list[data-loading]
//     .channel[data-channel]; #slots .slot[data-slot][data-name] #back-to-channels; #world[data-loading]
//     #map-name[data-map-id] #ping #gold #bag-used #bag-capacity #items .item[data-uid][data-item-id][data-kind]
//     [data-count][data-price][data-protected][data-locked]; #npc-go #npc-leave #npc-status[data-state=field|
//     traveling|npc] #shop .shop-item[data-item-id][data-price]; #party-members .party-member[data-name]
//     #party-incoming[data-leader] #party-accept #party-decline #party-invite-name #party-invite #party-leave;
//     #message; #gift-code #gift-submit #gift-result[data-status=pending|ok|error][data-seq]; #reconnect #to-login.
// JSON API (header X-Session: token): POST /api/login {username, password} → {ok, token, state} or 401
//   {ok:false, error:"credentials", message}; GET /api/state; GET /api/channels; POST /api/channel {channel},
//   /api/back, /api/character {slot}, /api/resume, /api/party/invite {name, world}, /api/party/accept {leader},
//   /api/party/decline, /api/party/leave, /api/npc/go, /api/npc/leave, /api/shop/buy {itemId, count},
//   /api/shop/sell {uids}, /api/gift {code} (answers after ~1.2 s). Unknown token → 401 with stage "terminated".
// Admin (loopback only): POST /admin/reset; POST /admin/disconnect?user=&reason=drop|terminated|exit;
//   GET /admin/state; POST /admin/account?user= {gold?, capacity?, drops?, items?:[{itemId, name?, kind?,
//   count?, price?, protected?, locked?}]}; POST /admin/assets?status=403 (0 serves the assets again).
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;

public static partial class Game
{
    const string Host = "play.melririx.com";
    const int MapSeconds = 30;
    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
    static readonly Regex UserRule = new("^[a-z0-9_]{3,20}$");
    static readonly Dictionary<string, Account> Accounts = [];
    static readonly Dictionary<string, Session> Sessions = [];
    static int _assetStatus, _nextUid;
    static readonly (int Id, string Name)[] Maps =
        [(11, "Đồng Cỏ Xanh"), (12, "Rừng Sương"), (13, "Hang Đá Đỏ"), (14, "Thung Lũng Gió")];
    static readonly (int ItemId, string Name, int Price)[] Wares =
        [(1001, "Kim Sang Dược(Tiểu)", 20), (1002, "Bình máu lớn", 60), (2001, "Nhân sâm hình người", 25), (2002, "Sâm lớn", 80)];
    static readonly (int ItemId, string Name, int Price, bool Protected)[] Loot =
        [(3001, "Giáp Da", 40, false), (3002, "Mũ Sắt", 35, false), (3003, "Kiếm Đồng", 55, false),
         (3004, "Nhẫn Ngọc Lam", 150, true)];
    static readonly Dictionary<string, (string Text, long Gold, int ItemId, int Count)> Gifts = new()
    {
        ["WELCOME2026"] = ("1.000 vàng", 1000, 0, 0),
        ["TANTHU2026"] = ("10 Kim Sang Dược(Tiểu)", 0, 1001, 10),
        ["MELRIRIX"] = ("200 vàng và 5 Nhân sâm hình người", 200, 2001, 5),
    };
    static readonly HashSet<string> ExpiredGifts = ["HETHAN2025"];

    sealed class Item
    {
        public int Uid { get; set; }
        public int ItemId { get; set; }
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "equipment";
        public int Count { get; set; } = 1;
        public int Price { get; set; }
        public bool Protected { get; set; }
        public bool Locked { get; set; }
    }

    sealed class Account
    {
        public string Name = "";
        public long Gold = 500;
        public int Capacity = 20, LastChannel;
        public bool Drops = true;
        public List<Item> Items = [];
        public HashSet<string> Redeemed = [];
        public Session? Session;
    }

    sealed class Session
    {
        public string Token = "", Stage = "server-select", Character = "", Invite = "";
        public Account Acc = null!;
        public int Channel, Slot = -1, MapIndex;
        public bool Traveling, AtNpc, GiftBusy;
        public DateTime EnterAt, MapAt, LoadingUntil, TravelUntil, NpcUntil, InviteUntil;
        public Party? Party;
    }

    sealed class Party
    {
        public string Leader = "";
        public List<Session> Members = [];
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/", () => Results.Content(IndexHtml, "text/html; charset=utf-8")).RequireHost(Host);
        app.MapGet("/assets/client.js", () => _assetStatus != 0 ? Results.StatusCode(_assetStatus) :
            Results.Content(ClientJs, "text/javascript; charset=utf-8")).RequireHost(Host);
        var api = app.MapGroup("/api").RequireHost(Host);
        api.MapPost("/login", (Delegate)Login);
        api.MapGet("/channels", async () =>
        {
            await Task.Delay(500);
            lock (Gate)
                return Results.Json(Enumerable.Range(1, 6).Select(id => new
                {
                    id, name = $"Kênh {id}",
                    load = Sessions.Values.Count(s => s.Channel == id && s.Stage == "world"),
                }), Json);
        });
        api.MapGet("/state", (HttpContext ctx) => Act(ctx, "state", null));
        api.MapPost("/gift", (Delegate)Gift);
        api.MapPost("/{**action}", async (HttpContext ctx, string action) => Act(ctx, action, await Body(ctx)));

        var admin = app.MapGroup("/admin").RequireHost(Host).AddEndpointFilter(async (ctx, next) =>
        {
            var ip = ctx.HttpContext.Connection.RemoteIpAddress ?? IPAddress.None;
            return IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip) ?
                await next(ctx) : Results.StatusCode(403);
        });
        admin.MapPost("/reset", () =>
        {
            lock (Gate) { Accounts.Clear(); Sessions.Clear(); _assetStatus = 0; }
            return Results.Ok();
        });
        admin.MapPost("/assets", (int status) => { _assetStatus = status; return Results.Ok(); });
        admin.MapPost("/disconnect", (string user, string? reason) =>
        {
            lock (Gate)
            {
                Tick(DateTime.UtcNow);
                if (!Accounts.TryGetValue(user, out var a) || a.Session is not { } s) return Results.NotFound();
                End(s, reason switch { "terminated" => "terminated", "exit" => "exit", _ => "dropped" });
                return Results.Json(AccountView(a), Json);
            }
        });
        admin.MapGet("/state", () =>
        {
            lock (Gate)
            {
                Tick(DateTime.UtcNow);
                return Results.Json(new { accounts = Accounts.Values.Select(AccountView) }, Json);
            }
        });
        admin.MapPost("/account", async (HttpContext ctx, string user) =>
        {
            var body = await Body(ctx);
            lock (Gate)
            {
                if (!UserRule.IsMatch(user)) return Results.BadRequest();
                var a = GetAccount(user);
                if (body?["gold"] != null) a.Gold = Int(body["gold"]);
                if (body?["capacity"] != null) a.Capacity = Math.Clamp((int)Int(body["capacity"]), 1, 200);
                if (body?["drops"] is JsonValue drops) a.Drops = drops.GetValue<bool>();
                if (body?["items"] is JsonArray items)
                    a.Items = [.. items.Select(n => MakeItem((int)Int(n?["itemId"]), Str(n, "name"), Str(n, "kind"),
                        (int)Int(n?["count"]), (int)Int(n?["price"]), Bool(n, "protected"), Bool(n, "locked")))];
                return Results.Json(AccountView(a), Json);
            }
        });
    }

    static async Task<IResult> Login(HttpContext ctx)
    {
        var body = await Body(ctx);
        var user = Str(body, "username").Trim();
        await Task.Delay(400);
        lock (Gate)
        {
            if (!UserRule.IsMatch(user) || Str(body, "password") != "secret")
                return Results.Json(new { ok = false, error = "credentials",
                    message = "Sai tài khoản hoặc mật khẩu." }, Json, statusCode: 401);
            var a = GetAccount(user);
            if (a.Session is { } old) End(old, "replaced");
            var s = new Session { Token = Guid.NewGuid().ToString("N"), Acc = a };
            Sessions[s.Token] = s;
            a.Session = s;
            return Results.Json(new { ok = true, token = s.Token, message = "", state = State(s) }, Json);
        }
    }

    static async Task<IResult> Gift(HttpContext ctx)
    {
        var code = Str(await Body(ctx), "code").Trim().ToUpperInvariant();
        Session? s;
        lock (Gate)
        {
            if (!Find(ctx, out s)) return Gone();
            if (s.Stage != "world") return Reply(s, false, "Chưa vào thế giới game.");
            if (s.GiftBusy) return Reply(s, false, "Đang xử lý mã trước, vui lòng chờ.");
            s.GiftBusy = true;
        }
        await Task.Delay(1200);
        lock (Gate)
        {
            s.GiftBusy = false;
            var a = s.Acc;
            if (ExpiredGifts.Contains(code)) return Reply(s, false, "Mã quà tặng đã hết hạn.");
            if (!Gifts.TryGetValue(code, out var gift)) return Reply(s, false, "Mã quà tặng không tồn tại.");
            if (a.Redeemed.Contains(code)) return Reply(s, false, "Mã quà tặng đã được sử dụng.");
            if (gift.Count > 0 && !AddPotions(a, gift.ItemId, gift.Count))
                return Reply(s, false, "Túi đã đầy, chưa nhận được quà.");
            a.Gold += gift.Gold;
            a.Redeemed.Add(code);
            return Reply(s, true, $"Nhận quà thành công: {gift.Text}.");
        }
    }

    static IResult Act(HttpContext ctx, string action, JsonNode? body)
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            Tick(now);
            if (!Find(ctx, out var s)) return Gone();
            var a = s.Acc;
            var world = s.Stage == "world";
            switch (action)
            {
                case "state": return Reply(s, true, "");
                case "channel":
                    var channel = (int)Int(body?["channel"]);
                    if (s.Stage is not ("server-select" or "exit")) return Reply(s, false, "Không ở màn chọn kênh.");
                    if (channel is < 1 or > 6) return Reply(s, false, "Kênh không tồn tại.");
                    s.Channel = a.LastChannel = channel;
                    s.Stage = "character-select";
                    return Reply(s, true, "");
                case "back":
                    if (s.Stage != "character-select") return Reply(s, false, "");
                    s.Stage = "server-select";
                    s.Channel = 0;
                    return Reply(s, true, "");
                case "character":
                    var slot = (int)Int(body?["slot"]);
                    if (s.Stage != "character-select") return Reply(s, false, "Không ở màn chọn nhân vật.");
                    if (slot is < 0 or > 5) return Reply(s, false, "Ô nhân vật trống.");
                    s.Slot = slot;
                    s.Character = $"{a.Name}-{slot + 1}";
                    s.Stage = "entering";
                    s.EnterAt = now.AddSeconds(1.5);
                    return Reply(s, true, "");
                case "resume":
                    if (s.Stage is "replaced" or "terminated") return Reply(s, false, "Phiên đã kết thúc.");
                    End(s, "server-select");
                    return Reply(s, true, "");
                case "party/invite":
                    var name = Str(body, "name");
                    var peerWorld = (int)Int(body?["world"]);
                    if (!world) return Reply(s, false, "Chưa vào thế giới game.");
                    if (s.Party != null && s.Party.Leader != s.Character) return Reply(s, false, "Chỉ trưởng nhóm được mời.");
                    if (s.Party?.Members.Count >= 8) return Reply(s, false, "Nhóm đã đủ người.");
                    var target = InWorld(name);
                    if (target == null || target == s) return Reply(s, false, $"Không tìm thấy nhân vật {name}.");
                    if (target.Channel != s.Channel || peerWorld > 0 && peerWorld != 1000 + target.Channel)
                        return Reply(s, false, $"{name} không ở cùng kênh.");
                    if (target.Party != null) return Reply(s, false, $"{name} đã có nhóm.");
                    target.Invite = s.Character;
                    target.InviteUntil = now.AddSeconds(60);
                    return Reply(s, true, $"Đã gửi lời mời tới {name}.");
                case "party/accept":
                    var leaderName = Str(body, "leader");
                    if (!world || s.Invite.Length == 0 || s.Invite != leaderName) return Reply(s, false, "Không có lời mời này.");
                    s.Invite = "";
                    var leader = InWorld(leaderName);
                    if (s.Party != null) return Reply(s, false, "Đã ở trong nhóm.");
                    if (leader == null || leader.Channel != s.Channel) return Reply(s, false, "Trưởng nhóm đã rời đi.");
                    if (leader.Party != null && leader.Party.Leader != leader.Character)
                        return Reply(s, false, "Người mời không còn là trưởng nhóm.");
                    leader.Party ??= new Party { Leader = leader.Character, Members = [leader] };
                    leader.Party.Members.Add(s);
                    s.Party = leader.Party;
                    return Reply(s, true, $"Đã vào nhóm của {leaderName}.");
                case "party/decline":
                    s.Invite = "";
                    return Reply(s, true, "");
                case "party/leave":
                    LeaveParty(s);
                    return Reply(s, true, "Đã rời nhóm.");
                case "npc/go":
                    if (!world || now < s.LoadingUntil) return Reply(s, false, "Chưa thể di chuyển lúc này.");
                    if (!s.AtNpc && !s.Traveling) { s.Traveling = true; s.TravelUntil = now.AddSeconds(2); }
                    return Reply(s, true, "Đang tới Thương nhân Lý.");
                case "npc/leave":
                    s.AtNpc = s.Traveling = false;
                    if (s.MapAt < now.AddSeconds(5)) s.MapAt = now.AddSeconds(5);
                    return Reply(s, true, "");
                case "shop/buy":
                    if (!s.AtNpc) return Reply(s, false, "Cần đứng cạnh Thương nhân.");
                    var itemId = (int)Int(body?["itemId"]);
                    var count = (int)Int(body?["count"]);
                    var ware = Wares.FirstOrDefault(w => w.ItemId == itemId);
                    if (ware.ItemId == 0) return Reply(s, false, "Thương nhân không bán vật phẩm này.");
                    if (count is < 1 or > 9999) return Reply(s, false, "Số lượng không hợp lệ.");
                    var cost = (long)ware.Price * count;
                    if (cost > a.Gold) return Reply(s, false, "Không đủ vàng.");
                    if (!AddPotions(a, itemId, count)) return Reply(s, false, "Túi đã đầy.");
                    a.Gold -= cost;
                    s.NpcUntil = now.AddSeconds(60);
                    return Reply(s, true, $"Đã mua {count} {ware.Name} ({cost} vàng).");
                case "shop/sell":
                    if (!s.AtNpc) return Reply(s, false, "Cần đứng cạnh Thương nhân.");
                    var sold = new List<int>();
                    var refused = new List<object>();
                    long got = 0;
                    foreach (var node in body?["uids"] as JsonArray ?? [])
                    {
                        var uid = (int)Int(node);
                        var item = a.Items.Find(i => i.Uid == uid);
                        var why = item == null ? "missing" : item.Kind != "equipment" ? "not-equipment" :
                            item.Locked ? "locked" : null;
                        if (why != null) { refused.Add(new { uid, reason = why }); continue; }
                        a.Items.Remove(item!);
                        a.Gold += item!.Price;
                        got += item.Price;
                        sold.Add(uid);
                    }
                    s.NpcUntil = now.AddSeconds(60);
                    return Results.Json(new
                    {
                        ok = sold.Count > 0,
                        message = sold.Count > 0 ? $"Đã bán {sold.Count} món, nhận {got} vàng." : "Không bán được món nào.",
                        sold, refused, state = State(s),
                    }, Json);
                default: return Results.NotFound();
            }
        }
    }

    /// <summary>Advances time-driven state: entering the world, NPC travel, map changes, invite expiry.</summary>
    static void Tick(DateTime now)
    {
        foreach (var s in Sessions.Values)
        {
            if (s.Stage == "entering" && now >= s.EnterAt)
            {
                s.Stage = "world";
                s.MapAt = now.AddSeconds(MapSeconds);
            }
            if (s.Stage != "world") continue;
            if (s.Traveling && now >= s.TravelUntil)
            {
                s.Traveling = false;
                s.AtNpc = true;
                s.NpcUntil = now.AddSeconds(60);
            }
            if (s.AtNpc && now >= s.NpcUntil) s.AtNpc = false;
            if (!s.AtNpc && !s.Traveling && now >= s.MapAt)
            {
                s.MapIndex = (s.MapIndex + 1) % Maps.Length;
                s.LoadingUntil = now.AddSeconds(2);
                s.MapAt = now.AddSeconds(MapSeconds + 2);
                var loot = Loot[_nextUid % Loot.Length];
                if (s.Acc.Drops && s.Acc.Items.Count < s.Acc.Capacity)
                    s.Acc.Items.Add(MakeItem(loot.ItemId, loot.Name, "equipment", 1, loot.Price, loot.Protected, false));
            }
            if (s.Invite.Length > 0 && now > s.InviteUntil) s.Invite = "";
        }
    }

    /// <summary>Takes a session out of the world: it leaves its party and its invite lapses.</summary>
    static void End(Session s, string stage)
    {
        LeaveParty(s);
        s.Invite = "";
        s.AtNpc = s.Traveling = false;
        s.Stage = stage;
        if (stage is "server-select" or "exit") { s.Channel = 0; s.Slot = -1; s.Character = ""; }
        if (stage is "replaced" or "terminated" && s.Acc.Session == s) s.Acc.Session = null;
    }

    /// <summary>A party below two members dissolves; a leaving leader hands over to the next member.</summary>
    static void LeaveParty(Session s)
    {
        if (s.Party is not { } p) return;
        s.Party = null;
        p.Members.Remove(s);
        if (p.Members.Count < 2)
        {
            foreach (var m in p.Members) m.Party = null;
            p.Members.Clear();
        }
        else if (p.Leader == s.Character) p.Leader = p.Members[0].Character;
    }

    static Session? InWorld(string character) =>
        Sessions.Values.FirstOrDefault(s => s.Stage == "world" && s.Character == character);

    static bool AddPotions(Account a, int itemId, int count)
    {
        var stack = a.Items.Find(i => i.Kind == "potion" && i.ItemId == itemId);
        if (stack == null)
        {
            if (a.Items.Count >= a.Capacity) return false;
            a.Items.Add(stack = MakeItem(itemId, "", "potion", 0, 0, false, false));
        }
        stack.Count += count;
        return true;
    }

    static Item MakeItem(int itemId, string name, string kind, int count, int price, bool isProtected, bool locked)
    {
        var ware = Wares.FirstOrDefault(w => w.ItemId == itemId);
        kind = kind is "equipment" or "potion" ? kind : ware.ItemId != 0 ? "potion" : "equipment";
        return new Item
        {
            Uid = ++_nextUid, ItemId = itemId, Kind = kind,
            Name = name.Length > 0 ? name : ware.ItemId != 0 ? ware.Name : $"Trang bị #{itemId}",
            Count = kind == "potion" ? Math.Max(0, count) : 1,
            Price = price > 0 ? price : kind == "potion" ? Math.Max(1, ware.Price / 2) : 30,
            Protected = isProtected, Locked = locked,
        };
    }

    static Account GetAccount(string user)
    {
        if (Accounts.TryGetValue(user, out var a)) return a;
        a = Accounts[user] = new Account { Name = user };
        a.Items = [MakeItem(3101, "Áo Vải Cũ", "equipment", 1, 15, false, false),
            MakeItem(3102, "Kiếm Gia Truyền", "equipment", 1, 500, true, true),
            MakeItem(3004, "Nhẫn Ngọc Lam", "equipment", 1, 150, true, false),
            MakeItem(1001, "", "potion", 5, 0, false, false), MakeItem(2001, "", "potion", 5, 0, false, false)];
        return a;
    }

    static object State(Session s)
    {
        var a = s.Acc;
        var world = s.Stage == "world";
        return new
        {
            stage = s.Stage, account = a.Name, server = "mr1", channel = s.Channel, lastChannel = a.LastChannel,
            slot = s.Slot, character = s.Character,
            characters = Enumerable.Range(1, 6).Select(i => $"{a.Name}-{i}"),
            world = world ? 1000 + s.Channel : 0, mapId = world ? Maps[s.MapIndex].Id : 0,
            map = world ? Maps[s.MapIndex].Name : "", loading = world && DateTime.UtcNow < s.LoadingUntil,
            traveling = s.Traveling, atNpc = s.AtNpc, npc = "Thương nhân Lý",
            party = s.Party is { } p ? new { leader = p.Leader, members = p.Members.Select(m => m.Character) } : null,
            invite = s.Invite, gold = a.Gold, capacity = a.Capacity, items = a.Items,
            shop = Wares.Select(w => new { itemId = w.ItemId, name = w.Name, price = w.Price }),
        };
    }

    static object AccountView(Account a)
    {
        var s = a.Session;
        return new
        {
            user = a.Name, loggedIn = s != null, stage = s?.Stage ?? "", world = s?.Stage == "world",
            channel = s?.Channel ?? 0, slot = s?.Slot ?? -1, character = s?.Character ?? "",
            map = s?.Stage == "world" ? Maps[s.MapIndex].Name : "", atNpc = s?.AtNpc ?? false,
            party = s?.Party is { } p ? new { leader = p.Leader, members = p.Members.Select(m => m.Character) } : null,
            invite = s?.Invite ?? "", gold = a.Gold, capacity = a.Capacity, drops = a.Drops, items = a.Items,
            redeemed = a.Redeemed, lastChannel = a.LastChannel,
        };
    }

    static bool Find(HttpContext ctx, out Session s) =>
        Sessions.TryGetValue(ctx.Request.Headers["X-Session"].ToString(), out s!);

    static IResult Gone() => Results.Json(new { ok = false, message = "Phiên không tồn tại.",
        state = new { stage = "terminated" } }, Json, statusCode: 401);

    static IResult Reply(Session s, bool ok, string message) =>
        Results.Json(new { ok, message, state = State(s) }, Json);

    static async Task<JsonNode?> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
    }

    static string Str(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue(out string? text) ? text : "";

    static bool Bool(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    static long Int(JsonNode? node) => node is JsonValue v ?
        v.TryGetValue(out long n) ? n : v.TryGetValue(out string? t) && long.TryParse(t, out n) ? n : 0 : 0;
}
