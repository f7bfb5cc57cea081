/*
 * Turns a vless link into a VlessNode, then builds an indented sing-box JSON config from that node
 * with one TUN inbound, the proxy outbound plus a direct outbound, two DNS servers and routing
 * rules. The TUN interface name is process-wide state guarded by a lock. BuildSingBoxConfig writes
 * the current name into the config, while RotateTunInterfaceNameInConfig swaps in a fresh random
 * name and patches an existing config with it. Parse reads query values through ParseQuery, where
 * keys ignore case and the first value wins. BuildSingBoxConfig matches security and transport
 * case-sensitively, so it expects the lower-cased values Parse produces.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValmeTo.Windows.Models;

namespace ValmeTo.Windows.Services;

public static class VlessConfigBuilder
{
    /// <summary>
    /// Serializes reads and rotations of the session name, so a rotation hands back exactly the
    /// name it stored.
    /// </summary>
    private static readonly object TunNameSync = new();
    /// <summary>
    /// Set once when the class is first used; after that it changes only through
    /// RotateSessionTunInterfaceName.
    /// </summary>
    private static string _sessionTunInterfaceName = CreateTunInterfaceName();

    /// <summary>
    /// Keeps the first 8 hex digits of a hyphen-free GUID, so each name is the 8-character prefix
    /// plus 8 random characters, 16 in all.
    /// </summary>
    private static string CreateTunInterfaceName() =>
        "ValmeTo-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>当前会话的 TUN 接口名；每次轮换后会变。</summary>
    public static string SessionTunInterfaceName
    {
        get
        {
            lock (TunNameSync)
                return _sessionTunInterfaceName;
        }
    }

    /// <summary>
    /// Returns the new name from inside the lock, so the caller gets the value this call stored and
    /// not one set by a concurrent rotation.
    /// </summary>
    private static string RotateSessionTunInterfaceName()
    {
        lock (TunNameSync)
        {
            _sessionTunInterfaceName = CreateTunInterfaceName();
            return _sessionTunInterfaceName;
        }
    }

    /// <summary>将 sing-box 配置中的 TUN <c>interface_name</c> 替换为新随机名。</summary>
    public static string RotateTunInterfaceNameInConfig(string configJson)
    {
        // A JSON null root yields null and throws here; AsObject throws for any other non-object
        // root.
        var root = JsonNode.Parse(configJson)?.AsObject()
            ?? throw new InvalidOperationException("sing-box配置无法解析。");
        var inbounds = root["inbounds"]?.AsArray()
            ?? throw new InvalidOperationException("sing-box配置缺少inbounds。");
        // The session name rotates before any TUN inbound is found, so it still changes when the
        // method then throws for a config without one.
        var newName = RotateSessionTunInterfaceName();
        var updated = false;
        foreach (var item in inbounds)
        {
            // Null slots and non-object entries are skipped; only the first inbound whose type
            // equals tun, ignoring case, is renamed.
            if (item is not JsonObject inbound)
                continue;
            var type = inbound["type"]?.GetValue<string>() ?? "";
            if (!type.Equals("tun", StringComparison.OrdinalIgnoreCase))
                continue;
            inbound["interface_name"] = newName;
            updated = true;
            break;
        }

        if (!updated)
            throw new InvalidOperationException("sing-box配置中未找到TUN入口。");

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static VlessNode Parse(string link)
    {
        // The link is trimmed first; anything that is not an absolute URI with the vless scheme,
        // in any letter case, is rejected.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals("vless", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("独立节点链接格式错误");
        }

        var query = ParseQuery(uri.Query);
        var uuid = WebUtility.UrlDecode(uri.UserInfo)?.Trim() ?? "";
        var server = uri.Host?.Trim() ?? "";
        var port = uri.Port > 0 ? uri.Port : 443;
        if (string.IsNullOrWhiteSpace(uuid) || string.IsNullOrWhiteSpace(server))
            throw new InvalidOperationException("VLESS节点缺少UUID或服务器地址");

        // Returns the first non-blank value among the aliases, so Value("sni", "serverName")
        // prefers sni, and returns an empty string when none has a value. Names are lower-cased to
        // match the keys ParseQuery stores.
        string Value(params string[] names)
        {
            foreach (var name in names)
            {
                if (query.TryGetValue(name.ToLowerInvariant(), out var value) && !string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return "";
        }

        // alpn=h2, http/1.1 becomes [h2, http/1.1]; a missing alpn gives an empty array, which
        // BuildSingBoxConfig then leaves out.
        var alpn = Value("alpn").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Security defaults to none and transport to tcp, both lower-cased. allowInsecure counts
        // as true only for 1, true or yes, in any case. The URL-decoded fragment after # is the
        // last argument.
        return new VlessNode(
            uuid,
            server,
            port,
            string.IsNullOrWhiteSpace(Value("security")) ? "none" : Value("security").ToLowerInvariant(),
            string.IsNullOrWhiteSpace(Value("type")) ? "tcp" : Value("type").ToLowerInvariant(),
            Value("flow"),
            Value("sni", "serverName"),
            Value("fp", "fingerprint"),
            Value("pbk", "publicKey"),
            Value("sid", "shortId"),
            Value("path"),
            Value("host"),
            Value("serviceName", "service_name"),
            Value("allowInsecure", "insecure").ToLowerInvariant() is "1" or "true" or "yes",
            Value("packetEncoding", "packet_encoding"),
            alpn,
            WebUtility.UrlDecode(uri.Fragment.TrimStart('#')));
    }

    public static string BuildSingBoxConfig(VlessNode n)
    {
        var outbound = new JsonObject
        {
            ["type"] = "vless",
            ["tag"] = "proxy",
            ["server"] = n.Server,
            ["server_port"] = n.ServerPort,
            ["uuid"] = n.Uuid
        };
        // Optional fields are written only when non-blank, so missing values never appear as empty
        // strings.
        if (!string.IsNullOrWhiteSpace(n.Flow)) outbound["flow"] = n.Flow;
        if (!string.IsNullOrWhiteSpace(n.PacketEncoding)) outbound["packet_encoding"] = n.PacketEncoding;

        // tcp or an empty type adds no transport object; any value other than those listed throws.
        switch (n.TransportType)
        {
            case "ws":
                // A blank path becomes /, and the Host header is added only when one was given.
                var ws = new JsonObject { ["type"] = "ws", ["path"] = string.IsNullOrWhiteSpace(n.Path) ? "/" : n.Path };
                if (!string.IsNullOrWhiteSpace(n.HostHeader)) ws["headers"] = new JsonObject { ["Host"] = n.HostHeader };
                outbound["transport"] = ws;
                break;
            case "grpc":
                outbound["transport"] = new JsonObject { ["type"] = "grpc", ["service_name"] = n.ServiceName };
                break;
            case "httpupgrade":
                var upgrade = new JsonObject { ["type"] = "httpupgrade", ["path"] = string.IsNullOrWhiteSpace(n.Path) ? "/" : n.Path };
                if (!string.IsNullOrWhiteSpace(n.HostHeader)) upgrade["host"] = n.HostHeader;
                outbound["transport"] = upgrade;
                break;
            case "" or "tcp":
                break;
            default:
                throw new InvalidOperationException("暂不支持的VLESS传输类型：" + n.TransportType);
        }

        switch (n.Security)
        {
            case "" or "none":
                break;
            // tls and reality share one tls object; server_name falls back to the server address
            // when no SNI was given.
            case "tls" or "reality":
                var tls = new JsonObject
                {
                    ["enabled"] = true,
                    ["server_name"] = string.IsNullOrWhiteSpace(n.ServerName) ? n.Server : n.ServerName,
                    ["insecure"] = n.AllowInsecure
                };
                if (n.Alpn.Count > 0) tls["alpn"] = new JsonArray(n.Alpn.Select(x => JsonValue.Create(x)).ToArray());
                if (!string.IsNullOrWhiteSpace(n.Fingerprint))
                    tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = n.Fingerprint };
                // Reality also requires a public key, but a blank short ID is still written as-is.
                if (n.Security == "reality")
                {
                    if (string.IsNullOrWhiteSpace(n.PublicKey)) throw new InvalidOperationException("Reality节点缺少public key");
                    tls["reality"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["public_key"] = n.PublicKey,
                        ["short_id"] = n.ShortId
                    };
                }

                outbound["tls"] = tls;
                break;
            default:
                throw new InvalidOperationException("暂不支持的VLESS安全类型：" + n.Security);
        }

        // auto_route together with strict_route sends system traffic into this inbound.
        var tunInbound = new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            ["interface_name"] = SessionTunInterfaceName,
            ["address"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
            ["auto_route"] = true,
            ["strict_route"] = true,
            ["stack"] = "gvisor"
        };
        // Only a literal IP server is excluded from TUN routing, as a single-host prefix (/32 for
        // IPv4, /128 for IPv6); a hostname server gets no exclusion.
        if (IPAddress.TryParse(n.Server, out var serverIp))
        {
            var exclude = serverIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? $"{serverIp}/32"
                : $"{serverIp}/128";
            tunInbound["route_exclude_address"] = new JsonArray(exclude);
        }

        // By default, DNS queries go to the HTTPS resolver, which is reached through the proxy
        // outbound. The plain UDP server resolves the domain names that outbounds need. Route
        // rules run in order: sniff first, then DNS packets are hijacked, private IPs go direct,
        // and all other traffic ends at proxy. The Clash API listens only on loopback.
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject
                    {
                        ["type"] = "https",
                        ["tag"] = "rabbit-dns-proxy",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 443,
                        ["path"] = "/dns-query",
                        ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = "cloudflare-dns.com" },
                        ["detour"] = "proxy"
                    },
                    new JsonObject
                    {
                        ["type"] = "udp",
                        ["tag"] = "rabbit-dns-direct",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 53
                    }),
                ["final"] = "rabbit-dns-proxy",
                ["strategy"] = "ipv4_only"
            },
            ["inbounds"] = new JsonArray(tunInbound),
            ["outbounds"] = new JsonArray(outbound, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["rules"] = new JsonArray(
                    new JsonObject { ["action"] = "sniff" },
                    new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
                    new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" }),
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "rabbit-dns-direct",
                ["final"] = "proxy"
            },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = "127.0.0.1:19091",
                    ["secret"] = "valmeto-v14-local",
                    ["default_mode"] = "Global"
                }
            }
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Splits the query on &amp;, then URL-decodes, trims and lower-cases each key. A pair without
    /// = gets an empty value, and blank keys are dropped. The first occurrence wins, so
    /// ?sni=a&amp;SNI=b yields sni=a.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in raw.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = item.IndexOf('=');
            var key = WebUtility.UrlDecode(index >= 0 ? item[..index] : item)?.Trim().ToLowerInvariant() ?? "";
            var value = WebUtility.UrlDecode(index < 0 ? "" : item[(index + 1)..])?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key))
                result[key] = value;
        }

        return result;
    }
}
