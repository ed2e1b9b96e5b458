/*
 * Manages a Steam sign-in through SteamKit2 and publishes every change as a fresh snapshot to
 * subscribers. Three paths lead to a logged-on state: a silent re-login with a stored refresh
 * token, a username/password session with a code prompt, and a QR session. The last two run on a
 * background task, connect through ConnectAsync and poll for an AuthPollResult. They then end in
 * FinishAndPersistAsync, which logs on with the returned refresh token, fetches the profile and
 * saves it through SteamAuthStorage. Each path builds its own SteamClient and CallbackPump and
 * disconnects and stops them in a finally block. Interactive attempts are tracked through
 * _loginCts, and starting one cancels the previous one first.
 */
using System.Diagnostics;
using System.IO;
using SteamKit2;
using SteamKit2.Authentication;
using SteamKit2.Discovery;
using SteamKit2.Internal;
using EAuthSessionGuardType = SteamKit2.Authentication.EAuthSessionGuardType;

namespace QuataTo.Services.Steam;

public class SteamAuthService : IDisposable
{
    /// <summary>
    /// Both LogOn calls in this class pass this same value, so the refresh-token path and the
    /// interactive paths present an identical LoginID.
    /// </summary>
    internal const uint FendeDexLoginId = 5067340; // постоянный ненулевой LoginID лаунчера

    // Кэш списка серверов Steam CM — сохраняется между запусками.
    private static readonly string CmCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuataTo", "steam_cm_cache.bin");

    /// <summary>
    /// Profile lookup used after logon for the display name and avatar; a null profile falls back
    /// to cached values or the account name.
    /// </summary>
    private readonly SteamPlayerService _players;
    /// <summary>
    /// Holds the refresh token and last known profile; read at construction, on silent reauth and
    /// by GetSavedCredentials, deleted on token rejection or Logout.
    /// </summary>
    private readonly SteamAuthStorage _storage;
    /// <summary>
    /// Cancellation source of the current interactive attempt; replaced on each start and set to
    /// null by CancelActiveLoginAsync, and IsLatestLoginAttempt compares a finishing attempt's
    /// token against it.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    /// <summary>
    /// Authenticator of the credential flow, reached by ProvideTwoFactor and
    /// CancelActiveLoginAsync; the QR flow never sets it.
    /// </summary>
    private UiAuthenticator? _currentAuthenticator;
    /// <summary>
    /// Set once an interactive session has begun and nulled in that flow's finally block.
    /// </summary>
    private LoginSession? _currentSession;

    /// <summary>
    /// Raised synchronously from UpdateState on whichever thread changes state, including the
    /// background login tasks; handler exceptions are swallowed there.
    /// </summary>
    public event Action<SteamAuthStateSnapshot>? OnStateChanged;

    /// <summary>
    /// Each change swaps in a whole new snapshot object, so a reader gets a consistent set of
    /// fields without holding the lock afterwards.
    /// </summary>
    public SteamAuthStateSnapshot Snapshot
    {
        get { lock (_stateLock) return _snapshot; }
    }

    private readonly object _stateLock = new();
    private SteamAuthStateSnapshot _snapshot = new();

    /// <summary>
    /// No event subscriber can be attached before the constructor returns, so the saved profile
    /// here only seeds the snapshot that the UI reads later.
    /// </summary>
    public SteamAuthService(SteamPlayerService players)
    {
        _players = players;
        _storage = new SteamAuthStorage();

        // Если в кэше что-то есть — публикуем сохранённый профиль в состоянии LoggedOut,
        // приложение попробует silent reauth в фоне.
        var saved = _storage.TryLoad();
        if (saved != null)
        {
            UpdateState(new SteamAuthStateSnapshot
            {
                State = SteamAuthState.LoggedOut,
                PersonaName = saved.PersonaName,
                AvatarUrl = saved.AvatarUrl,
                SteamId = saved.SteamId64.ToString(),
                AccountName = saved.AccountName
            });
        }
    }

