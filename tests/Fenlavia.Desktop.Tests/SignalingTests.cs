using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.SignalingClient;

namespace Fenlavia.Desktop.Tests;

/// <summary>
/// Shares a collection with SettingsTests because both write the same appsettings.json.
/// </summary>
[Collection(AppSettingsFile.Collection)]
public sealed class SignalingTests : IClassFixture<SignalingServerFixture>, IDisposable
{
    private readonly AppSettingsFile _settingsFile;
    private readonly SignalingApiClient _api;

    public SignalingTests(SignalingServerFixture server)
    {
        // 사용자가 하듯 exe(테스트 어셈블리) 옆 appsettings.json 으로 서버를 가리킨다.
        _settingsFile = new AppSettingsFile($$"""{ "serverBaseUrl": "{{server.BaseUrl}}", "listenPort": 0 }""");
        _api = new SignalingApiClient(AppSettings.Load().ServerBaseUrl);
    }

    public void Dispose()
    {
        _api.Dispose();
        _settingsFile.Dispose();
    }

    [Fact]
    public async Task RegisterApproveLoginClaimAndConnect() =>
        Assert.Equal(0, await SmokeTests.RunSignalingHelloAsync());

    [Fact]
    public async Task SessionErrorPaths()
    {
        var ct = CancellationToken.None;
        Assert.True(await _api.CheckHealthAsync(ct));
        var session = await _api.CreateSessionAsync(ct);
        // The server issues IDs from 100000 to 999999, always six digits.
        Assert.Matches("^[0-9]{6}$", session.Id);

        // "000000" is below that range and can never be issued, so it is always not found.
        await Assert.ThrowsAsync<SessionNotFoundException>(() => _api.ClaimAsync("000000", "auto", 1, null, ct));

        var claimed = await _api.ClaimAsync(session.Id, "auto", 4321, null, ct);
        Assert.Equal(("Claimed", 4321), (claimed.Status, claimed.ViewerPort));
        // "auto" is replaced by the caller's address as the server sees it, loopback here.
        Assert.Equal("127.0.0.1", claimed.ViewerHost);
        // A second claim on a claimed session conflicts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.ClaimAsync(session.Id, "auto", 1, null, ct));

        await _api.RejectAsync(session.Id, ct);
        Assert.Equal("Rejected", (await _api.GetSessionAsync(session.Id, ct))?.Status);
        // An unknown bearer token is refused before the session status is looked at.
        await Assert.ThrowsAsync<AuthApiException>(() => _api.ClaimAsync(session.Id, "auto", 1, "no-such-token", ct));

        await _api.ReleaseAsync(session.Id, ct);
        // After release, reads give null and heartbeat gives false rather than throwing.
        Assert.Null(await _api.GetSessionAsync(session.Id, ct));
        Assert.False(await _api.HeartbeatAsync(session.Id, ct));
    }

    [Fact]
    public async Task AccountErrorPaths()
    {
        var ct = CancellationToken.None;
        // Unique per run because accounts live as long as the shared server. "t_" plus 8 hex
        // digits is 10 characters, inside 3–32.
        var user = "t_" + Guid.NewGuid().ToString("N")[..8];
        await _api.RegisterAsync(user, user + "@example.com", "Password1", ct);

        // This test never approves the account, so login stays pending.
        var pending = await Assert.ThrowsAsync<AuthApiException>(() => _api.LoginAsync(user, "Password1", ct));
        Assert.Equal("pending", pending.ErrorCode);
        // The password is checked before the status, so a wrong one gives invalid_credentials even
        // for a pending account.
        var wrong = await Assert.ThrowsAsync<AuthApiException>(() => _api.LoginAsync(user, "Password2", ct));
        Assert.Equal("invalid_credentials", wrong.ErrorCode);
        // The username clash is caught even with a different email.
        var taken = await Assert.ThrowsAsync<AuthApiException>(() => _api.RegisterAsync(user, "other@example.com", "Password1", ct));
        Assert.Equal("username_taken", taken.ErrorCode);
    }
}
