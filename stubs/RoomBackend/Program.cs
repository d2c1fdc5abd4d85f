// Stand-in for the room backend's assistant API (/Agent/pan-room-api.php and /Agent/pan-test-api.php)
// and its report page (/Agent/index.php?m=pan-report), the order source of the desktop's
// RoomBridgeClient. It serves the client's wire format on 127.0.0.1 with state kept in memory. It
// holds no signing key, so its heartbeat answer carries no server signature and the desktop refuses it.
//
// Start: dotnet run --project stubs/RoomBackend -- PORT
// Admin (for tests and tries):
//   POST /admin/rooms   {"code","name","admin"}            -> {"room_id","room_key","test_key"}
//   POST /admin/orders  {"room_id","orders":[{...}]}       -> {"ids":[...]}
//   GET  /admin/state?room_id=N                            -> orders, receipts, upstream events/failures, presence
// Console commands: room [NAME] | order ROOM GAME ISSUE CONTENT AMOUNT [RATIO] [ROUTE_LINE] | state ROOM
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class Room
{
    public string Id, Code, Name, Admin, RoomKey, TestKey;
    public int Heartbeats, Sequence;
    public readonly List<Order> Orders = new();
    public readonly JsonArray Receipts = new(), Events = new(), Failures = new();
    public JsonArray Presence = new();
    public string PresenceAt = "";
}

sealed class Order
{
    public JsonObject Data;
    public string State = "queued", LeaseToken = "";
}

