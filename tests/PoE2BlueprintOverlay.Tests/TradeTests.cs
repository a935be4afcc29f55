using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PoE2BlueprintOverlay.Tests;

public class TradeTests
{
    // The trade site stand-in, started once in this process on a free port.
    private static readonly Lazy<string> Site = new(() =>
    {
        var port = FreePort();
        new Thread(() => global::TradeServer.TradeServer.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
        // This tries up to 100 times, 50 ms apart (about five seconds), until the listener accepts
        // a connection, so the first request does not race the server's start.
        for (var i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); break; }
            catch (SocketException) { Thread.Sleep(50); }
        }
        return $"http://127.0.0.1:{port}";
    });

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The code reads the port back and releases it
        // for the caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Theory]
    [InlineData("Leather Gloves", new[] { "a1f3", "b27c" })]
    [InlineData("Nothing Sells This", new string[0])]
    public void PageTradeSearchComesBackWithTheMatchingListings(string baseType, string[] ids) => Ui.Run(() =>
    {
        Environment.SetEnvironmentVariable("POE2_TRADE_URL", Site.Value);
        using var form = Ui.Start();
        Ui.TypeIntoPage(form, "{\"type\":\"tradeSearch\",\"requestId\":\"r0\",\"league\":\"Standard\"}"); // no payload: no reply
        Ui.TypeIntoPage(form, "{\"type\":\"tradeSearch\",\"requestId\":\"r1\",\"league\":\"Standard\","
            + "\"payload\":{\"query\":{\"type\":\"" + baseType + "\"}},\"fallbackUrl\":\"https://fallback.example\"}");
        Ui.Until(() => Ui.Messages(form).Count > 0, "the trade result");
        // Extra pumping after the first reply gives any late reply to r0 time to appear, so
        // Assert.Single shows that only r1 was answered.
        Ui.Pump(200);
        var reply = JsonNode.Parse(Assert.Single(Ui.Messages(form)))!;
        Assert.Equal("tradeResult", (string)reply["type"]!);
        Assert.Equal("r1", (string)reply["requestId"]!);
        Assert.True((bool)reply["ok"]!);
        Assert.Equal(ids.Length, (int)reply["total"]!);
        // The ids and their order come from listings.json. A base type that nothing sells gives an
        // empty list and a total of zero.
        Assert.Equal(ids, reply["listings"]!.AsArray().Select(l => (string)l!["id"]!));
        Assert.StartsWith(Site.Value + "/trade2/search/poe2/Standard/", (string)reply["searchUrl"]!);
        form.Close();
    });

    [Theory]
    [InlineData(false)] // nothing answers at the address
    [InlineData(true)]  // the site answers 404
    public async Task FailedSearchAnswersNotOkWithTheErrorAndTheFallback(bool siteAnswers)
    {
        Environment.SetEnvironmentVariable("POE2_TRADE_URL", siteAnswers ? Site.Value + "/missing" : $"http://127.0.0.1:{FreePort()}");
        // Trade2Client reads the variable in its field initializer, so it must be created after
        // the variable is set.
        var reply = await new Trade2Client().SearchAndFetchAsync("r2", "Standard", JsonNode.Parse("{\"query\":{}}")!, "https://fallback.example");
        Assert.False((bool)reply["ok"]!);
        Assert.False(string.IsNullOrEmpty((string)reply["error"]!));
        Assert.Equal("https://fallback.example", (string)reply["fallbackUrl"]!);
        Assert.Equal("r2", (string)reply["requestId"]!);
    }
}
