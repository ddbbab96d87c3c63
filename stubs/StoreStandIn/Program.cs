// Stand-in for the MiriTo Connector WordPress plugin. The real store is a WooCommerce site
// with that plugin; this small web app answers the plugin's routes (?rest_route=/mirito/v1/...)
// the way WooConnector calls them: pairing with a six-digit code, Ed25519-signed requests,
// signed answers, a catalogue loaded from a JSON file, and runs that really change it.
// Everything lives in memory for the life of the process.
//
//   dotnet run --project stubs/StoreStandIn -- <port> <catalogue.json>

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/StoreStandIn -- <port> <catalogue.json>");
    return 2;
}

var catalogue = Catalogue.Load(args[1]);
var runs = new Runs(catalogue);
var siteKey = new Ed25519PrivateKeyParameters(new SecureRandom());
var sitePk = B64.Encode(siteKey.GeneratePublicKey().GetEncoded());
var siteId = "s" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
var siteUrl = $"http://127.0.0.1:{port}";
var pairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
var clients = new Dictionary<string, byte[]>();  // client id -> device public key
var nonces = new Dictionary<string, long>();     // nonces seen -> when
var gate = new object();

string[] capabilities =
[
    "catalogue_delta", "global_attributes", "brands", "images", "create_draft", "create_live",
    "create_variable", "add_variations", "convert_to_variable", "create_store_terms", "merge_options"
];

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(siteUrl);
var app = builder.Build();
app.Run(HandleAsync);
await app.StartAsync();
Console.WriteLine($"MiriTo Connector stand-in at {siteUrl}");
Console.WriteLine($"Pairing code: {pairingCode}");
Console.Out.Flush();
await app.WaitForShutdownAsync();
return 0;

async Task HandleAsync(HttpContext ctx)
{
    using var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    var raw = ms.ToArray();
    var route = ctx.Request.Query["rest_route"].ToString();
    var nonce = route == "/mirito/v1/pair" ? "pair" : ctx.Request.Headers["X-MiriTo-Nonce"].ToString();

    int status = 200;
    JsonNode answer;
    try
    {
        lock (gate) answer = Dispatch(ctx.Request, route, raw);
    }
    catch (ApiError e) { status = e.Status; answer = e.ToJson(); }
    catch (Exception e) when (e is FormatException or InvalidOperationException or JsonException or OverflowException)
    {
        status = 400;
        answer = new ApiError(400, "mirito_bad_request", e.Message).ToJson();
    }
    catch (Exception e)
    {
        status = 500;
        answer = new ApiError(500, "mirito_internal", e.Message).ToJson();
    }

    // Every answer is signed: "LCS1R\n" + nonce + "\n" + sha256hex(body).
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=UTF-8";
    ctx.Response.Headers["X-MiriTo-Signature"] = Sign("LCS1R\n" + nonce + "\n" + Hex(SHA256.HashData(bytes)));
    await ctx.Response.Body.WriteAsync(bytes);
}

JsonNode Dispatch(HttpRequest req, string route, byte[] raw)
{
    const string ns = "/mirito/v1/";
    if (!route.StartsWith(ns, StringComparison.Ordinal))
        throw NoRoute();
    var method = req.Method.ToUpperInvariant();
    if (method == "POST" && route == ns + "pair")
        return Pair(Body(raw));

    var q = req.Query.Where(kv => kv.Key != "rest_route").ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
    string Q(string key) => q.GetValueOrDefault(key) ?? "";
    var client = "";
    Func<JsonNode>? handler = (method, route[ns.Length..].Split('/')) switch
    {
        ("GET", ["handshake"]) => Handshake,
        ("GET", ["catalogue"]) => () => catalogue.CatalogueAnswer(Q("page"), Q("per_page"), Q("modified_after"), Q("ids")),
        ("GET", ["categories"]) => catalogue.CategoriesAnswer,
        ("GET", ["attributes"]) => catalogue.AttributesAnswer,
        ("GET", ["brands"]) => catalogue.BrandsAnswer,
        ("GET", ["media"]) => () => catalogue.FindMedia(Q("sha256")),
        ("POST", ["media"]) => () => catalogue.AddMedia(Body(raw)),
        ("GET", ["orders"]) => () => catalogue.OrdersAnswer(Q("created_after"), Q("status"), Q("page")),
        ("GET", ["settings", var key]) => () => catalogue.Setting(key),
        ("PUT", ["settings", var key]) => () => catalogue.PutSetting(key, Body(raw)),
        ("DELETE", ["pairing", "self"]) => () => { clients.Remove(client); return new JsonObject { ["ok"] = true }; },
        ("POST", ["runs"]) => () => runs.ReceivePart(client, Body(raw)),
        ("GET", ["runs"]) => () => runs.List(Q("page")),
        ("GET", ["runs", var id]) => () => runs.Get(id, Q("items"), Q("page")),
        ("POST", ["runs", var id, "commit"]) => () => runs.Commit(id),
        ("POST", ["runs", var id, "undo"]) => () => runs.Undo(id, client),
        _ => null
    };
    if (handler == null)
        throw NoRoute();
    client = Authenticate(req, method, route, q, raw);
    return handler();
}