static class Program
{
    static readonly object Gate = new();
    static readonly List<Room> Rooms = new();
    static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Room first = CreateRoom(null, "演示房间", "admin");
        Console.WriteLine("room backend stand-in on http://127.0.0.1:" + port + "/Agent/pan-room-api.php");
        Console.WriteLine("room " + first.Id + " key " + first.RoomKey + " test key " + first.TestKey);
        Console.Out.Flush();
        new Thread(() => { while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(context)); } }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try { Console.WriteLine(Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))); }
            catch (Exception exception) { Console.WriteLine("error: " + exception.Message); }
        }
        Thread.Sleep(Timeout.Infinite);
    }

    static string Command(string[] words)
    {
        if (words.Length == 0) return "";
        lock (Gate)
        {
            if (words[0] == "room")
            {
                Room room = CreateRoom(null, words.Length > 1 ? words[1] : "房间", "admin");
                return "room " + room.Id + " key " + room.RoomKey + " test key " + room.TestKey;
            }
            if (words[0] == "order" && words.Length >= 6)
            {
                var order = new JsonObject { ["game"] = words[2], ["issue"] = words[3], ["content"] = words[4], ["amount"] = decimal.Parse(words[5]) };
                if (words.Length > 6) order["ratio"] = decimal.Parse(words[6]);
                if (words.Length > 7) order["route_line"] = words[7];
                return "queued " + AddOrder(FindRoom(words[1]), order);
            }
            if (words[0] == "state" && words.Length > 1) return State(FindRoom(words[1])).ToJsonString(Options);
        }
        return "commands: room [NAME] | order ROOM GAME ISSUE CONTENT AMOUNT [RATIO] [ROUTE_LINE] | state ROOM";
    }

    static void Serve(HttpListenerContext context)
    {
        int status = 200;
        string body, type = "application/json; charset=utf-8";
        try
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/Agent/pan-room-api.php" || path == "/Agent/pan-test-api.php")
                (status, body) = Api(context.Request, path == "/Agent/pan-room-api.php" ? "pr_" : "pt_");
            else if (path == "/Agent/index.php" && context.Request.QueryString["m"] == "pan-report")
                (body, type) = (Report(context.Request.QueryString["room"]), "text/html; charset=utf-8");
            else if (path.StartsWith("/admin/"))
                (status, body) = Admin(path, context.Request);
            else
                (status, body) = (404, Error("没有这个地址"));
        }
        catch (Exception exception)
        {
            (status, body) = (400, Error(exception.Message));
        }
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static (int, string) Api(HttpListenerRequest request, string prefix)
    {
        if (request.HttpMethod != "POST") return (405, Error("请使用 POST"));
        JsonObject input = ReadJson(request);
        string key = (request.Headers["Authorization"] ?? "").StartsWith("Bearer ") ? request.Headers["Authorization"].Substring(7) : "";
        lock (Gate)
        {
            Room room = Rooms.FirstOrDefault(item => key.StartsWith(prefix) && (item.RoomKey == key || item.TestKey == key));
            if (room == null) return (401, Error("打盘密码无效或已停用"));
            string requested = Text(input, "room_id");
            if (requested.Length > 0 && requested != room.Id) return (403, Error("房间编号与打盘密码不匹配"));
            string action = Text(input, "action");
            var answer = new JsonObject { ["ok"] = true };
            switch (action)
            {
                case "heartbeat":
                    room.Heartbeats++;
                    Uri url = request.Url;
                    answer["room_id"] = room.Id; answer["room_code"] = room.Code; answer["room_name"] = room.Name; answer["room_admin"] = room.Admin;
                    answer["protocol_version"] = "3";
                    answer["server_origin"] = url.Scheme + "://" + url.Authority.ToLowerInvariant() + url.AbsolutePath;
                    answer["capabilities"] = new JsonArray("batch_orders", "upstream_failures", "presence");
                    // No server_signature: the stand-in has no signing key.
                    break;
                case "lease":
                    int limit = Math.Clamp(input["limit"] == null ? 1 : input["limit"].GetValue<int>(), 1, 100);
                    var leased = new JsonArray();
                    foreach (Order order in room.Orders.Where(item => item.State == "queued").Take(limit))
                    {
                        order.State = "leased";
                        order.LeaseToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                        var copy = (JsonObject)order.Data.DeepClone();
                        copy["lease_token"] = order.LeaseToken;
                        leased.Add(copy);
                    }
                    answer["orders"] = leased;
                    break;
                case "receipts":
                    var confirmed = new JsonArray();
                    foreach (JsonObject receipt in Items(input, "receipts"))
                    {
                        string id = Text(receipt, "order_id"), outcome = Text(receipt, "outcome");
                        Order order = room.Orders.FirstOrDefault(item => Text(item.Data, "id") == id);
                        if (order == null || order.LeaseToken == "" || order.LeaseToken != Text(receipt, "lease_token") || (outcome != "validated" && outcome != "rejected")) continue;
                        if (order.State == "leased")
                        {
                            order.State = outcome;
                            room.Receipts.Add(new JsonObject { ["order_id"] = id, ["outcome"] = outcome, ["reason_code"] = Text(receipt, "reason_code"), ["message"] = Text(receipt, "message"), ["at"] = Now() });
                        }
                        // A repeated receipt with the same outcome is confirmed again.
                        if (order.State == outcome) confirmed.Add(id);
                    }
                    answer["confirmed"] = confirmed;
                    break;
                case "upstream_events":
                    int accepted = 0;
                    foreach (JsonObject item in Items(input, "events"))
                    {
                        var copy = (JsonObject)item.DeepClone();
                        string id = Text(item, "request_id");
                        copy["known"] = room.Orders.Any(order => Text(order.Data, "id") == id && order.State == "validated");
                        copy["received_at"] = Now();
                        room.Events.Add(copy);
                        accepted++;
                    }
                    answer["accepted"] = accepted;
                    break;
                case "upstream_failures":
                    foreach (JsonObject item in Items(input, "failures"))
                    {
                        var copy = (JsonObject)item.DeepClone();
                        copy["received_at"] = Now();
                        room.Failures.Add(copy);
                    }
                    answer["accepted"] = room.Failures.Count;
                    break;
                case "presence":
                    room.Presence = input["routes"] is JsonArray routes ? (JsonArray)routes.DeepClone() : new JsonArray();
                    room.PresenceAt = Now();
                    break;
                default:
                    return (400, Error("未知的接口动作：" + action));
            }
            return (200, answer.ToJsonString(Options));
        }
    }

    static (int, string) Admin(string path, HttpListenerRequest request)
    {
        lock (Gate)
        {
            if (path == "/admin/rooms" && request.HttpMethod == "POST")
            {
                JsonObject input = ReadJson(request);
                Room room = CreateRoom(Text(input, "code"), Text(input, "name"), Text(input, "admin"));
                return (200, new JsonObject { ["room_id"] = room.Id, ["room_key"] = room.RoomKey, ["test_key"] = room.TestKey }.ToJsonString(Options));
            }
            if (path == "/admin/orders" && request.HttpMethod == "POST")
            {
                JsonObject input = ReadJson(request);
                Room room = FindRoom(Text(input, "room_id"));
                var ids = new JsonArray();
                foreach (JsonObject order in Items(input, "orders")) ids.Add(AddOrder(room, (JsonObject)order.DeepClone()));
                return (200, new JsonObject { ["ids"] = ids }.ToJsonString(Options));
            }
            if (path == "/admin/state")
                return (200, State(FindRoom(request.QueryString["room_id"])).ToJsonString(Options));
        }
        return (404, Error("没有这个地址"));
    }

    static Room CreateRoom(string code, string name, string admin)
    {
        var room = new Room
        {
            Id = (Rooms.Count + 1).ToString(),
            Name = string.IsNullOrEmpty(name) ? "房间" : name,
            Admin = string.IsNullOrEmpty(admin) ? "admin" : admin,
            RoomKey = "pr_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            TestKey = "pt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
        };
        room.Code = string.IsNullOrEmpty(code) ? "R" + room.Id.PadLeft(4, '0') : code;
        Rooms.Add(room);
        return room;
    }

    static Room FindRoom(string id)
    {
        return Rooms.FirstOrDefault(item => item.Id == id) ?? throw new InvalidOperationException("没有房间 " + id);
    }

    /// <summary>
    /// Fills the order's defaults: a room-scoped id, ratio 100 and the amount to transfer as
    /// amount × ratio / 100.
    /// </summary>
    static string AddOrder(Room room, JsonObject order)
    {
        room.Sequence++;
        if (Text(order, "id") == "") order["id"] = room.Id + "-" + room.Sequence.ToString("D6");
        decimal amount = Number(order, "amount"), ratio = order["ratio"] == null ? 100m : Number(order, "ratio");
        order["amount"] = amount; order["ratio"] = ratio;
        if (order["ratio_scope"] == null) order["ratio_scope"] = "全部";
        if (order["transfer_amount"] == null) order["transfer_amount"] = Math.Round(amount * ratio / 100m, 2, MidpointRounding.AwayFromZero);
        if (Rooms.Any(item => item.Orders.Any(existing => Text(existing.Data, "id") == Text(order, "id")))) throw new InvalidOperationException("单号重复：" + Text(order, "id"));
        room.Orders.Add(new Order { Data = order });
        return Text(order, "id");
    }

    static JsonObject State(Room room)
    {
        var orders = new JsonArray();
        foreach (Order order in room.Orders)
        {
            var copy = (JsonObject)order.Data.DeepClone();
            copy["state"] = order.State;
            orders.Add(copy);
        }
        return new JsonObject
        {
            ["room_id"] = room.Id, ["heartbeats"] = room.Heartbeats, ["orders"] = orders,
            ["receipts"] = room.Receipts.DeepClone(), ["upstream_events"] = room.Events.DeepClone(), ["upstream_failures"] = room.Failures.DeepClone(),
            ["presence"] = room.Presence.DeepClone(), ["presence_at"] = room.PresenceAt
        };
    }

    static string Report(string roomId)
    {
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>房间报表</title></head><body><h1>房间报表</h1>");
        lock (Gate)
        {
            foreach (Room room in Rooms.Where(item => string.IsNullOrEmpty(roomId) || item.Id == roomId))
            {
                html.Append("<h2>").Append(WebUtility.HtmlEncode(room.Code + " · " + room.Name)).Append("</h2><table border=\"1\"><tr><th>单号</th><th>游戏</th><th>期号</th><th>内容</th><th>应传金额</th><th>状态</th><th>回执</th><th>上游</th></tr>");
                foreach (Order order in room.Orders)
                {
                    string id = Text(order.Data, "id");
                    JsonNode receipt = room.Receipts.LastOrDefault(item => Text((JsonObject)item, "order_id") == id);
                    JsonNode upstream = room.Events.LastOrDefault(item => Text((JsonObject)item, "request_id") == id)
                        ?? room.Failures.LastOrDefault(item => Text((JsonObject)item, "order_key") == id);
                    html.Append("<tr>");
                    foreach (string cell in new[] { id, Text(order.Data, "game"), Text(order.Data, "issue"), Text(order.Data, "content"), Text(order.Data, "transfer_amount"), order.State,
                        receipt == null ? "" : Text((JsonObject)receipt, "message"), upstream == null ? "" : Text((JsonObject)upstream, "state") + " " + Text((JsonObject)upstream, "message") })
                        html.Append("<td>").Append(WebUtility.HtmlEncode(cell)).Append("</td>");
                    html.Append("</tr>");
                }
                html.Append("</table>");
            }
        }
        return html.Append("</body></html>").ToString();
    }

    static JsonObject ReadJson(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        return text.Trim().Length == 0 ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException("请求不是 JSON 对象");
    }

    static IEnumerable<JsonObject> Items(JsonObject data, string name)
    {
        return data[name] is JsonArray array ? array.OfType<JsonObject>().ToList() : new List<JsonObject>();
    }

    static string Text(JsonObject data, string name)
    {
        JsonNode node = data[name];
        if (node == null) return "";
        return node is JsonValue value && value.TryGetValue(out string text) ? text : node.ToJsonString();
    }

    static decimal Number(JsonObject data, string name)
    {
        JsonNode node = data[name];
        if (node == null) return 0m;
        return node is JsonValue value && value.TryGetValue(out string text) ? decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : node.GetValue<decimal>();
    }

    static string Now() { return DateTime.UtcNow.ToString("o"); }

    static string Error(string message) { return new JsonObject { ["ok"] = false, ["error"] = message }.ToJsonString(Options); }
}
