/*
 * Turns one vless or trojan share link, given raw or as Base64, into a host, port and outbound
 * JSON object, then wraps that outbound into a complete proxy configuration string. Parse checks
 * the scheme, transport and security, and adds settings for the chosen transport. Any input it
 * rejects throws FormatException or NotSupportedException. Build works on a deep copy of the
 * outbound, so one parsed route can be built many times with different interfaces, addresses or
 * inbounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace MelsaNia.Core;

public record ParsedRoute(string Host, int Port, JsonObject Outbound);

public static class RouteConfig
{
    public static ParsedRoute Parse(Route route)
    {
        var value = route.Config.Trim();
        if (value.Length > 65536) throw new FormatException();
        // Text without "://" is taken as Base64, and invalid Base64 makes Convert throw a
        // FormatException.
        if (!value.Contains("://")) value = Encoding.UTF8.GetString(Convert.FromBase64String(value));
        // Only the first non-empty line is parsed and any later links are ignored.
        var uri = new Uri(value.Split('\n', StringSplitOptions.RemoveEmptyEntries).First().Trim());
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme is not ("vless" or "trojan")) throw new NotSupportedException("Unsupported route protocol");
        // Query keys match case-insensitively, a key with no "=" maps to an empty string, and a
        // repeated key makes ToDictionary throw.
        var q = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length == 2 ? Uri.UnescapeDataString(p[1]) : "", StringComparer.OrdinalIgnoreCase);
        var port = uri.Port > 0 ? uri.Port : 443;
        // The brackets are stripped so that "[::1]" becomes "::1".
        var host = uri.IdnHost.Trim('[', ']');
        if (port > 65535 || host.Length == 0) throw new FormatException();
        // The aliases "tcp" and "splithttp" are renamed to "raw" and "xhttp". Other values pass
        // through unchanged and are checked case-sensitively on the next line.
        var network = Arg("type", "tcp") switch { "tcp" => "raw", "splithttp" => "xhttp", var v => v };
        if (network is not ("raw" or "ws" or "xhttp" or "grpc" or "httpupgrade")) throw new NotSupportedException("Unsupported transport");
        // If no security is given, trojan defaults to tls and vless to none.
        var security = Arg("security", scheme == "trojan" ? "tls" : "none");
        if (security is not ("none" or "tls" or "reality")) throw new NotSupportedException();
        var stream = new JsonObject { ["network"] = network, ["security"] = security };
        if (security == "tls")
        {
            var tls = new JsonObject { ["serverName"] = Arg("sni", host), ["fingerprint"] = Arg("fp", "chrome"), ["allowInsecure"] = false };
            // For example, "h2,http/1.1" becomes ["h2","http/1.1"].
            if (Arg("alpn", "") != "") tls["alpn"] = new JsonArray(Arg("alpn", "").Split(',').Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
            stream["tlsSettings"] = tls;
        }
        if (security == "reality")
        {
            if (Arg("pbk", "") == "") throw new FormatException("Missing Reality key");
            stream["realitySettings"] = new JsonObject { ["serverName"] = Arg("sni", host), ["fingerprint"] = Arg("fp", "chrome"), ["publicKey"] = Arg("pbk", ""), ["shortId"] = Arg("sid", ""), ["spiderX"] = Arg("spx", "/") };
        }
        if (network == "xhttp")
        {
            var xhttp = new JsonObject { ["path"] = Arg("path", "/"), ["host"] = Arg("host", Arg("sni", host)), ["mode"] = Arg("mode", "auto") };
            // Malformed JSON in "extra" throws from JsonNode.Parse.
            if (Arg("extra", "") != "") xhttp["extra"] = JsonNode.Parse(Arg("extra", ""));
            stream["xhttpSettings"] = xhttp;
        }
        if (network is "ws" or "httpupgrade") stream[network == "ws" ? "wsSettings" : "httpupgradeSettings"] = new JsonObject { ["path"] = Arg("path", "/"), ["host"] = Arg("host", host), ["headers"] = new JsonObject { ["Host"] = Arg("host", host) } };
        // multiMode is true only when mode is exactly "multi".
        if (network == "grpc") stream["grpcSettings"] = new JsonObject { ["serviceName"] = Arg("serviceName"), ["multiMode"] = Arg("mode") == "multi" };
        JsonObject settings;
        if (scheme == "vless")
        {
            // The user part must be a GUID.
            var id = Uri.UnescapeDataString(uri.UserInfo); if (!Guid.TryParse(id, out _)) throw new FormatException("Invalid VLESS identifier");
            settings = new() { ["vnext"] = new JsonArray { new JsonObject { ["address"] = host, ["port"] = port, ["users"] = new JsonArray { new JsonObject { ["id"] = id, ["encryption"] = Arg("encryption", "none"), ["flow"] = Arg("flow") } } } } };
        }
        else settings = new() { ["servers"] = new JsonArray { new JsonObject { ["address"] = host, ["port"] = port, ["password"] = Uri.UnescapeDataString(uri.UserInfo) } } };
        var outbound = new JsonObject { ["tag"] = "proxy", ["protocol"] = scheme, ["settings"] = settings, ["streamSettings"] = stream };
        return new(host, port, outbound);
        // A key that is missing yields the fallback, which is empty unless given.
        string Arg(string name, string fallback = "") => q.GetValueOrDefault(name, fallback);
    }

    public static string Build(ParsedRoute route, string? physicalInterface = null, string? resolved = null, bool tun = true, int socksPort = 0)
    {
        var outbound = (JsonObject)route.Outbound.DeepClone();
        var stream = (JsonObject)outbound["streamSettings"]!; if (physicalInterface != null) stream["sockopt"] = new JsonObject { ["interface"] = physicalInterface };
        // This replaces only the connect address. The TLS and Reality serverName values still use
        // the original host set by Parse.
        if (resolved != null) (outbound["settings"]!["vnext"] ?? outbound["settings"]!["servers"])![0]!["address"] = resolved;
        var inbounds = new JsonArray();
        // The tun inbound always uses an MTU of 1400.
        if (tun) inbounds.Add(new JsonObject { ["tag"] = "vpn", ["protocol"] = "tun", ["settings"] = new JsonObject { ["name"] = "MelsaNia", ["MTU"] = 1400 } });
        // The SOCKS inbound listens only on loopback, without authentication or UDP.
        if (socksPort > 0) inbounds.Add(new JsonObject { ["tag"] = "check", ["listen"] = "127.0.0.1", ["port"] = socksPort, ["protocol"] = "socks", ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = false } });
        return new JsonObject { ["log"] = new JsonObject { ["loglevel"] = "error", ["access"] = "none" }, ["inbounds"] = inbounds, ["outbounds"] = new JsonArray { outbound }, ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs" } }.ToJsonString();
    }
}
