/*
 * Document-free tests of the wire layer. Json.Parse yields doubles, List<object> and
 * case-sensitive maps, and throws BridgeError 400 on malformed text. Json.Write sorts keys, so
 * output does not depend on insertion order and survives a parse round trip. JsonFields treats
 * null as absent and refuses wrong kinds with 400. HttpServer skips a busy port, serves requests
 * concurrently, decodes paths and queries, and turns handler exceptions into 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorraVia.Core;
using Xunit;

namespace Velrinex.Tests;

public class WireTests
{
    [Fact]
    public void ParseGivesDoublesListsAndOrdinalMaps()
    {
        var map = (Dictionary<string, object>)Json.Parse(
            " {\"n\": 3, \"e\": -1.5e2, \"a\": [1, [true, null]], \"s\": \"q\\\"\\u00e9\\n\", \"o\": {}} ");
        // Even the integer 3 parses as a double.
        Assert.Equal(3.0, Assert.IsType<double>(map["n"]));
        Assert.Equal(-150.0, map["e"]);
        var a = Assert.IsType<List<object>>(map["a"]);
        Assert.Equal(new List<object> { true, null }, a[1]);
        Assert.Equal("q\"é\n", map["s"]);
        Assert.Empty((Dictionary<string, object>)map["o"]);
        // Keys match case-sensitively, so "N" is absent.
        Assert.False(map.ContainsKey("N"));
        // In order: empty input, unclosed object, trailing comma, missing comma, junk after a
        // number, bad escape, two top-level values, truncated literal.
        foreach (var bad in new[] { "", "{", "{\"a\":1,}", "[1 2]", "01x", "\"\\x\"", "{} {}", "nul" })
            Assert.Equal(400, Assert.Throws<BridgeError>(() => Json.Parse(bad)).Status);
    }

    [Fact]
    public void WriteIsDeterministicForNestedValues()
    {
        var id = Guid.NewGuid();
        object Value(bool reversed)
        {
            var inner = new Dictionary<string, object?> { ["u"] = uint.MaxValue, ["id"] = id };
            var d = new Dictionary<string, object?>();
            var pairs = new (string, object?)[] { ("z", new List<object> { 1L, 0.1, double.NaN, (byte)7 }),
                ("a", inner), ("s", "t\"\\\u0001"), ("b", null), ("f", 2.5f), ("arr", new[] { true, false }) };
            // Reversed insertion must produce identical text, which shows keys are written in
            // sorted order: a, arr, b, f, s, z.
            if (reversed) Array.Reverse(pairs);
            foreach (var (k, v) in pairs) d[k] = v;
            return d;
        }
        var text = Json.Write(Value(false));
        Assert.Equal("{\"a\":{\"id\":\"" + id + "\",\"u\":4294967295},\"arr\":[true,false],\"b\":null,\"f\":2.5," +
            "\"s\":\"t\\\"\\\\\\u0001\",\"z\":[1,0.1,null,7]}", text);
        Assert.Equal(text, Json.Write(Value(true)));
        Assert.Equal(text, Json.Write(Json.Parse(text)));
    }

    [Fact]
    public void FieldsRefuseMissingAndWrongKinds()
    {
        var body = (Dictionary<string, object>)Json.Parse(
            "{\"s\":\"x\",\"n\":1,\"nil\":null,\"ids\":[\"nope\"],\"pt\":[1,2],\"m\":[],\"f\":1}");
        // A null value counts as absent, so Str returns the default "d".
        Assert.False(JsonFields.Has(body, "nil"));
        Assert.Equal("d", JsonFields.Str(body, "nil", "d"));
        Assert.Null(JsonFields.Ids(body, "absent"));
        Assert.Null(JsonFields.Numbers(body, "nil", 3));
        // Each call is a missing required field, a wrong kind, an id that is not a Guid, a point
        // with 2 of 3 numbers, an empty list where a map is needed, or a string where items are
        // needed.
        Action[] bad =
        {
            () => JsonFields.NeedStr(body, "nil"), () => JsonFields.NeedNum(body, "absent"),
            () => JsonFields.Str(body, "n"), () => JsonFields.Num(body, "s", 0),
            () => JsonFields.Flag(body, "f"), () => JsonFields.Ids(body, "ids"),
            () => JsonFields.Numbers(body, "pt", 3), () => JsonFields.Map(body, "m"),
            () => JsonFields.Items(body, "s"),
        };
        foreach (var call in bad)
        {
            var e = Assert.Throws<BridgeError>(call);
            Assert.Equal(400, e.Status);
            Assert.Equal("bad_request", e.ToWire()["code"]);
        }
        // The message names the offending field in quotes.
        Assert.Contains("\"pt\"", Assert.Throws<BridgeError>(() => JsonFields.Numbers(body, "pt", 3)).Message);
    }

    [Fact]
    public async System.Threading.Tasks.Task ServerAnswersOnLoopbackAndSkipsABusyPort()
    {
        // Holds a port so that Start has to move past it.
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        int taken = ((IPEndPoint)busy.LocalEndpoint).Port;
        ManualResetEventSlim gate = new(), entered = new();
        var server = new HttpServer(r =>
        {
            // /slow blocks until gate is set, or 10 s pass, so the test can show another request
            // is answered meanwhile.
            if (r.Path == "/slow") { entered.Set(); return new HttpResponse(gate.Wait(10_000) ? 200 : 500, "late"); }
            if (r.Path == "/boom") throw new InvalidOperationException("boom");
            return new HttpResponse(201, new Dictionary<string, object>
            {
                ["fields"] = r.Fields(), ["path"] = r.Path, ["q"] = r.Query["a b"],
                ["token"] = r.Headers["x-velrinex-token"],
            });
        }, _ => { });
        try
        {
            // Start scans taken to taken + 20 and returns the first port it can bind.
            int port = server.Start(taken, taken + 20);
            Assert.True(port > taken);
            Assert.Equal(port, server.Port);
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            var slow = http.GetStringAsync("/slow");
            Assert.True(entered.Wait(5000));
            // The server decodes "%20" in the path to a space, "+" in a query key to a space, and
            // "%26" to "&". Header names are looked up in lowercase.
            var post = new HttpRequestMessage(HttpMethod.Post, "/p%20x?a+b=c%26d")
            { Content = new StringContent("{\"k\":[1]}", Encoding.UTF8) };
            post.Headers.Add("X-Velrinex-Token", "t");
            var reply = await http.SendAsync(post);
            Assert.Equal(201, (int)reply.StatusCode);
            Assert.Equal("application/json", reply.Content.Headers.ContentType.MediaType);
            Assert.Equal("{\"fields\":{\"k\":[1]},\"path\":\"/p x\",\"q\":\"c&d\",\"token\":\"t\"}",
                await reply.Content.ReadAsStringAsync());
            // The POST was answered while /slow still waits, so requests run concurrently.
            Assert.False(slow.IsCompleted);
            gate.Set();
            // A string body is written as a JSON string.
            Assert.Equal("\"late\"", await slow);
            var failed = await http.GetAsync("/boom");
            Assert.Equal(500, (int)failed.StatusCode);
            Assert.Contains("boom", await failed.Content.ReadAsStringAsync());
            // A body that is a JSON array, not an object, is a 400.
            var notObject = await http.PostAsync("/x", new StringContent("[1]"));
            Assert.Equal(400, (int)notObject.StatusCode);
        }
        finally
        {
            server.Stop();
            busy.Stop();
        }
        var none = new TcpListener(IPAddress.Loopback, 0);
        none.Start();
        int only = ((IPEndPoint)none.LocalEndpoint).Port;
        // When the only port in the range is taken, Start throws.
        Assert.ThrowsAny<Exception>(() => new HttpServer(_ => null, _ => { }).Start(only, only));
        none.Stop();
    }
}