static ApiError NoRoute() => new(404, "rest_no_route", "No route was found matching the URL and request method.");

static JsonObject Body(byte[] raw) =>
    JsonNode.Parse(raw.Length == 0 ? "null"u8 : raw) as JsonObject
    ?? throw new ApiError(400, "mirito_bad_request", "The request needs a JSON object.");

// The device signs "LCS1\nMETHOD\nroute\nquery\nts\nnonce\nsha256hex(body)\nclientId".
string Authenticate(HttpRequest req, string method, string route, Dictionary<string, string> q, byte[] raw)
{
    var id = req.Headers["X-MiriTo-Client"].ToString();
    var ts = req.Headers["X-MiriTo-Timestamp"].ToString();
    var nonce = req.Headers["X-MiriTo-Nonce"].ToString();
    var sig = req.Headers["X-MiriTo-Signature"].ToString();
    if (!clients.TryGetValue(id, out var pk))
        throw new ApiError(401, "mirito_unknown_client", "This PC is not paired with the store. Pair it again.");

    var query = string.Join("&", q.OrderBy(kv => kv.Key, StringComparer.Ordinal)
        .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
    var canonical = string.Join("\n", "LCS1", method, route, query, ts, nonce, Hex(SHA256.HashData(raw)), id);
    if (!Verify(pk, Encoding.UTF8.GetBytes(canonical), sig))
        throw new ApiError(401, "mirito_bad_signature", "The request was not signed correctly.");

    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) || Math.Abs(now - t) > 300)
        throw new ApiError(401, "mirito_clock_skew", "The PC clock and the store clock differ by more than five minutes.",
            new JsonObject { ["server_time"] = now });
    if (nonce.Length == 0 || nonces.ContainsKey(nonce))
        throw new ApiError(401, "mirito_replay", "This request was already received.");
    if (nonces.Count > 10_000)
        foreach (var old in nonces.Where(kv => now - kv.Value > 600).Select(kv => kv.Key).ToList())
            nonces.Remove(old);
    nonces[nonce] = now;
    return id;
}

JsonObject Pair(JsonObject b)
{
    var code = ((string?)b["code"] ?? "").Replace(" ", "").Replace("-", "");
    if (code != pairingCode)
        throw new ApiError(403, "mirito_bad_code", "The pairing code is not right.");
    byte[] pk;
    try { pk = B64.Decode((string?)b["dev_pk"] ?? ""); }
    catch (FormatException) { pk = []; }
    if (pk.Length != 32)
        throw new ApiError(400, "mirito_bad_key", "dev_pk must be a 32-byte Ed25519 public key (base64url).");

    var clientId = "c" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    clients[clientId] = pk;
    Console.WriteLine($"Paired {(string?)b["device_name"]} as {clientId}");
    return new JsonObject
    {
        ["client_id"] = clientId,
        ["site_id"] = siteId,
        ["site_pk"] = sitePk,
        ["site_name"] = catalogue.SiteName,
        ["site_url"] = siteUrl,
        ["plugin_version"] = Catalogue.PluginVersion,
        ["wc_version"] = Catalogue.WcVersion
    };
}

JsonObject Handshake() => new()
{
    ["site_id"] = siteId,
    ["site_url"] = siteUrl,
    ["site_name"] = catalogue.SiteName,
    ["plugin_version"] = Catalogue.PluginVersion,
    ["wp_version"] = "6.8.3",
    ["wc_version"] = Catalogue.WcVersion,
    ["currency"] = catalogue.Currency,
    ["price_decimals"] = 2,
    ["prices_include_tax"] = false,
    ["calc_taxes"] = false,
    ["store_manage_stock"] = true,
    ["hpos"] = true,
    ["product_count"] = catalogue.Products.Values.Count(p => (string?)p["type"] != "variation"),
    ["barcode_meta_keys"] = new JsonArray("_global_unique_id"),
    ["detected_plugins"] = new JsonArray(),
    ["capabilities"] = new JsonArray([.. capabilities.Select(c => (JsonNode)c)]),
    ["server_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
};

string Sign(string text)
{
    var signer = new Ed25519Signer();
    signer.Init(true, siteKey);
    var msg = Encoding.UTF8.GetBytes(text);
    signer.BlockUpdate(msg, 0, msg.Length);
    return B64.Encode(signer.GenerateSignature());
}

static bool Verify(byte[] pk, byte[] msg, string signature)
{
    try
    {
        var sig = B64.Decode(signature);
        if (sig.Length != 64) return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(pk, 0));
        verifier.BlockUpdate(msg, 0, msg.Length);
        return verifier.VerifySignature(sig);
    }
    catch (FormatException) { return false; }
}

static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

/// <summary>RFC 4648 base64url without padding.</summary>
static class B64
{
    public static string Encode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}

/// <summary>An error in WordPress's shape: {code, message, data: {status}}.</summary>
sealed class ApiError(int status, string code, string message, JsonObject? data = null) : Exception(message)
{
    public int Status => status;

    public JsonObject ToJson()
    {
        var d = (JsonObject?)data?.DeepClone() ?? new JsonObject();
        d["status"] = status;
        return new JsonObject { ["code"] = code, ["message"] = Message, ["data"] = d };
    }
}