    /// <summary>Try silent login with cached refresh_token at launcher startup.</summary>
    public async Task TrySilentReauthAsync()
    {
        // With no cache or an empty token it returns without touching state, leaving whatever the
        // constructor published.
        var saved = _storage.TryLoad();
        if (saved == null || string.IsNullOrEmpty(saved.RefreshToken)) return;

        try
        {
            // SetState copies the cached profile fields, so the UI keeps showing the account while
            // the silent login runs.
            SetState(SteamAuthState.LoggingOn);
            await LoginWithRefreshTokenAsync(saved.AccountName, saved.RefreshToken, saved.PersonaName, saved.AvatarUrl, saved.SteamId64);
        }
        catch (SteamTokenRejectedException ex)
        {
            // Токен точно протух (Steam его отверг). Чистим
            // кэш, переходим в LoggedOut — UI предложит заново войти.
            Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Silent reauth rejected: {ex.Message}");
            // Only this branch deletes the cache; the exception comes from
            // LoginWithRefreshTokenAsync for the codes IsTokenRejected lists.
            _storage.Delete();
            UpdateState(new SteamAuthStateSnapshot { State = SteamAuthState.LoggedOut });
        }
        catch (Exception ex)
        {
            // Прочие ошибки — токен не отвергнут, кэш НЕ удаляем, помечаем
            // LoggedOut чтобы UI не висел в LoggingOn навечно.
            Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Silent reauth failed (session kept): {ex.Message}");
            // Timeouts, early disconnects and unlisted EResult codes land here; the new snapshot
            // carries no profile fields, so the cached name and avatar disappear from the UI even
            // though storage keeps them.
            UpdateState(new SteamAuthStateSnapshot { State = SteamAuthState.LoggedOut });
        }
    }

