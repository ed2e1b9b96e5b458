/*
 * Bridges SteamKit2 authentication prompts to the UI. Each code request publishes a new state
 * snapshot through the service and returns a task that stays pending until CompleteCode or
 * CompleteWithCancel resolves it. Only one pending code request is held at a time, in _tcs, while
 * device confirmation just switches the state and answers at once.
 */
using SteamKit2.Authentication;

namespace QuataTo.Services.Steam
{
    /// <summary>
    /// IAuthenticator, который при потребности в 2FA выставляет состояние
    /// сервиса и ждёт ввода от UI через SteamAuthService.SubmitCode/Cancel.
    /// </summary>
    internal class UiAuthenticator : IAuthenticator
    {
        private readonly SteamAuthService _svc;
        /// <summary>
        /// Replaced on every code request, so completion always targets the latest prompt; an
        /// earlier task that was still pending is never resolved.
        /// </summary>
        private TaskCompletionSource<string>? _tcs;

        public UiAuthenticator(SteamAuthService svc) { _svc = svc; }

        public Task<string> GetDeviceCodeAsync(bool previousCodeWasIncorrect)
        {
            var cur = _svc.Snapshot;
            // Copies the account and persona names from the current snapshot so the UI keeps
            // showing them; LastError is set only on a retry.
            _svc.UpdateState(new SteamAuthStateSnapshot
            {
                State       = SteamAuthState.Awaiting2FAMobile,
                AccountName = cur.AccountName,
                PersonaName = cur.PersonaName,
                LastError   = previousCodeWasIncorrect ? "Неверный код, попробуйте ещё раз" : null,
            });
            // Continuations run asynchronously, so the login flow awaiting this task does not
            // resume inside the UI's CompleteCode call.
            _tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _tcs.Task;
        }

        public Task<string> GetEmailCodeAsync(string email, bool previousCodeWasIncorrect)
        {
            var cur = _svc.Snapshot;
            _svc.UpdateState(new SteamAuthStateSnapshot
            {
                State       = SteamAuthState.Awaiting2FAEmail,
                AccountName = cur.AccountName,
                PersonaName = cur.PersonaName,
                TwoFAEmail  = email,
                LastError   = previousCodeWasIncorrect ? "Неверный код, попробуйте ещё раз" : null,
            });
            _tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _tcs.Task;
        }

        public Task<bool> AcceptDeviceConfirmationAsync()
        {
            System.Diagnostics.Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [SteamAuth] AcceptDeviceConfirmationAsync -> awaiting mobile push");
            // Steam требует mobile approval — переключаем UI на ожидание подтверждения в Steam-app.
            // Возвращаем true, чтобы ждать подтверждения из Steam-app.
            var cur = _svc.Snapshot;
            _svc.UpdateState(new SteamAuthStateSnapshot
            {
                State       = SteamAuthState.AwaitingMobileConfirmation,
                AccountName = cur.AccountName,
                PersonaName = cur.PersonaName,
            });
            return Task.FromResult(true);
        }

        /// <summary>
        /// TrySet makes repeat calls harmless, and with no prompt pending both methods do nothing;
        /// cancelling faults the awaited task with OperationCanceledException.
        /// </summary>
        public void CompleteCode(string code) => _tcs?.TrySetResult(code);
        public void CompleteWithCancel() => _tcs?.TrySetException(new OperationCanceledException("2FA отменена"));
    }
}
