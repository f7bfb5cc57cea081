using System.Text.Json.Nodes;
using ValmeTo.Windows.Services;
using Xunit;

namespace ValmeTo.Tests;

public sealed class VlessConfigBuilderTests
{
    private static JsonNode Build(string link) => JsonNode.Parse(VlessConfigBuilder.BuildSingBoxConfig(VlessConfigBuilder.Parse(link)))!;
    private static JsonNode Proxy(JsonNode config) => config["outbounds"]![0]!;

    [Fact]
    public void Parse_fills_defaults_and_reads_aliases()
    {
        // Surrounding spaces are trimmed and the URL-encoded fragment becomes the name. With no
        // port or query given, the defaults are port 443, security none and transport tcp.
        var plain = VlessConfigBuilder.Parse(" vless://id-1@node.example.com#%E8%8A%82%E7%82%B9 ");
        Assert.Equal(("id-1", "node.example.com", 443, "none", "tcp", "节点"), (plain.Uuid, plain.Server, plain.ServerPort, plain.Security, plain.TransportType, plain.Name));
        Assert.Empty(plain.Alpn);

        // Upper-case keys and values, camelCase aliases and snake_case aliases are all read.
        // insecure=1 reads as true, alpn is split on commas and trimmed after decoding, and the
        // empty sni does not override serverName.
        var aliased = VlessConfigBuilder.Parse("vless://id-2@node.example.com:8443?SECURITY=TLS&serverName=sni.example.com&fingerprint=chrome"
            + "&publicKey=pk&shortId=ab&service_name=svc&insecure=1&packet_encoding=xudp&alpn=h2,%20http/1.1&sni=&type=GRPC");
        Assert.Equal(("tls", "grpc", "sni.example.com", "chrome", "pk", "ab", "svc", true, "xudp"),
            (aliased.Security, aliased.TransportType, aliased.ServerName, aliased.Fingerprint, aliased.PublicKey, aliased.ShortId, aliased.ServiceName, aliased.AllowInsecure, aliased.PacketEncoding));
        Assert.Equal(new[] { "h2", "http/1.1" }, aliased.Alpn);
        Assert.Equal(8443, aliased.ServerPort);

        Assert.Equal("独立节点链接格式错误", Assert.Throws<InvalidOperationException>(() => VlessConfigBuilder.Parse("trojan://id@host:443")).Message);
        // Without a user part before the host, the link has no UUID.
        Assert.Equal("VLESS节点缺少UUID或服务器地址", Assert.Throws<InvalidOperationException>(() => VlessConfigBuilder.Parse("vless://node.example.com:443")).Message);
    }

    [Fact]
    public void Transports_map_to_their_sing_box_form()
    {
        // Plain tcp produces no transport object.
        Assert.Null(Proxy(Build("vless://id@1.2.3.4:443"))["transport"]);
        // For ws, a missing path becomes "/" and host goes into a Host header, while httpupgrade
        // below keeps path and host as fields of their own.
        var ws = Proxy(Build("vless://id@1.2.3.4:443?type=ws&host=cdn.example.com"))["transport"]!;
        Assert.Equal(("ws", "/", "cdn.example.com"), ((string)ws["type"]!, (string)ws["path"]!, (string)ws["headers"]!["Host"]!));
        var grpc = Proxy(Build("vless://id@1.2.3.4:443?type=grpc&serviceName=svc"))["transport"]!;
        Assert.Equal("svc", (string)grpc["service_name"]!);
        var upgrade = Proxy(Build("vless://id@1.2.3.4:443?type=httpupgrade&path=/up&host=h.example.com"))["transport"]!;
        Assert.Equal(("/up", "h.example.com"), ((string)upgrade["path"]!, (string)upgrade["host"]!));

        // An unsupported transport is refused, with its name in the message.
        var unsupported = Assert.Throws<InvalidOperationException>(() => Build("vless://id@1.2.3.4:443?type=kcp"));
        Assert.Equal("暂不支持的VLESS传输类型：kcp", unsupported.Message);
    }