    /// <summary>Start regular login with username/password (email 2FA flow).</summary>
    public async Task StartCredentialLoginAsync(string username, string password)
    {
        // Cancels any earlier attempt before the new source exists, so the old flow sees its own
        // token cancelled and any pending code prompt is released.
        await CancelActiveLoginAsync();
        _loginCts = new CancellationTokenSource();
        var ct = _loginCts.Token;

        // Fire-and-forget: the method returns once the work is queued and results arrive only
        // through state changes; if ct is already cancelled before the task starts, the delegate
        // never runs and no state is set.
        _ = Task.Run(async () =>
        {
            var client = CreateClient();
            var pump = new CallbackPump(client);
            UiAuthenticator? authenticator = null;
            try
            {
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Credential login START for '{username}'");
                SetState(SteamAuthState.Connecting);
                pump.Start();
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Pump started, connecting...");
                await ConnectAsync(client, pump, ct);
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Connected");

                // Created after the connection exists and stored so ProvideTwoFactor can reach it
                // while SteamKit2 waits for a guard code.
                authenticator = new UiAuthenticator(this);
                _currentAuthenticator = authenticator;

                SetState(SteamAuthState.AwaitingCredentials);
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] BeginAuthSessionViaCredentialsAsync...");
                // IsPersistentSession requests a long-lived refresh token, which is what
                // FinishAndPersistAsync stores for later silent logins.
                var session = await client.Authentication.BeginAuthSessionViaCredentialsAsync(new AuthSessionDetails
                {
                    Username = username,
                    Password = password,
                    IsPersistentSession = true,
                    Authenticator = authenticator,
                    DeviceFriendlyName = "FendeDex Launcher"
                });
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Auth session created");

                _currentSession = new LoginSession { Credentials = session };

                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] PollingWaitForResultAsync...");
                // Waits until Steam reports approval or ct is cancelled; the result carries the
                // account name and refresh token.
                var pollResult = await session.PollingWaitForResultAsync(ct);
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Poll result: account={pollResult.AccountName}, hasRefreshToken={!string.IsNullOrEmpty(pollResult.RefreshToken)}");

                // Logs on over the same connected client rather than opening a new connection.
                await FinishAndPersistAsync(client, pump, pollResult, ct);
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Credential login COMPLETE");
            }
            catch (OperationCanceledException)
            {
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Credential login cancelled");
                // Example: attempt A is cancelled when B starts; if A's catch runs after B set
                // Connecting, _loginCts holds B's token, so A leaves the state alone.
                if (IsLatestLoginAttempt(ct))
                    SetState(SteamAuthState.LoggedOut);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Credential login FAILED: {ex.GetType().Name}: {ex.Message}");
                Debug.WriteLine(ex.StackTrace);
                // Unlike the cancel branch, failure is published without checking
                // IsLatestLoginAttempt.
                UpdateState(new SteamAuthStateSnapshot { State = SteamAuthState.Failed, LastError = ExtractUserMessage(ex) });
            }
            finally
            {
                _currentSession = null;
                // Compared before clearing so an authenticator installed by a newer attempt is not
                // wiped by this one finishing.
                if (_currentAuthenticator == authenticator) _currentAuthenticator = null;
                // Disconnect errors are ignored so pump.Stop still runs.
                try { client.Disconnect(); } catch { }
                pump.Stop();
            }
        }, ct);
    }

    /// <summary>Start QR login flow. State progresses through QrChallenge → AwaitingQrApproval → LoggedOn.</summary>
    public async Task StartQrLoginAsync()
    {
        await CancelActiveLoginAsync();
        _loginCts = new CancellationTokenSource();
        var ct = _loginCts.Token;

        // No authenticator here; approval comes from scanning the published QR code.
        _ = Task.Run(async () =>
        {
            var client = CreateClient();
            var pump = new CallbackPump(client);
            try
            {
                try
                {
                    Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] QR login START");
                    SetState(SteamAuthState.Connecting);
                    pump.Start();
                    await ConnectAsync(client, pump, ct);
                    Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] Connected, opening QR session...");

                    var qrSession = await client.Authentication.BeginAuthSessionViaQRAsync(new AuthSessionDetails
                    {
                        IsPersistentSession = true,
                        DeviceFriendlyName = "FendeDex Launcher"
                    });

                    _currentSession = new LoginSession { Qr = qrSession };

                    // The first code is published immediately, which moves the state to
                    // AwaitingQrApproval.
                    PublishQr(qrSession.ChallengeURL);

                    // Each rotation re-renders the image and republishes it, replacing the
                    // previous data URI.
                    qrSession.ChallengeURLChanged = () =>
                    {
                        Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] QR URL rotated");
                        PublishQr(qrSession.ChallengeURL);
                    };

                    var pollResult = await qrSession.PollingWaitForResultAsync(ct);
                    await FinishAndPersistAsync(client, pump, pollResult, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The when filter separates a local cancel from an OperationCanceledException
                    // raised while ct is still live, which the next catch treats as Steam ending
                    // the session.
                    Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] QR login cancelled by user");
                    if (IsLatestLoginAttempt(ct))
                        SetState(SteamAuthState.LoggedOut);
                }
                catch (Exception ex) when (ex is AsyncJobFailedException || ex is OperationCanceledException)
                {
                    // Сессия завершена со стороны Steam, а не пользователем
                    // (локальный токен отмены не сработал). Юзеру нужно начать заново с новым QR.
                    Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] QR session ended by Steam ({ex.GetType().Name})");
                    // SetState copies QrPngDataUri, so the expired image stays in the snapshot
                    // alongside QrExpired.
                    SetState(SteamAuthState.QrExpired);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] QR login failed: {ex}");
                    UpdateState(new SteamAuthStateSnapshot { State = SteamAuthState.Failed, LastError = ExtractUserMessage(ex) });
                }
            }
            finally
            {
                // Only the session is cleared; this flow never set _currentAuthenticator.
                _currentSession = null;
                try { client.Disconnect(); } catch { }
                pump.Stop();
            }
        }, ct);
    }

    /// <summary>Called when user submits 2FA code via UI.</summary>
    public void ProvideTwoFactor(string code)
    {
        // Does nothing when no credential flow is waiting for a code.
        _currentAuthenticator?.CompleteCode(code);
    }

    /// <summary>
    /// Runs synchronously despite returning a Task. After it, _loginCts is null, so
    /// IsLatestLoginAttempt returns true for the cancelled attempt and that attempt may set
    /// LoggedOut.
    /// </summary>
    public Task CancelActiveLoginAsync()
    {
        var cts = _loginCts;
        if (cts != null && !cts.IsCancellationRequested)
        {
            // Cancel errors are swallowed so the field is still cleared and the authenticator
            // released.
            try { cts.Cancel(); } catch { }
        }
        _loginCts = null;

        // Releases a credential flow blocked on a code prompt so its polling can end.
        _currentAuthenticator?.CompleteWithCancel();
        return Task.CompletedTask;
    }

    public void Logout()
    {
        // The cancelled attempt, now seen as latest, may later publish LoggedOut too, which
        // matches the state set here.
        _ = CancelActiveLoginAsync();
        _storage.Delete();
        UpdateState(new SteamAuthStateSnapshot { State = SteamAuthState.LoggedOut });
    }

    public void Dispose()
    {
        // Only cancels the current attempt.
        _ = CancelActiveLoginAsync();
    }

    /// <summary>
    /// Возвращает кэшированные учётные данные для авто-реавторизации после истечения
    /// AccessToken.
    /// </summary>
    public (string AccountName, string RefreshToken)? GetSavedCredentials()
    {
        // Reads storage each call instead of the snapshot, so it reflects deletions made by Logout
        // or a rejected silent login.
        var saved = _storage.TryLoad();
        if (saved == null || string.IsNullOrEmpty(saved.RefreshToken)) return null;
        return (saved.AccountName, saved.RefreshToken);
    }

    /// <summary>
    /// EResult, при которых Steam ТОЧНО известил, что токен не валиден (а не
    /// что у него временные проблемы). На этих ошибках мы можем смело чистить
    /// кэш.
    /// </summary>
    private static bool IsTokenRejected(EResult r) => r switch
    {
        EResult.InvalidPassword => true,        // 5
        EResult.AccessDenied => true,           // 15
        EResult.Banned => true,                 // 17
        EResult.AccountNotFound => true,        // 18
        EResult.InvalidSteamID => true,         // 19
        EResult.Revoked => true,                // 26
        EResult.Expired => true,                // 27
        EResult.AccountDisabled => true,        // 43
        EResult.AccountLogonDenied => true,     // 63
        EResult.InvalidSignature => true,       // 121
        _ => false,
    };

    /// <summary>
    /// Silent re-login using stored refresh_token. Establishes a fresh Steam session so CDN downloads work.
    /// </summary>
    private async Task LoginWithRefreshTokenAsync(string accountName, string refreshToken, string? personaCached, string? avatarCached, ulong steamIdCached)
    {
        // Uses its own client, separate from any interactive attempt, and is not tied to
        // _loginCts.
        var client = CreateClient();
        var pump = new CallbackPump(client);
        try
        {
            pump.Start();

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // pump thread that completes the source.
            var loggedOnTcs = new TaskCompletionSource<SteamUser.LoggedOnCallback>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Subscriptions are made before Connect so no callback can be missed; LogOn is sent
            // from the connected callback instead of awaiting ConnectAsync.
            _ = pump.Manager.Subscribe<SteamUser.LoggedOnCallback>(cb => loggedOnTcs.TrySetResult(cb));
            // If GetHandler returns null, no LogOn is sent and the wait below ends in a
            // TimeoutException after 20 seconds.
            _ = pump.Manager.Subscribe<SteamClient.ConnectedCallback>(_ =>
                client.GetHandler<SteamUser>()?.LogOn(new SteamUser.LogOnDetails
                {
                    Username = accountName,
                    AccessToken = refreshToken,
                    ShouldRememberPassword = true,
                    LoginID = FendeDexLoginId
                }));
            // TrySetException loses to an earlier logon result, so a disconnect after logon has no
            // effect on the outcome.
            _ = pump.Manager.Subscribe<SteamClient.DisconnectedCallback>(_ =>
                loggedOnTcs.TrySetException(new Exception("Соединение разорвано до логина")));

            client.Connect();

            // There is no cancellation token, so only the 20-second timeout or a disconnect ends
            // the wait; both reach the generic catch in TrySilentReauthAsync and keep the cache.
            var loggedOn = await loggedOnTcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
            if (loggedOn.Result != EResult.OK)
            {
                // Явные признаки отказа токена — чистим кэш, юзер заново залогинится.
                // Любые другие коды — Steam временно чудит, кэш сохраняем и при следующем
                // запуске попробуем снова.
                if (IsTokenRejected(loggedOn.Result))
                    throw new SteamTokenRejectedException($"Steam отклонил refresh token: {loggedOn.Result}");
                // Non-rejection codes keep the cache so the next start retries.
                throw new Exception($"Steam временно не пустил по токену: {loggedOn.Result}");
            }

            // Looks up the profile by the cached SteamID rather than the one in the logon
            // callback.
            var profile = await _players.GetProfileAsync(steamIdCached.ToString());
            // Example: no profile and a cached persona "Neo" give "Neo"; if both are missing, the
            // account name is shown.
            var name = profile?.Name ?? personaCached ?? accountName;
            var avatar = profile?.AvatarUrl ?? avatarCached;

            // Published before saving, the reverse of FinishAndPersistAsync's order.
            UpdateState(new SteamAuthStateSnapshot
            {
                State = SteamAuthState.LoggedOn,
                PersonaName = name,
                AvatarUrl = avatar,
                SteamId = steamIdCached.ToString(),
                AccountName = accountName
            });

            // Сохраняем актуальный профиль вместе с токеном.
            _storage.Save(new SteamAuthStorage.Data
            {
                AccountName = accountName,
                RefreshToken = refreshToken,
                SteamId64 = steamIdCached,
                PersonaName = name,
                AvatarUrl = avatar ?? "",
                SavedAt = DateTime.UtcNow
            });
        }
        finally
        {
            // Errors are ignored so the pump always stops; the session is dropped once profile and
            // token are refreshed.
            try { client.Disconnect(); } catch { }
            pump.Stop();
        }
    }

    /// <summary>
    /// A failure to create the cache folder is ignored and client creation continues.
    /// </summary>
    private static SteamClient CreateClient()
    {
        // Папка кэша CM: FileStorageServerListProvider хранит там список серверов.
        try { Directory.CreateDirectory(Path.GetDirectoryName(CmCachePath)!); }
        catch { }

        // Restricts the connection to WebSocket, pins the cell ID and keeps the CM server list in
        // CmCachePath across runs.
        var config = SteamConfiguration.Create(b => b
            .WithProtocolTypes(ProtocolTypes.WebSocket)
            .WithCellID(CellIdEuropeanRussia)
            .WithServerListProvider(new FileStorageServerListProvider(CmCachePath)));

        return new SteamClient(config);
    }

    // Отменённая попытка входа не трогает состояние, если новая попытка уже идёт.
    private bool IsLatestLoginAttempt(CancellationToken ct) => _loginCts is not { } current || current.Token == ct;

    /// <summary>
    /// Passed to WithCellID for every client built by CreateClient.
    /// </summary>
    internal const uint CellIdEuropeanRussia = 66;

    /// <summary>
    /// Whichever of the connected or disconnected callbacks fires first decides the result; the
    /// 30-second timeout becomes a user-facing message, while cancellation propagates as
    /// OperationCanceledException.
    /// </summary>
    private async Task ConnectAsync(SteamClient client, CallbackPump pump, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connectedSub = pump.Manager.Subscribe<SteamClient.ConnectedCallback>(_ =>
        {
            Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] ConnectedCallback fired (remote={client.CurrentEndPoint})");
            tcs.TrySetResult(true);
        });
        var disconnectedSub = pump.Manager.Subscribe<SteamClient.DisconnectedCallback>(cb =>
        {
            var ep = client.CurrentEndPoint?.ToString() ?? "<no endpoint>";
            Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] DisconnectedCallback fired (userInitiated={cb.UserInitiated}, endpoint={ep})");
            // The text differs by whether the client itself closed the connection.
            tcs.TrySetException(new Exception(cb.UserInitiated
                ? "Соединение с Steam закрыто (клиентом)"
                : "Steam разорвал соединение до логина. Возможно, ваш провайдер ограничивает доступ к Steam."));
        });

        Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] client.Connect() -> starting WebSocket handshake to Steam CM...");
        client.Connect();
        try
        {
            await tcs.Task.WaitAsync(TimeSpan.FromSeconds(30), ct);
        }
        catch (TimeoutException)
        {
            // Only the WaitAsync timeout raises TimeoutException here; disconnect exceptions pass
            // through unchanged.
            throw new Exception("Не удалось подключиться к серверам Steam за 30 секунд. "
                + "Возможно, ваш провайдер режет доступ к Steam. Попробуйте включить VPN и повторить.");
        }
        finally
        {
            // Disposing the subscriptions stops later disconnects on this client from touching the
            // already-finished source.
            connectedSub?.Dispose();
            disconnectedSub?.Dispose();
        }
    }

    /// <summary>
    /// Run after polling succeeds; it publishes LoggingOn, logs on with the refresh token, then
    /// saves and publishes the profile.
    /// </summary>
    private async Task FinishAndPersistAsync(SteamClient client, CallbackPump pump, AuthPollResult pollResult, CancellationToken ct)
    {
        // SetState carries over the QR image; the LoggedOn snapshot below drops it because it sets
        // no QrPngDataUri.
        SetState(SteamAuthState.LoggingOn);

        var loggedOnTcs = new TaskCompletionSource<SteamUser.LoggedOnCallback>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before LogOn so the callback cannot arrive unobserved.
        var sub = pump.Manager.Subscribe<SteamUser.LoggedOnCallback>(cb =>
        {
            loggedOnTcs.TrySetResult(cb);
        });

        var handler = client.GetHandler<SteamUser>();

        try
        {
            // The refresh token from polling goes into AccessToken, the same way the silent path
            // sends its stored token.
            handler!.LogOn(new SteamUser.LogOnDetails
            {
                Username = pollResult.AccountName,
                AccessToken = pollResult.RefreshToken,
                ShouldRememberPassword = true,
                LoginID = FendeDexLoginId
            });

            // Unlike the silent path, this wait honours ct, so a user cancel ends it.
            var loggedOn = await loggedOnTcs.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
            if (loggedOn.Result != EResult.OK)
                throw new Exception($"Steam отклонил токен после логина: {loggedOn.Result}");

            // A missing ClientSteamID becomes 0, which is then used for the profile lookup and
            // saved as SteamId64.
            var steamId = loggedOn.ClientSteamID?.ConvertToUInt64() ?? 0;
            var me = await _players.GetProfileAsync(steamId.ToString(), ct);
            var name = me?.Name ?? pollResult.AccountName;
            string? avatar = me?.AvatarUrl;

            // Saved before the state is published, so a LoggedOn subscriber that calls
            // GetSavedCredentials already sees the new token.
            _storage.Save(new SteamAuthStorage.Data
            {
                AccountName = pollResult.AccountName,
                RefreshToken = pollResult.RefreshToken,
                SteamId64 = steamId,
                PersonaName = name,
                AvatarUrl = avatar ?? "",
                SavedAt = DateTime.UtcNow
            });

            UpdateState(new SteamAuthStateSnapshot
            {
                State = SteamAuthState.LoggedOn,
                PersonaName = name,
                AvatarUrl = avatar,
                SteamId = steamId.ToString(),
                AccountName = pollResult.AccountName
            });
        }
        finally
        {
            // Disposed even on failure so a late logon callback finds no handler from this call.
            sub.Dispose();
        }
    }

    /// <summary>
    /// Turns the challenge URL into a PNG data URI for the UI; failures are only logged and leave
    /// the previous state, including any older QR image, unchanged.
    /// </summary>
    private void PublishQr(string challengeUrl)
    {
        try
        {
            // Кастомные цвета под палитру лаунчера.
            using var gen = new QRCoder.QRCodeGenerator();
            // Error-correction level M for the encoded URL.
            using var data = gen.CreateQrCode(challengeUrl, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var png = new QRCoder.PngByteQRCode(data);

            var darkQrRgba  = new byte[] { 200, 205, 212, 255 }; // light gray #C8CDD4 (modules)
            var lightQrRgba = new byte[] { 20, 24, 31, 255  }; // moody gray #14181F (background)

            // 6 px на модуль, с тихой зоной.
            var bytes = png.GetGraphic(6, darkQrRgba, lightQrRgba, drawQuietZones: true);
            // A data URI lets the UI show the image without a file.
            var dataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
            
            // Profile fields are copied so a cached account stays visible while the QR is shown.
            var snap = Snapshot;
            UpdateState(new SteamAuthStateSnapshot
            {
                State = SteamAuthState.AwaitingQrApproval,
                PersonaName = snap.PersonaName,
                AvatarUrl = snap.AvatarUrl,
                SteamId = snap.SteamId,
                AccountName = snap.AccountName,
                QrPngDataUri = dataUri
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] QR gen failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies every field of the current snapshot, including the QR image, and changes only the
    /// state.
    /// </summary>
    private void SetState(SteamAuthState state)
    {
        var snap = Snapshot;
        UpdateState(new SteamAuthStateSnapshot
        {
            State = state,
            PersonaName = snap.PersonaName,
            AvatarUrl = snap.AvatarUrl,
            SteamId = snap.SteamId,
            AccountName = snap.AccountName,
            QrPngDataUri = snap.QrPngDataUri
        });
    }

    /// <summary>
    /// The lock covers only the swap; subscribers run outside it, and their exceptions are
    /// swallowed so a failing handler cannot break a login flow.
    /// </summary>
    internal void UpdateState(SteamAuthStateSnapshot snap)
    {
        lock (_stateLock) _snapshot = snap;
        try { OnStateChanged?.Invoke(snap); } catch { }
    }

    /// <summary>
    /// AuthenticationException shows its Steam result code; any other exception shows its own
    /// message.
    /// </summary>
    private static string ExtractUserMessage(Exception ex)
    {
        var msg = ex.Message;
        if (ex is AuthenticationException ae)
            msg = $"Ошибка Steam: {ae.Result}";
        return msg;
    }

    /// <summary>
    /// Only one of the two fields is set, depending on which interactive flow created the instance.
    /// </summary>
    private class LoginSession
    {
        public CredentialsAuthSession? Credentials;
        public QrAuthSession? Qr;
    }
}
