// Stand-in for the sing-box engine, which can't be had here (and a TUN can't be made here). It
// takes `run -c <config>` as the real engine does, creates no TUN and routes nothing, and serves
// the two clash API calls that SingBoxService makes: /version once it is up, and a delay test
// that opens a real TCP connection to the server of the outbound with that tag.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;

if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("usage: sing-box run -c <config file>");
    return 1;
}

JsonNode config;
string controller, secret;
try
{
    config = JsonNode.Parse(File.ReadAllText(args[2]))!;
    controller = (string)config["experimental"]!["clash_api"]!["external_controller"]!;
    secret = (string?)config["experimental"]!["clash_api"]!["secret"] ?? "";
}
catch (Exception e)
{
    Console.Error.WriteLine("FATAL decode config: " + e.Message);
    return 1;
}

foreach (var inbound in config["inbounds"]?.AsArray() ?? new JsonArray())
{
    if ((string?)inbound?["type"] == "tun")
        Console.WriteLine($"inbound/tun[{inbound!["tag"]}]: interface_name={inbound["interface_name"]} (stand-in: no TUN is created)");
}
var outbounds = config["outbounds"]?.AsArray() ?? new JsonArray();
foreach (var outbound in outbounds)
{
    var server = outbound?["server"] is null ? "" : $" {outbound["server"]}:{outbound["server_port"]}";
    Console.WriteLine($"outbound/{outbound?["type"]}[{outbound?["tag"]}]{server}");
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add("http://" + controller);
app.Use(async (ctx, next) =>
{
    if (secret != "" && ctx.Request.Headers.Authorization.ToString() != "Bearer " + secret)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { message = "Unauthorized" });
        return;
    }
    await next(ctx);
});

app.MapGet("/version", () => Results.Json(new { version = "stand-in", premium = false }));

app.MapGet("/proxies/{tag}/delay", async (string tag, int? timeout) =>
{
    var outbound = outbounds.FirstOrDefault(o => (string?)o?["tag"] == tag);
    if (outbound?["server"] is null || outbound["server_port"] is null)
        return Results.Json(new { message = $"outbound {tag} not found or has no server" }, statusCode: 404);
    using var cts = new CancellationTokenSource(timeout ?? 5000);
    var watch = Stopwatch.StartNew();
    try
    {
        using var client = new TcpClient();
        await client.ConnectAsync((string)outbound["server"]!, (int)outbound["server_port"]!, cts.Token);
        return Results.Json(new { delay = Math.Max(1, watch.ElapsedMilliseconds) });
    }
    catch (Exception e)
    {
        var message = e is OperationCanceledException ? "timeout" : e.Message;
        return Results.Json(new { message = $"dial {outbound["server"]}:{outbound["server_port"]}: {message}" }, statusCode: 504);
    }
});

try
{
    await app.StartAsync();
}
catch (Exception e)
{
    Console.Error.WriteLine($"FATAL start service: clash api listen {controller}: {e.Message}");
    return 1;
}

Console.WriteLine("sing-box started");
await app.WaitForShutdownAsync();
return 0;
