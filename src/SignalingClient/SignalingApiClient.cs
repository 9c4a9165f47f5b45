/*
 * Wraps the signaling server's HTTP API: a health check, register and login, and a session
 * lifecycle keyed by an id escaped into the URL path. The lifecycle calls are create, heartbeat,
 * claim, connected, ended, reject and release. Every call shares one HttpClient with the
 * configured base address and a 10-second timeout. A token set through SetBearerToken goes on
 * every later request, while ClaimAsync can attach its own token to a single request. Bodies are
 * serialized through AppJsonContext metadata, and each call maps not-found and gone statuses to
 * null, false, a silent return or an exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.SignalingClient;

public sealed class SignalingApiClient : IDisposable
{
    private readonly HttpClient _http;

    public SignalingApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    /// <summary>
    /// A null, empty or whitespace token clears the header. Because the header lives on
    /// DefaultRequestHeaders, the change applies to every later request from this instance.
    /// </summary>
    public void SetBearerToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            _http.DefaultRequestHeaders.Authorization = null;
            return;
        }

        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<bool> CheckHealthAsync(CancellationToken ct)
    {
        using var response = await _http.GetAsync("health", ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return false;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Healthy requires a success status and a body containing "ok":true, with no space or one
        // space after the colon, compared case-insensitively. Any other formatting reads as
        // unhealthy.
        return body.Contains("\"ok\":true", StringComparison.OrdinalIgnoreCase)
            || body.Contains("\"ok\": true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task RegisterAsync(string username, string? email, string password, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/auth/register",
            new AuthUserPassBody { Username = username, Email = email, Password = password },
            AppJsonContext.Default.AuthUserPassBody,
            ct).ConfigureAwait(false);

        if (response.IsSuccessStatusCode) return;
        // Non-success statuses become an AuthApiException carrying the server's error code.
        throw await ToAuthErrorAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<LoginResponseDto> LoginAsync(string username, string password, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/auth/login",
            new AuthUserPassBody { Username = username, Password = password },
            AppJsonContext.Default.AuthUserPassBody,
            ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw await ToAuthErrorAsync(response, ct).ConfigureAwait(false);

        var login = await response.Content.ReadFromJsonAsync(AppJsonContext.Default.LoginResponseDto, ct).ConfigureAwait(false);
        // A 2xx response with an empty body or a blank access token is still treated as a failure
        // with code "failed".
        if (login is null || string.IsNullOrWhiteSpace(login.AccessToken))
            throw new AuthApiException("failed", "Empty login response.");

        return login;
    }

    public async Task<SessionDto> CreateSessionAsync(CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/sessions",
            new CreateSessionBody { PcName = InstallIdentity.PcName, InstallId = InstallIdentity.InstallId },
            AppJsonContext.Default.CreateSessionBody,
            ct).ConfigureAwait(false);
        // Unlike the auth calls, any non-2xx status throws HttpRequestException here.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync(AppJsonContext.Default.SessionDto, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty create session response.");
    }

    public async Task<SessionDto?> GetSessionAsync(string id, CancellationToken ct)
    {
        using var response = await _http.GetAsync($"api/sessions/{Uri.EscapeDataString(id)}", ct).ConfigureAwait(false);
        // NotFound and Gone report a missing or expired session as null; other error statuses
        // throw.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync(AppJsonContext.Default.SessionDto, ct).ConfigureAwait(false);
    }

    public async Task<bool> HeartbeatAsync(string id, CancellationToken ct)
    {
        using var response = await _http.PostAsync($"api/sessions/{Uri.EscapeDataString(id)}/heartbeat", null, ct).ConfigureAwait(false);
        // False reports a missing or expired session, and other failures throw.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return false;

        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<SessionDto> ClaimAsync(
        string id,
        string host,
        int port,
        string? accessToken,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(id)}/claim");
        // A token on the request takes the place of the default Authorization header for this
        // request only. A blank token leaves the default header, if any, in effect.
        if (!string.IsNullOrWhiteSpace(accessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        req.Content = JsonContent.Create(
            new ClaimBody
            {
                Host = host,
                Port = port,
                PcName = InstallIdentity.PcName,
                InstallId = InstallIdentity.InstallId,
            },
            AppJsonContext.Default.ClaimBody);

        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);

        // Statuses map to distinct exceptions: 401 and 403 become AuthApiException codes, and 409
        // means the id was already claimed elsewhere. 404 and 410 become SessionNotFoundException,
        // and any other non-success status throws HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new AuthApiException("unauthorized", "Viewer login required.");
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new AuthApiException("viewer_not_approved", "Viewer not approved.");
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("이미 다른 쪽에서 claim된 번호입니다.");
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            throw new SessionNotFoundException("연결할 ID가 없습니다. 번호를 확인하거나 상대 앱이 켜져 있는지 확인하세요.");

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync(AppJsonContext.Default.SessionDto, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty claim response.");
    }

    public async Task MarkConnectedAsync(string id, CancellationToken ct)
    {
        // The response is disposed without checking its status, so only transport failures or
        // cancellation surface as exceptions.
        using var response = await _http.PostAsync($"api/sessions/{Uri.EscapeDataString(id)}/connected", null, ct).ConfigureAwait(false);
    }

    public async Task MarkEndedAsync(string id, string reason, CancellationToken ct)
    {
        // Every exception, including cancellation, is swallowed, so callers can invoke this during
        // teardown without handling errors.
        try
        {
            using var _ = await _http.PostAsJsonAsync(
                $"api/sessions/{Uri.EscapeDataString(id)}/ended",
                new EndSessionBody { Reason = reason },
                AppJsonContext.Default.EndSessionBody,
                ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public async Task RejectAsync(string id, CancellationToken ct)
    {
        using var response = await _http.PostAsync($"api/sessions/{Uri.EscapeDataString(id)}/reject", null, ct).ConfigureAwait(false);
        // Missing, gone and conflict statuses all count as done, so only other failures throw.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return;
        if (response.StatusCode == HttpStatusCode.Conflict)
            return;

        response.EnsureSuccessStatusCode();
    }

    public async Task ReleaseAsync(string id, CancellationToken ct)
    {
        using var response = await _http.DeleteAsync($"api/sessions/{Uri.EscapeDataString(id)}", ct).ConfigureAwait(false);
        // 204, 404 and 410 count as released; other 2xx codes pass EnsureSuccessStatusCode and
        // succeed as well.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return;

        response.EnsureSuccessStatusCode();
    }

    private static async Task<AuthApiException> ToAuthErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Uses the body's Error field as both code and message, falling back to "failed" when
            // the field or body is null. A body that is not JSON yields the status name, such as
            // "BadRequest".
            var body = await response.Content.ReadFromJsonAsync(AppJsonContext.Default.ErrorBodyDto, ct).ConfigureAwait(false);
            var code = body?.Error ?? "failed";
            return new AuthApiException(code, code);
        }
        catch (JsonException)
        {
            return new AuthApiException("failed", response.StatusCode.ToString());
        }
    }

    /// <summary>
    /// Disposes the shared HttpClient, so no request can be made through this instance afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
