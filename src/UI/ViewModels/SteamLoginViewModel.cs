/*
 * Drives a Steam sign-in dialog with two modes: a QR code, or a username and password followed by
 * a Steam Guard code. Commands start or cancel login calls on the SteamAuthService in the
 * background through RunAuth. The service reports progress back through OnState, which records the
 * current state and rewrites the button text, the two-factor prompt, the QR image and the error.
 * Submit reads that recorded state to choose between sending a code and starting a credential
 * login. Closing always ends in CloseSilently, whose _closed flag makes the close callback run at
 * most once and stops later state updates.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services.Steam;
using SteamKit2.Authentication;

namespace QuataTo.UI.ViewModels;

public partial class SteamLoginViewModel : ObservableObject, IModal
{
    private readonly SteamAuthService _auth;
    private readonly Action<SteamLoginViewModel> _close;

    /// <summary>
    /// Seeded from the service snapshot in the constructor and updated by each OnState call; Submit
    /// branches on it.
    /// </summary>
    private SteamAuthState _state;
    /// <summary>
    /// Once set, OnState, Close and CloseSilently all return immediately.
    /// </summary>
    private bool _closed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCredentialsTab))]
    private bool _isQrTab;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private bool _showTwoFactor;
    [ObservableProperty] private string _twoFactorLabel = "Код Steam Guard";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _errorIsInfo;
    [ObservableProperty] private string _submitText = "Войти";
    [ObservableProperty] private bool _submitEnabled = true;
    [ObservableProperty] private System.Windows.Media.ImageSource? _qrImage;
    [ObservableProperty] private bool _qrExpired;
    [ObservableProperty] private bool _showQrPlaceholder = true;

    public SteamLoginViewModel(SteamAuthService auth, string tab, Action<SteamLoginViewModel> close)
    {
        _auth = auth;
        _close = close;
        _state = auth.Snapshot.State;

        // "qr" starts a QR session; any other value cancels any active login and shows the
        // credentials form.
        SwitchTab(tab);
    }

    public bool IsCredentialsTab => !IsQrTab;

    [RelayCommand]
    private void SwitchTab(string tab)
    {
        // Only the exact string "qr" selects the QR tab; anything else, null included, selects
        // credentials.
        IsQrTab = tab == "qr";
        if (IsQrTab) StartQr();
        else RunAuth(() => _auth.CancelActiveLoginAsync());
    }

    private void StartQr()
    {
        // A new session - a new QR; reset displayed state.
        QrImage = null;
        QrExpired = false;
        ShowQrPlaceholder = true;
        // This call does not return the image; the new QR arrives later through OnState as a data
        // URI.
        RunAuth(() => _auth.StartQrLoginAsync());
    }

    [RelayCommand]
    private void RefreshQr() => StartQr();

    [RelayCommand]
    private void Submit()
    {
        // Ignored while a request is in flight (submit disabled) and on the QR tab.
        if (!SubmitEnabled || IsQrTab) return;

        // 2FA email/mobile - submit the code to the pending login.
        if (_state is SteamAuthState.Awaiting2FAEmail or SteamAuthState.Awaiting2FAMobile)
        {
            var c = Code.Trim();
            // A blank code does nothing and shows no error.
            if (c.Length == 0) return;
            SubmitEnabled = false;
            // Called directly rather than through RunAuth; submit stays disabled until the next
            // OnState or error re-enables it.
            _auth.ProvideTwoFactor(c);
            return;
        }

        var user = Username.Trim();
        // The username is trimmed but the password is checked and sent exactly as typed.
        if (user.Length == 0 || Password.Length == 0)
        {
            ShowError("Введите логин и пароль");
            return;
        }

        Error = null;
        SubmitEnabled = false;
        // Captured in locals, so the background call uses the values from the moment of the click.
        var password = Password;
        RunAuth(() => _auth.StartCredentialLoginAsync(user, password));
    }

    private void ShowError(string message)
    {
        Error = message;
        ErrorIsInfo = false;
        SubmitEnabled = true;
    }

    public void OnState(SteamAuthStateSnapshot s)
    {
        // After the dialog closes, late pushes from the service must not change it.
        if (_closed) return;

        _state = s.State;
        // Reset on every update, so the code field shows only in the two 2FA cases below.
        ShowTwoFactor = false;

        switch (s.State)
        {
            case SteamAuthState.Connecting:
                SubmitText = "Подключение...";
                SubmitEnabled = false;
                break;
            case SteamAuthState.AwaitingCredentials:
                SubmitText = "Проверка...";
                SubmitEnabled = false;
                break;
            case SteamAuthState.AwaitingMobileConfirmation:
                SubmitText = "Ожидание телефона...";
                SubmitEnabled = false;
                // Guidance goes in the error slot but is flagged as information through
                // ErrorIsInfo.
                Error = "Откройте Steam Guard на телефоне и нажмите «Разрешить». " +
                        "Если пуш не приходит - используйте вход по QR или введите TOTP-код на телефоне вручную (перезайдите).";
                ErrorIsInfo = true;
                break;
            case SteamAuthState.Awaiting2FAEmail:
                ShowTwoFactor = true;
                TwoFactorLabel = string.IsNullOrEmpty(s.TwoFAEmail) ? "Код из письма" : $"Код из письма на {s.TwoFAEmail}";
                SubmitText = "Подтвердить";
                SubmitEnabled = true;
                break;
            case SteamAuthState.Awaiting2FAMobile:
                ShowTwoFactor = true;
                TwoFactorLabel = "Код из мобильного Steam Guard";
                SubmitText = "Подтвердить";
                SubmitEnabled = true;
                break;
            case SteamAuthState.LoggingOn:
                SubmitText = "Финализация...";
                SubmitEnabled = false;
                break;
            // Covers the QR states, LoggedOn and any other state: the button goes back to its idle
            // text and is enabled.
            default:
                SubmitText = "Войти";
                SubmitEnabled = true;
                break;
        }

        if (s.State == SteamAuthState.AwaitingQrApproval && !string.IsNullOrEmpty(s.QrPngDataUri))
        {
            // If decoding fails, the previous image is kept, and the placeholder shows only when
            // there is no image at all.
            QrImage = DecodeDataUri(s.QrPngDataUri) ?? QrImage;
            ShowQrPlaceholder = QrImage == null;
            QrExpired = false;
        }
        else if (s.State == SteamAuthState.QrExpired)
        {
            // The last QR image stays in QrImage; only the flags change.
            ShowQrPlaceholder = false;
            QrExpired = true;
        }

        // Runs after the switch, so a reported error overrides the button state set above and
        // re-enables submit.
        if (!string.IsNullOrEmpty(s.LastError))
        {
            ShowError(s.LastError);
        }

        if (s.State == SteamAuthState.LoggedOn)
        {
            // Closes after a short delay through CloseSilently, not Close, so the finished login
            // is not cancelled.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            timer.Tick += (_, _) => { timer.Stop(); CloseSilently(); };
            timer.Start();
        }
    }

    /// <summary>
    /// Treats everything after the first comma as base64, e.g. "data:image/png;base64,AAAA" yields
    /// "AAAA"; returns null when there is no comma or the bytes do not decode.
    /// </summary>
    private static System.Windows.Media.ImageSource? DecodeDataUri(string dataUri)
    {
        try
        {
            var comma = dataUri.IndexOf(',');
            if (comma < 0) return null;
            var bytes = Convert.FromBase64String(dataUri.Substring(comma + 1));
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the image usable from
            // other threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Steam] QR decode failed: {ex.Message}");
            return null;
        }
    }

    [RelayCommand]
    private void Close()
    {
        if (_closed) return;
        // The cancel runs in the background and the dialog closes without waiting for it.
        RunAuth(() => _auth.CancelActiveLoginAsync());
        CloseSilently();
    }

    private void CloseSilently()
    {
        if (_closed) return;
        _closed = true;
        Password = "";
        _close(this);
    }

    // ===== IModal =====

    public bool TryClose()
    {
        // Always reports success; this dialog never refuses to close.
        Close();
        return true;
    }

    /// <summary>
    /// Fire-and-forget on the thread pool; failures only reach debug output, so outcomes reach the
    /// UI only through OnState.
    /// </summary>
    private static void RunAuth(Func<Task> action)
    {
        _ = Task.Run(async () =>
        {
            try { await action(); }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Steam] auth call failed: {ex.Message}");
            }
        });
    }
}
