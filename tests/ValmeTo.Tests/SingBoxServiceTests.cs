/*
 * Runs SingBoxService against the sing-box executable beside the tests. That executable parses the
 * config, prints its inbounds and outbounds, and answers the clash API version and delay calls.
 * Each test subscribes to LogReceived and ConnectionChanged, connects or disconnects under a
 * 30-second token, then checks the recorded events, IsConnected and whether a sing-box process is
 * left. Success depends on the delay test's TCP dial to the VLESS server. Tests choose the outcome
 * by pointing the link at a live port (the RabbitApi stub) or at a free one.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ValmeTo.Windows.Services;
using Xunit;

namespace ValmeTo.Tests;

/// <summary>
/// SingBoxService with the stand-in engine (stubs/SingBox) that lands beside the tests. It shares
/// the stub's collection, so only one engine runs at a time on the config's controller port.
/// </summary>
[Collection("rabbit")]
public sealed class SingBoxServiceTests(RabbitStub stub) : IDisposable
{
    private readonly SingBoxService _service = new();
    private readonly List<string> _log = new();
    private readonly List<bool> _changes = new();
    /// <summary>
    /// One time budget covers every awaited call in a test, so a hung engine fails the test instead
    /// of blocking it.
    /// </summary>
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(30));

    private void Watch()
    {
        // The handlers take the same locks as the assertions, because events may still arrive
        // while a test reads the lists.
        _service.LogReceived += line => { lock (_log) _log.Add(line); };
        _service.ConnectionChanged += connected => { lock (_changes) _changes.Add(connected); };
    }

    private static string ConfigFor(string link) => VlessConfigBuilder.BuildSingBoxConfig(VlessConfigBuilder.Parse(link));

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for about 5 s at most, then asserts, so a condition that never holds
        // fails the test instead of hanging it.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Connects_a_paid_plan_profile_and_disconnects()
    {
        Watch();
        var api = new RabbitApiClient();
        var user = await stub.SignUpAsync(api);
        // Pays for product 1, SKU 11 through the stub, so GetConnectionProfileAsync has a usable
        // order to return a VLESS link for.
        var payment = await api.CreateOrderAndPayAsync(user.StoreToken, 1, 11, "auto", 1, "", "");
        await stub.MarkPaid(payment.OrderNo);
        var profile = await api.GetConnectionProfileAsync(user.Token, payment.OrderNo, _timeout.Token);
        var config = ConfigFor(profile.VlessLink);
        // The pattern relies on the builder's indented JSON, with a space after the colon.
        var builtName = Regex.Match(config, "\"interface_name\": \"([^\"]+)\"").Groups[1].Value;

        await _service.ConnectAsync(config, _timeout.Token);

        Assert.True(_service.IsConnected);
        // Exactly one ConnectionChanged(true) must have fired by the time ConnectAsync returns.
        Assert.Equal(new[] { true }, _changes);
        // The engine prints this line only after its clash API is listening, but the line may
        // reach the log list later, hence the poll.
        await Until(() => { lock (_log) return _log.Contains("sing-box started"); });
        lock (_log)
        {
            Assert.Contains(_log, l => l.StartsWith("代理联网验证通过，延迟 "));
            var tunName = Regex.Match(_log.First(l => l.StartsWith("inbound/tun")), "interface_name=(\\S+)").Groups[1].Value;
            Assert.StartsWith("ValmeTo-", tunName);
            // The TUN name the engine printed must differ from the one in the built config, so the
            // engine has to receive a renamed TUN.
            Assert.NotEqual(builtName, tunName);
        }

        await _service.DisconnectProxyAsync();
        Assert.False(_service.IsConnected);
        Assert.Equal(new[] { true, false }, _changes);
        // The check goes by process name, so any sing-box process still running would fail it.
        Assert.Empty(Process.GetProcessesByName("sing-box"));
    }

    [Fact]
    public async Task A_node_nothing_listens_on_fails_the_delay_test()
    {
        Watch();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.ConnectAsync(ConfigFor($"vless://id@127.0.0.1:{RabbitStub.FreePort()}"), _timeout.Token));
        Assert.StartsWith("代理联网验证失败：", error.Message);
        Assert.Contains("127.0.0.1", error.Message);
        Assert.False(_service.IsConnected);
        // A failed check raises no ConnectionChanged event at all.
        Assert.Empty(_changes);
        Assert.Empty(Process.GetProcessesByName("sing-box"));
    }

    [Fact]
    public async Task An_engine_that_exits_on_its_own_reports_the_disconnect()
    {
        Watch();
        // The stub's own host and port accept TCP, so the delay test passes without a real node.
        await _service.ConnectAsync(ConfigFor($"vless://id@{new Uri(stub.BaseAddress).Authority}"), _timeout.Token);
        // Killing the engine from outside must still reach the service as a second
        // ConnectionChanged(false).
        foreach (var engine in Process.GetProcessesByName("sing-box")) engine.Kill();

        await Until(() => { lock (_changes) return _changes.Count == 2; });
        Assert.Equal(new[] { true, false }, _changes);
        Assert.False(_service.IsConnected);
    }

    [Fact]
    public async Task An_engine_that_cannot_start_gives_its_reason()
    {
        var config = ConfigFor($"vless://id@{new Uri(stub.BaseAddress).Authority}");
        // The config's clash API port taken by someone else: the engine exits before it is up.
        var taken = new TcpListener(IPAddress.Loopback, 19091);
        taken.Start();
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ConnectAsync(config, _timeout.Token));
            Assert.StartsWith("网络引擎启动失败，其他 VPN 或 TUN 正在占用网络：", error.Message);
        }
        finally
        {
            taken.Stop();
        }

        // The engine file has no extension. Moving it away produces the not-found message with
        // this path, and the finally block moves it back for later tests.
        var engine = Path.Combine(AppContext.BaseDirectory, "sing-box");
        File.Move(engine, engine + ".away");
        try
        {
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ConnectAsync(config, _timeout.Token));
            Assert.Equal("未找到网络引擎：" + engine, missing.Message);
        }
        finally
        {
            File.Move(engine + ".away", engine);
        }
        Assert.False(_service.IsConnected);
    }

    public void Dispose()
    {
        _service.Dispose();
        _timeout.Dispose();
    }
}