    [Fact]
    public void Security_maps_tls_and_reality_and_refuses_the_rest()
    {
        // With no security there is no tls object, but flow still passes through.
        var none = Proxy(Build("vless://id@1.2.3.4:443?flow=xtls-rprx-vision"));
        Assert.Null(none["tls"]);
        Assert.Equal("xtls-rprx-vision", (string)none["flow"]!);

        // With no sni given, server_name falls back to the link's host, and insecure defaults to
        // false.
        var tls = Proxy(Build("vless://id@node.example.com:443?security=tls&alpn=h2&fp=chrome"))["tls"]!;
        Assert.Equal(("node.example.com", false, "h2", "chrome"), ((string)tls["server_name"]!, (bool)tls["insecure"]!, (string)tls["alpn"]![0]!, (string)tls["utls"]!["fingerprint"]!));
        Assert.Null(tls["reality"]);

        // Reality reuses the tls object and adds the public key and short id taken from pbk and
        // sid.
        var reality = Proxy(Build("vless://id@1.2.3.4:443?security=reality&sni=www.example.com&pbk=key&sid=01"))["tls"]!;
        Assert.Equal(("www.example.com", "key", "01"), ((string)reality["server_name"]!, (string)reality["reality"]!["public_key"]!, (string)reality["reality"]!["short_id"]!));

        // Reality without pbk is refused, and an unknown security name is refused with that name
        // in the message.
        Assert.Equal("Reality节点缺少public key", Assert.Throws<InvalidOperationException>(() => Build("vless://id@1.2.3.4:443?security=reality")).Message);
        Assert.Equal("暂不支持的VLESS安全类型：xtls", Assert.Throws<InvalidOperationException>(() => Build("vless://id@1.2.3.4:443?security=xtls")).Message);
    }

    [Fact]
    public void A_literal_server_ip_is_kept_out_of_the_tun_routes()
    {
        // Reads the first inbound, which is the TUN the builder creates.
        JsonNode? Excluded(string link) => Build(link)["inbounds"]![0]!["route_exclude_address"];
        // A literal IPv4 server is excluded as a /32 and a bracketed IPv6 server as a /128,
        // keeping traffic to the node out of the TUN. A hostname adds no exclusion at all.
        Assert.Equal("203.0.113.7/32", (string)Excluded("vless://id@203.0.113.7:443")![0]!);
        Assert.Equal("2001:db8::1/128", (string)Excluded("vless://id@[2001:db8::1]:443")![0]!);
        Assert.Null(Excluded("vless://id@node.example.com:443"));
    }

    [Fact]
    public void RotateTunInterfaceNameInConfig_renames_the_first_tun_only()
    {
        // Other tests rotate the session name at the same time, so only the config itself is compared.
        var config = Build("vless://id@1.2.3.4:443");
        // Adds a second inbound, named "second", after the built TUN; only the first TUN may be
        // renamed.
        config["inbounds"]!.AsArray().Add(new JsonObject { ["type"] = "TUN", ["interface_name"] = "second" });

        var rotated = JsonNode.Parse(VlessConfigBuilder.RotateTunInterfaceNameInConfig(config.ToJsonString()))!;
        var name = (string)rotated["inbounds"]![0]!["interface_name"]!;
        Assert.NotEqual((string)config["inbounds"]![0]!["interface_name"]!, name);
        Assert.StartsWith("ValmeTo-", name);
        Assert.Equal("second", (string)rotated["inbounds"]![1]!["interface_name"]!);

        // A config whose only inbound is of type mixed has no TUN to rename, so the call throws.
        var noTun = Assert.Throws<InvalidOperationException>(() => VlessConfigBuilder.RotateTunInterfaceNameInConfig("""{"inbounds":[{"type":"mixed"}]}"""));
        Assert.Equal("sing-box配置中未找到TUN入口。", noTun.Message);
    }
}
