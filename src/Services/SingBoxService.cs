using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace ValmeTo.Windows.Services;

/// <summary>
/// Runs the sing-box engine that lies beside the program with a config from VlessConfigBuilder and
/// talks to its clash API. Events may be raised from the engine's reader threads.
/// </summary>
public sealed class SingBoxService : IDisposable
{
    private const string DelayTestUrl = "https://www.gstatic.com/generate_204";
    private const int DelayTimeoutMs = 5000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(DelayTimeoutMs / 1000 + 5) };
    private readonly object _sync = new();
    private Process? _engine;
    private string _lastErrorLine = "";

    public event Action<string>? LogReceived;
    public event Action<bool>? ConnectionChanged;

    public bool IsConnected { get; private set; }
    public bool IsWarmReady { get; private set; }

    /// <summary>
    /// Each connect starts a fresh engine on a TUN with a new name, and counts as connected only
    /// once the proxy outbound has passed the engine's delay test.
    /// </summary>
    public Task ConnectAsync(string config, CancellationToken ct) =>
        StartAsync(VlessConfigBuilder.RotateTunInterfaceNameInConfig(config), verifyProxy: true, ct);

    public Task WarmAsync(string config, CancellationToken ct) => StartAsync(config, verifyProxy: false, ct);

    public Task DisconnectProxyAsync() => Task.Run(Disconnect);

    public void Disconnect()
    {
        Process? engine;
        bool wasConnected;
        lock (_sync)
        {
            // Cleared first, so the Exited handler of the engine being stopped sees it as stopped
            // on purpose.
            engine = _engine;
            _engine = null;
            wasConnected = IsConnected;
            IsConnected = IsWarmReady = false;
        }

        if (engine != null)
        {
            try
            {
                if (!engine.HasExited) engine.Kill(entireProcessTree: true);
                // A bounded wait does not wait for the output to drain: the UI thread that may call
                // this also receives the engine's last lines through Dispatcher.Invoke.
                engine.WaitForExit(2000);
            }
            catch (InvalidOperationException) { }
            Log("网络引擎已停止。");
        }

        if (wasConnected) ConnectionChanged?.Invoke(false);
    }

    public void Dispose() => Disconnect();

    private async Task StartAsync(string config, bool verifyProxy, CancellationToken ct)
    {
        Disconnect();
        var root = JsonNode.Parse(config) ?? throw new InvalidOperationException("sing-box配置无法解析。");
        var clashApi = root["experimental"]?["clash_api"];
        var controller = "http://" + ((string?)clashApi?["external_controller"] ?? throw new InvalidOperationException("sing-box配置缺少clash_api。"));
        var secret = (string?)clashApi?["secret"] ?? "";

        var engine = Launch(config);
        try
        {
            await WaitUntilUpAsync(engine, controller, secret, ct);
            if (!verifyProxy)
            {
                lock (_sync) IsWarmReady = _engine == engine;
                Log("网络引擎已就绪。");
                return;
            }

            var delay = await TestDelayAsync(controller, secret, (string?)root["route"]?["final"] ?? "proxy", ct);
            lock (_sync)
            {
                if (_engine != engine) throw new InvalidOperationException("网络引擎已退出，请重试。");
                IsConnected = true;
            }
            Log($"代理联网验证通过，延迟 {delay} ms。");
            ConnectionChanged?.Invoke(true);
        }
        catch
        {
            // A failed or cancelled start leaves no engine and no TUN behind.
            Disconnect();
            throw;
        }
    }

    private Process Launch(string config)
    {
        var enginePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
        if (!File.Exists(enginePath)) throw new InvalidOperationException("未找到网络引擎：" + enginePath);

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTo");
        Directory.CreateDirectory(dir);
        var configPath = Path.Combine(dir, "sing-box.json");
        File.WriteAllText(configPath, config);

        var start = new ProcessStartInfo(enginePath)
        {
            ArgumentList = { "run", "-c", configPath },
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var engine = new Process { StartInfo = start, EnableRaisingEvents = true };
        engine.OutputDataReceived += (_, e) => Log(e.Data);
        engine.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            _lastErrorLine = e.Data.Trim();
            Log(e.Data);
        };
        engine.Exited += (_, _) => OnEngineExited(engine);
        _lastErrorLine = "";
        Log("正在启动网络引擎…");
        lock (_sync)
        {
            engine.Start();
            _engine = engine;
        }
        engine.BeginOutputReadLine();
        engine.BeginErrorReadLine();
        return engine;
    }

    private async Task WaitUntilUpAsync(Process engine, string controller, string secret, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (engine.HasExited)
            {
                // Waits for the output to drain, so the engine's last error line is known.
                await engine.WaitForExitAsync(ct);
                throw new InvalidOperationException(StartFailure(_lastErrorLine, engine.ExitCode));
            }

            // Each try is short, so an engine that exits while a request hangs is noticed.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attempt.CancelAfter(1000);
            try
            {
                using var request = Request(controller + "/version", secret);
                using var response = await Http.SendAsync(request, attempt.Token);
                if (response.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
                // Not listening yet.
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }

            await Task.Delay(150, ct);
        }
    }

    private static async Task<long> TestDelayAsync(string controller, string secret, string proxyTag, CancellationToken ct)
    {
        var url = $"{controller}/proxies/{Uri.EscapeDataString(proxyTag)}/delay?timeout={DelayTimeoutMs}&url={Uri.EscapeDataString(DelayTestUrl)}";
        string text;
        try
        {
            using var request = Request(url, secret);
            using var response = await Http.SendAsync(request, ct);
            text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode) return JsonNode.Parse(text)?["delay"]?.GetValue<long>() ?? 0;
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("代理联网验证失败：" + ex.Message);
        }

        // The clash API answers errors as {"message": ...}, the same shape as the Rabbit API's.
        throw new InvalidOperationException("代理联网验证失败：" + (RabbitApiClient.ErrorMessage(text) ?? text));
    }

    private static HttpRequestMessage Request(string url, string secret)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (secret != "") request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        return request;
    }

    /// <summary>
    /// MainWindow's FriendlyConnectionError and IsHardWarmupFailure look for these Chinese texts.
    /// </summary>
    private static string StartFailure(string line, int exitCode)
    {
        if (string.IsNullOrWhiteSpace(line)) return $"网络引擎启动失败（退出码 {exitCode}）。";
        if (line.Contains("permission", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("access denied", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("access is denied", StringComparison.OrdinalIgnoreCase))
            return "网络引擎启动失败，需要管理员权限：" + line;
        if (line.Contains("in use", StringComparison.OrdinalIgnoreCase))
            return "网络引擎启动失败，其他 VPN 或 TUN 正在占用网络：" + line;
        return "网络引擎启动失败：" + line;
    }

    private void OnEngineExited(Process engine)
    {
        bool wasConnected;
        lock (_sync)
        {
            // An engine stopped by Disconnect is no longer the current one.
            if (_engine != engine) return;
            _engine = null;
            wasConnected = IsConnected;
            IsConnected = IsWarmReady = false;
        }

        Log($"网络引擎已退出（退出码 {engine.ExitCode}）。");
        if (wasConnected) ConnectionChanged?.Invoke(false);
    }

    private void Log(string? line)
    {
        if (!string.IsNullOrWhiteSpace(line)) LogReceived?.Invoke(line);
    }
}
