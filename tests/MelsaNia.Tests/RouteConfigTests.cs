/*
 * Checks how RouteConfig turns share links into Xray outbound JSON and full configs, by parsed
 * fields and exact JSON text, and how Route and Subscription read in English.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using MelsaNia.Core;

namespace MelsaNia.Tests;

public class RouteConfigTests
{
    /// <summary>
    /// A well-formed GUID, since a VLESS id that isn't one is refused.
    /// </summary>
    const string Id = "0f4c2a5e-7d61-4b1a-9e43-52b6d3a8c901";
    static Route Link(string config, string name = "🇩🇪 Германия") => new("r1", name, "vless", config);

    [Fact]
    public void VlessRealityLinkBecomesRawRealityOutbound()
    {
        var parsed = RouteConfig.Parse(Link($"vless://{Id}@de.example.net:8443?type=tcp&security=reality&pbk=KEY&sid=ab12&sni=cdn.example.com&flow=xtls-rprx-vision#DE"));
        Assert.Equal(("de.example.net", 8443), (parsed.Host, parsed.Port));
        var o = parsed.Outbound;
        Assert.Equal("vless", (string)o["protocol"]!);
        var user = o["settings"]!["vnext"]![0]!;
        Assert.Equal(("de.example.net", 8443), ((string)user["address"]!, (int)user["port"]!));
        Assert.Equal((Id, "none", "xtls-rprx-vision"), ((string)user["users"]![0]!["id"]!, (string)user["users"]![0]!["encryption"]!, (string)user["users"]![0]!["flow"]!));
        var stream = o["streamSettings"]!;
        // The link's type=tcp comes out as network "raw".
        Assert.Equal(("raw", "reality"), ((string)stream["network"]!, (string)stream["security"]!));
        // fingerprint chrome and spiderX "/" appear though the link sets neither, so they are
        // defaults.
        Assert.Equal("""{"serverName":"cdn.example.com","fingerprint":"chrome","publicKey":"KEY","shortId":"ab12","spiderX":"/"}""", stream["realitySettings"]!.ToJsonString());
    }

    [Fact]
    public void TrojanWsLinkTakesTlsDefaults()
    {
        // %40 decodes to @ in the password; with no port or security parameter the trojan outbound
        // gets 443 and TLS with the host as server name and ws Host header.
        var o = RouteConfig.Parse(Link("trojan://p%40ss@nl.example.net?type=ws&path=%2Fws")).Outbound;
        Assert.Equal("""{"servers":[{"address":"nl.example.net","port":443,"password":"p@ss"}]}""", o["settings"]!.ToJsonString());
        Assert.Equal("""{"network":"ws","security":"tls","tlsSettings":{"serverName":"nl.example.net","fingerprint":"chrome","allowInsecure":false},"wsSettings":{"path":"/ws","host":"nl.example.net","headers":{"Host":"nl.example.net"}}}""", o["streamSettings"]!.ToJsonString());
    }

    [Fact]
    public void Base64WrappedLinkIsUnwrapped()
    {
        var link = $"vless://{Id}@de.example.net:443?type=xhttp&security=tls";
        // The Base64 text carries a second link after a newline; only the first counts, so both
        // outbounds must match.
        var wrapped = Convert.ToBase64String(Encoding.UTF8.GetBytes(link + "\nvless://ignored"));
        Assert.Equal(RouteConfig.Parse(Link(link)).Outbound.ToJsonString(), RouteConfig.Parse(Link(wrapped)).Outbound.ToJsonString());
    }

    /// <summary>
    /// An unknown scheme and the kcp network are NotSupported; reality without its key parameters
    /// and a non-GUID id are FormatException.
    /// </summary>
    [Theory]
    [InlineData("ss://secret@host.example:443", typeof(NotSupportedException))]
    [InlineData("vless://" + Id + "@host.example:443?type=kcp", typeof(NotSupportedException))]
    [InlineData("vless://" + Id + "@host.example:443?security=reality", typeof(FormatException))]
    [InlineData("vless://not-a-guid@host.example:443", typeof(FormatException))]
    public void BadLinksAreRefused(string link, Type error) => Assert.Throws(error, () => RouteConfig.Parse(Link(link)));

    [Fact]
    public void BuildBindsInterfaceAndAddressAndKeepsOnlySocksWithoutTun()
    {
        var parsed = RouteConfig.Parse(Link($"vless://{Id}@de.example.net:443"));
        // With tun false and a socks port the config has only a local SOCKS inbound, and the
        // outbound takes the resolved address and the given interface.
        var config = JsonNode.Parse(RouteConfig.Build(parsed, "Ethernet", "203.0.113.7", tun: false, socksPort: 10808))!;
        Assert.Equal("""[{"tag":"check","listen":"127.0.0.1","port":10808,"protocol":"socks","settings":{"auth":"noauth","udp":false}}]""", config["inbounds"]!.ToJsonString());
        var outbound = config["outbounds"]![0]!;
        Assert.Equal("203.0.113.7", (string)outbound["settings"]!["vnext"]![0]!["address"]!);
        Assert.Equal("Ethernet", (string)outbound["streamSettings"]!["sockopt"]!["interface"]!);
        // Build works on a copy: the parsed outbound still holds the host name.
        Assert.Equal("de.example.net", (string)parsed.Outbound["settings"]!["vnext"]![0]!["address"]!);
        // Default arguments give a TUN inbound first.
        Assert.Equal("tun", (string)JsonNode.Parse(RouteConfig.Build(parsed))!["inbounds"]![0]!["protocol"]!);
    }

    [Fact]
    public void RouteNamesAndSubscriptionsReadAsTheAppShowsThem()
    {
        // Titles follow the UI culture, so English is set first.
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        // Titles come out in English with the leading emoji dropped.
        Assert.Equal("Backup server via Russia", Link("", "🛟 Резервный сервер через РФ").Title);
        Assert.Equal("Germany", Link("", "🇩🇪 Германия").Title);
        Assert.Equal(["DE", "LTE", "•"], new[] { "🇩🇪 Германия", "📱 Мобильный LTE", "🛟 Резервный сервер" }.Select(n => Link("", n).Country));
        Assert.True(new Subscription("active", "Premium", DateTimeOffset.UtcNow.AddDays(1)).Active);
        // An active status with an expiry already past does not count as active.
        Assert.False(new Subscription("active", "Premium", DateTimeOffset.UtcNow.AddDays(-1)).Active);
        Assert.False(new Subscription("inactive", null, null).Active);
    }
}
