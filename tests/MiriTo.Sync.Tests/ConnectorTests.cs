/*
 * Tests WooConnector's signing of requests and its checking of signed answers. FakeStore is an
 * HttpMessageHandler that rebuilds the canonical string from the request as received and records
 * whether the device's Ed25519 signature verifies. It then answers with a set status and body,
 * signed with a site key if one is given. Paired makes a connection whose SitePk is the public key
 * of a fresh site seed, plus a separate device seed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Tests;

public class ConnectorTests
{
    [Fact]
    public void Canonical_string_sorts_the_query_encodes_it_once_and_hashes_the_body()
    {
        // The keys are given unsorted, and the values hold characters that need percent-encoding.
        var q = WooConnector.CanonicalQuery(new Dictionary<string, string>
        {
            ["per_page"] = "500", ["q"] = "50% a/b ü", ["ids"] = "7,8",
            ["modified_after"] = "2024-01-02T03:04:05Z", ["page"] = "2",
        });

        // The canonical string joins, in this order, a fixed prefix, the method, the route, the
        // sorted query, the timestamp, the nonce, a hex hash of the body and the client id.
        // Encoding happens once: "%" becomes %25, "/" becomes %2F, a space becomes %20 and ü
        // becomes its UTF-8 bytes %C3%BC.
        Assert.Equal(
            "LCS1\nPUT\n/mirito/v1/settings/x\n" +
            "ids=7%2C8&modified_after=2024-01-02T03%3A04%3A05Z&page=2&per_page=500&q=50%25%20a%2Fb%20%C3%BC\n" +
            "1700000000\nN1\na559c003bb1dadbbd4c1a8321b3247a24ce2f1b30801aa581bd24f9042406466\nC1",
            WooConnector.Canonical("PUT", "/mirito/v1/settings/x", q, "1700000000", "N1", "{\"base_version\":3,\"value\":1}", "C1"));
    }

    [Fact]
    public async Task Request_is_signed_by_the_device_and_an_answer_signed_by_the_site_is_read()
    {
        var (conn, device, site) = Paired();
        var fake = new FakeStore(device, site, HttpStatusCode.OK, "{\"items\":[{\"id\":5,\"type\":\"simple\"}],\"pages\":1}");
        using var http = new HttpClient(fake);
        using var woo = new WooConnector(conn, device, http);

        // The modified_after date must reach the query, encoded as the canonical form encodes it.
        var items = await woo.GetCatalogueAsync(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero));

        Assert.Equal(5, Assert.Single(items).Id);
        Assert.True(Assert.Single(fake.DeviceSignatureOk));
        Assert.Contains("modified_after=2024-01-02T03%3A04%3A05Z", fake.Queries.Single());
    }

    [Fact]
    public async Task Answer_signed_with_another_key_is_refused()
    {
        var (conn, device, _) = Paired();
        // The answer is signed with a freshly made seed unrelated to the connection's SitePk, so
        // the connector must reject it.
        using var http = new HttpClient(new FakeStore(device, Ed25519.NewSeed(), HttpStatusCode.OK, "{\"site_id\":\"evil\"}"));
        using var woo = new WooConnector(conn, device, http);

        var ex = await Assert.ThrowsAsync<StoreException>(() => woo.HandshakeAsync());
        Assert.Equal("bad_site_signature", ex.Code);
    }

    [Theory]
    [InlineData(true, "conflict", "Someone else changed this setting.")]
    [InlineData(false, "http_409", "The store answered with HTTP 409. Reply (not signed by the store): Someone else changed this setting.")]
    public async Task Plugin_error_keeps_its_code_and_message_only_when_signed(bool signed, string code, string message)
    {
        var (conn, device, site) = Paired();
        // With signed false, no signature header is added. The connector then replaces the
        // plugin's code with http_409 and keeps the reply only as unsigned text, while the status
        // stays 409 either way.
        var fake = new FakeStore(device, signed ? site : null, HttpStatusCode.Conflict,
            "{\"code\":\"mirito_conflict\",\"message\":\"Someone else changed this setting.\",\"data\":{\"status\":409}}");
        using var http = new HttpClient(fake);
        using var woo = new WooConnector(conn, device, http);

        var ex = await Assert.ThrowsAsync<StoreException>(() => woo.PutSettingAsync("x", 3, 1));

        Assert.Equal((code, message, 409), (ex.Code, ex.Message, ex.Status));
        Assert.True(Assert.Single(fake.DeviceSignatureOk));
    }

    static (StoreConnection Conn, byte[] Device, byte[] Site) Paired()
    {
        var site = Ed25519.NewSeed();
        var conn = new StoreConnection
        {
            SiteId = "s1", SiteUrl = "https://shop.example", ClientId = "client-1",
            SitePk = B64Url.Encode(Ed25519.PublicKey(site)),
        };
        return (conn, Ed25519.NewSeed(), site);
    }

    /// <summary>Plays the MiriTo Connector plugin: checks the device signature the way the plugin does
    /// (query as PHP's $_GET gives it, decoded once), answers, and signs the answer with <c>signer</c> (none if null).</summary>
    sealed class FakeStore(byte[] deviceSeed, byte[]? signer, HttpStatusCode status, string answer) : HttpMessageHandler
    {
        public List<bool> DeviceSignatureOk { get; } = [];
        public List<string> Queries { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // Single throws if the header is missing or sent more than once.
            string H(string name) => req.Headers.GetValues(name).Single();
            var body = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
            Queries.Add(req.RequestUri!.Query);
            // Decodes each key and value once, as PHP's $_GET does, before re-encoding through
            // CanonicalQuery, so the signature verifies only if the connector's encoding survives
            // that round trip.
            var get = req.RequestUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
            // The route travels as the rest_route parameter and is removed, so it is signed as the
            // route and not as part of the query.
            var route = get["rest_route"];
            get.Remove("rest_route");
            var nonce = H("X-MiriTo-Nonce");
            var canonical = WooConnector.Canonical(req.Method.Method, route, WooConnector.CanonicalQuery(get),
                H("X-MiriTo-Timestamp"), nonce, body, H("X-MiriTo-Client"));
            DeviceSignatureOk.Add(Ed25519.Verify(Ed25519.PublicKey(deviceSeed), Encoding.UTF8.GetBytes(canonical),
                B64Url.Decode(H("X-MiriTo-Signature"))));

            var res = new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
            if (signer != null)
            {
                // The answer signature covers a prefix, the request's nonce and the lowercase hex
                // SHA-256 of the body, which ties each answer to the request that asked for it.
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(answer))).ToLowerInvariant();
                res.Headers.Add("X-MiriTo-Signature",
                    B64Url.Encode(Ed25519.Sign(signer, Encoding.UTF8.GetBytes("LCS1R\n" + nonce + "\n" + hash))));
            }
            return res;
        }
    }
}
