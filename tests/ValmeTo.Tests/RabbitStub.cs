using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ValmeTo.Windows.Models;
using ValmeTo.Windows.Services;
using Xunit;

namespace ValmeTo.Tests;

/// <summary>
/// Starts stubs/RabbitApi on a free loopback port and points VALMETO_API_BASE at it, so that
/// every RabbitApiClient made in the collection talks to it. It keeps the stub's console, where
/// the mail codes are printed.
/// </summary>
public sealed class RabbitStub : IAsyncLifetime
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public string BaseAddress { get; }

    public RabbitStub()
    {
        BaseAddress = $"http://127.0.0.1:{FreePort()}";
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "RabbitApi.dll"), "--urls", BaseAddress },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("VALMETO_API_BASE", BaseAddress);
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if ((await http.GetAsync(BaseAddress + "/api/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new TimeoutException("stubs/RabbitApi did not start");
    }

    /// <summary>The last code that the stub printed for this email and purpose.</summary>
    public async Task<string> CodeFor(string email, string purpose)
    {
        var pattern = new Regex($@"code for {Regex.Escape(email)} \({purpose}\): (\d{{6}})");
        for (var i = 0; i < 50; i++)
        {
            lock (_lines)
            {
                var match = _lines.Select(l => pattern.Match(l)).LastOrDefault(m => m.Success);
                if (match != null) return match.Groups[1].Value;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("no code printed for " + email);
    }

    /// <summary>A new account, registered with the code that the stub printed.</summary>
    public async Task<AuthResult> SignUpAsync(RabbitApiClient api)
    {
        var email = $"user{Guid.NewGuid():N}@example.com";
        await api.SendRegisterCodeAsync(email);
        return await api.RegisterAsync(email, "secret1", await CodeFor(email, "register"));
    }

    /// <summary>Stands in for the payment provider's confirmation, as the stub's test call does.</summary>
    public async Task MarkPaid(string orderNo)
    {
        using var http = new HttpClient();
        (await http.PostAsync($"{BaseAddress}/test/orders/{orderNo}/paid", null)).EnsureSuccessStatusCode();
    }

    public Task DisposeAsync()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit(5000);
        _process.Dispose();
        return Task.CompletedTask;
    }
}

[CollectionDefinition("rabbit")]
public sealed class RabbitCollection : ICollectionFixture<RabbitStub>;
