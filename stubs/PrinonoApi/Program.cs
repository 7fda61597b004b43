// Stands in for the Prinono cloud API (login, POS device maps, orders, status counts) that BranoRen and
// Quantum Fast Sell Prinono call at PrinonoWebhookApiBaseUrl. State is kept in memory. POST /api/test/device
// does what the payment device does to an order (lock, pay, cancel, error).
// Start: dotnet PrinonoApi.dll --port=5080 --username=prinono --password=prinono123 (listens on 127.0.0.1 only).
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
string username = builder.Configuration["username"] ?? string.Empty;
string password = builder.Configuration["password"] ?? string.Empty;
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + (builder.Configuration["port"] ?? "5080"));

var tokens = new HashSet<string>();
var deviceMaps = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
var orders = new List<JsonObject>();
var state = new object();

// Every call but login and the status counts (the companion asks for them without a token) needs a token from login.
app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value ?? string.Empty;
    string auth = context.Request.Headers.Authorization.ToString();
    bool authorized;
    lock (state) authorized = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.Contains(auth.Substring(7).Trim());
    if (!authorized && !path.Equals("/api/login", StringComparison.OrdinalIgnoreCase) && !path.Equals("/api/getOrderStatusCounts", StringComparison.OrdinalIgnoreCase))
    {
        await Results.Json(new { error = "Yetkisiz." }, statusCode: 401).ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapPost("/api/login", (JsonObject body) =>
{
    if ((string?)body["username"] != username || (string?)body["password"] != password)
        return Results.Json(new { error = "Kullanici adi veya sifre hatali." }, statusCode: 401);
    string token = Guid.NewGuid().ToString("N");
    lock (state) tokens.Add(token);
    return Results.Json(new { accessToken = token });
});

// A sync sends all maps of the integrator; they replace what it sent before.
app.MapPost("/api/internal/syncPosDeviceMaps", (JsonObject body) =>
{
    string appId = (string?)body["integratorAppId"] ?? string.Empty;
    var maps = (JsonArray)Camel(body["maps"] ?? new JsonArray())!;
    lock (state) deviceMaps[appId] = maps;
    return Results.Json(new JsonObject { ["integratorAppId"] = appId, ["maps"] = maps.DeepClone() });
});

app.MapPost("/api/internal/upsertOrder", (JsonObject body) =>
{
    var payload = (JsonObject)Camel(body)!;
    string csn = ((string?)payload["csn"] ?? string.Empty).Trim();
    int no = payload["no"]?.GetValue<int>() ?? 0;
    if (csn.Length == 0 || no <= 0 || payload["items"] is not JsonArray { Count: > 0 })
        return Results.Json(new { error = "csn, no ve items zorunludur." }, statusCode: 400);

    payload["status"] = ((string?)payload["status"] ?? "OPEN").Trim().ToUpperInvariant();
    lock (state)
    {
        var order = orders.FirstOrDefault(o => (string?)o["csn"] == csn && (int)o["no"]! == no);
        payload["id"] = order?["id"]?.DeepClone() ?? Guid.NewGuid().ToString();
        payload["payments"] = order?["payments"]?.DeepClone() ?? new JsonArray();
        if (order != null)
            orders[orders.IndexOf(order)] = payload;
        else
            orders.Add(payload);
        return Results.Json(payload.DeepClone());
    }
});

app.MapGet("/api/getOrders", (string? csn, int? no, string? status, int? pageNumber, int? pageSize) =>
{
    int size = pageSize ?? 20, page = pageNumber ?? 1;
    lock (state)
    {
        var items = orders.Where(o => (string.IsNullOrEmpty(csn) || (string?)o["csn"] == csn)
                                      && (no == null || (int)o["no"]! == no)
                                      && (string.IsNullOrEmpty(status) || string.Equals((string?)o["status"], status, StringComparison.OrdinalIgnoreCase)))
                          .Skip((page - 1) * size).Take(size).Select(o => o.DeepClone());
        return Results.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray()) });
    }
});

app.MapGet("/api/getOrderById", (string? id) =>
{
    lock (state)
    {
        var order = orders.FirstOrDefault(o => string.Equals((string?)o["id"], id, StringComparison.OrdinalIgnoreCase));
        return order == null ? Results.Json(new { error = "Siparis bulunamadi." }, statusCode: 404) : Results.Json(order.DeepClone());
    }
});

app.MapGet("/api/getOrderStatusCounts", (string? integratorAppId) =>
{
    lock (state)
    {
        var statuses = orders.Where(o => string.IsNullOrEmpty(integratorAppId) || string.Equals((string?)o["integratorAppId"], integratorAppId, StringComparison.OrdinalIgnoreCase))
                             .Select(o => (string?)o["status"]).ToList();
        return Results.Json(new { open = statuses.Count(s => s == "OPEN"), locked = statuses.Count(s => s == "LOCKED"), closed = statuses.Count(s => s == "CLOSED") });
    }
});

// The payment device: {id | csn + no, action: lock | pay | cancel | error, cashAmount, cardAmount, acquirerName, close}.
// pay records the cash and card payments and closes the order; with "close": false the order stays LOCKED, as the
// device holds it while it takes payments.
app.MapPost("/api/test/device", (JsonObject body) =>
{
    string? id = (string?)body["id"];
    string? csn = (string?)body["csn"];
    int? no = body["no"]?.GetValue<int>();
    lock (state)
    {
        var order = orders.FirstOrDefault(o => id != null ? string.Equals((string?)o["id"], id, StringComparison.OrdinalIgnoreCase) : (string?)o["csn"] == csn && (int)o["no"]! == no);
        if (order == null)
            return Results.Json(new { error = "Siparis bulunamadi." }, statusCode: 404);

        switch (((string?)body["action"] ?? string.Empty).ToLowerInvariant())
        {
            case "lock": order["status"] = "LOCKED"; break;
            case "cancel": order["status"] = "CANCELLED"; break;
            case "error": order["status"] = "ERROR"; break;
            case "pay":
                var payments = (JsonArray)order["payments"]!;
                decimal cash = body["cashAmount"]?.GetValue<decimal>() ?? 0m, card = body["cardAmount"]?.GetValue<decimal>() ?? 0m;
                if (cash > 0m)
                    payments.Add(new JsonObject { ["type"] = "CASH", ["amount"] = cash, ["acquirerName"] = null, ["createdAt"] = DateTime.UtcNow });
                if (card > 0m)
                    payments.Add(new JsonObject { ["type"] = "CARD", ["amount"] = card, ["acquirerName"] = (string?)body["acquirerName"], ["createdAt"] = DateTime.UtcNow });
                order["status"] = body["close"]?.GetValue<bool>() == false ? "LOCKED" : "CLOSED";
                break;
            default:
                return Results.Json(new { error = "Gecersiz islem: " + body["action"] }, statusCode: 400);
        }
        return Results.Json(order.DeepClone());
    }
});

app.Run();

static JsonNode? Camel(JsonNode? node) => node switch
{
    JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key.Length == 0 ? p.Key : char.ToLowerInvariant(p.Key[0]) + p.Key.Substring(1), Camel(p.Value)))),
    JsonArray arr => new JsonArray(arr.Select(Camel).ToArray()),
    _ => node?.DeepClone()
};
