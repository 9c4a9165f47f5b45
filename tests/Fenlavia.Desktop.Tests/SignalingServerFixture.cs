using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Fenlavia.Desktop.Tests;

/// <summary>stubs/SignalingServer 를 빈 루프백 포트로 띄운다(출력 폴더의 SignalingServer.dll).</summary>
public sealed class SignalingServerFixture : IAsyncLifetime
{
    private Process? _server;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the server pick a free port, and the real URL is read from its "Now
        // listening on" line.
        var start = new ProcessStartInfo("dotnet", ["SignalingServer.dll", "--urls", "http://127.0.0.1:0"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        };
        _server = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (await _server.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
        {
            var match = Regex.Match(line, @"Now listening on: (http://\S+)");
            if (match.Success)
            {
                BaseUrl = match.Groups[1].Value;
                // Keeps draining stdout so the server never blocks on a full pipe.
                _ = _server.StandardOutput.ReadToEndAsync();
                return;
            }
        }

        // Reached only when stdout closes before the line appears. Hitting the 30 s timeout throws
        // OperationCanceledException instead.
        throw new InvalidOperationException("Signaling stand-in did not start.");
    }

    public Task DisposeAsync()
    {
        _server?.Kill(entireProcessTree: true);
        _server?.Dispose();
        return Task.CompletedTask;
    }
}
