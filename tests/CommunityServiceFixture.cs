using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>
/// The built stubs/CommunityService run as its own process (`dotnet CommunityService.dll port`) on
/// 127.0.0.1 with a free port, and the requests a player's browser or another fort makes to it.
/// </summary>
public sealed class CommunityServiceFixture : IDisposable
{
    private static readonly string Dll = typeof(CommunityServiceFixture).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "CommunityServiceDll").Value;

    private readonly int _port;
    private Process _process;

    public CommunityServiceFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUri = $"http://127.0.0.1:{_port}/";
        Http = new HttpClient { BaseAddress = new Uri(BaseUri), Timeout = TimeSpan.FromSeconds(10) };
        Start();
    }

    public string BaseUri { get; }

    public HttpClient Http { get; }

    /// <summary>Starts the service (with nothing in memory) and waits until its approval page answers.</summary>
    public void Start()
    {
        Assert.True(File.Exists(Dll), $"the community service is not built: {Dll}");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Dll);
        start.ArgumentList.Add(_port.ToString());
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Http.GetAsync("link").Result.EnsureSuccessStatusCode();
                return;
            }
            catch (AggregateException) when (attempt < 150 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Stop()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit(10000);
        }
        _process.Dispose();
    }

    /// <summary>Approves a user code on the approval page, as the player does in a browser.</summary>
    public HttpStatusCode Approve(string userCode, string name) =>
        Http.GetAsync($"link?code={Uri.EscapeDataString(userCode)}&name={Uri.EscapeDataString(name)}").Result.StatusCode;

    /// <summary>The access token of a new link approved for that name.</summary>
    public string LinkedToken(string name)
    {
        var link = Http.PostAsync("v1/link/start", null).Result.Content.ReadFromJsonAsync<FortLinkStartResponse>().Result;
        Assert.Equal(HttpStatusCode.OK, Approve(link.UserCode, name));
        var exchange = Http.PostAsJsonAsync("v1/link/exchange", new { deviceCode = link.DeviceCode }).Result;
        return exchange.Content.ReadFromJsonAsync<FortLinkExchangeResponse>().Result.AccessToken;
    }

    /// <summary>The status of a request made with that bearer token.</summary>
    public HttpStatusCode Send(HttpMethod method, string path, string token, object body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return Http.SendAsync(request).Result.StatusCode;
    }

    public void Dispose()
    {
        Stop();
        Http.Dispose();
    }
}
