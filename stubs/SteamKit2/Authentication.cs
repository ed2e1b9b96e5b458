// Stand-in for SteamKit2 written from QuataTo's call sites; not SteamKit2; Steam network data from STEAM_STANDIN_DIR.
// Вход по паролю (со Steam Guard через IAuthenticator), по QR и выдача access-токена.
namespace SteamKit2.Authentication;

public sealed class SteamAuthentication
{
    private readonly SteamClient _client;
    internal SteamAuthentication(SteamClient client) => _client = client;

    public Task<CredentialsAuthSession> BeginAuthSessionViaCredentialsAsync(AuthSessionDetails details)
        => _client.Job(() => new CredentialsAuthSession(_client,
               SteamStandIn.CheckPassword(details.Username, details.Password), details.Authenticator), needsLogon: false);

    public Task<QrAuthSession> BeginAuthSessionViaQRAsync(AuthSessionDetails details)
        => _client.Job(() => new QrAuthSession(_client), needsLogon: false);

    public Task<AccessTokenGenerateResult> GenerateAccessTokenForAppAsync(SteamID steamID, string refreshToken, bool allowRenewal = false)
        => _client.Job(() => new AccessTokenGenerateResult
        {
            AccessToken = SteamStandIn.AccessTokenFor(steamID.ConvertToUInt64(), refreshToken),
        }, needsLogon: false);
}

public sealed class AuthSessionDetails
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool IsPersistentSession { get; set; }
    public IAuthenticator? Authenticator { get; set; }
    public string? DeviceFriendlyName { get; set; }
}

public sealed class CredentialsAuthSession
{
    private readonly SteamClient _client;
    private readonly StandInAccount _account;
    private readonly IAuthenticator? _authenticator;

    internal CredentialsAuthSession(SteamClient client, StandInAccount account, IAuthenticator? authenticator)
    {
        _client = client;
        _account = account;
        _authenticator = authenticator;
    }

    public async Task<AuthPollResult> PollingWaitForResultAsync(CancellationToken cancellationToken = default)
    {
        var guard = _account.Guard?.ToLowerInvariant();
        // Codes are compared with the account's stored code, and only email and device guards ask
        // for one. Unlike SteamKit2, AcceptDeviceConfirmationAsync is never called.
        if (guard is "email" or "device")
        {
            if (_authenticator == null)
                throw new AuthenticationException(EResult.AccessDenied);
            bool wrong = false;
            while (true)
            {
                var codeTask = guard == "email"
                    ? _authenticator.GetEmailCodeAsync(_account.Email ?? "", wrong)
                    : _authenticator.GetDeviceCodeAsync(wrong);
                var code = await codeTask.WaitAsync(cancellationToken);
                if (string.Equals(code?.Trim(), _account.Code, StringComparison.OrdinalIgnoreCase)) break;
                wrong = true;
            }
        }
        return await _client.Job(() => SteamStandIn.PollResult(_account.Name), needsLogon: false);
    }
}

public sealed class QrAuthSession
{
    private readonly SteamClient _client;

    internal QrAuthSession(SteamClient client)
    {
        _client = client;
        // SteamKit2 takes the challenge URL from Steam and raises ChallengeURLChanged when Steam
        // refreshes it. This stub makes one random URL and never invokes the callback.
        ChallengeURL = "https://s.team/q/1/" + Convert.ToHexString(Guid.NewGuid().ToByteArray());
    }

    public string ChallengeURL { get; }
    public Action? ChallengeURLChanged { get; set; }

    // Одобрение берётся из accounts.json "qr"; без него сессия ждёт отмены или обрыва соединения.
    public async Task<AuthPollResult> PollingWaitForResultAsync(CancellationToken cancellationToken = default)
    {
        var qr = SteamStandIn.QrApproval();
        if (qr?.Account is { Length: > 0 } account)
        {
            await Task.Delay(Math.Max(0, qr.ApproveAfterMs), cancellationToken);
            return await _client.Job(() => SteamStandIn.PollResult(account), needsLogon: false);
        }
        while (_client.IsConnected)
            await Task.Delay(50, cancellationToken);
        throw new AsyncJobFailedException();
    }
}

public sealed class AuthPollResult
{
    public string AccountName { get; internal set; } = "";
    public string RefreshToken { get; internal set; } = "";
}

public sealed class AccessTokenGenerateResult
{
    public string AccessToken { get; internal set; } = "";
}

public interface IAuthenticator
{
    Task<string> GetDeviceCodeAsync(bool previousCodeWasIncorrect);
    Task<string> GetEmailCodeAsync(string email, bool previousCodeWasIncorrect);
    Task<bool> AcceptDeviceConfirmationAsync();
}

public class AuthenticationException : Exception
{
    public EResult Result { get; }
    public AuthenticationException(EResult result) : base($"Authentication failed with result {result}") => Result = result;
}

public enum EAuthSessionGuardType
{
    None,
    EmailCode,
    DeviceCode,
}
