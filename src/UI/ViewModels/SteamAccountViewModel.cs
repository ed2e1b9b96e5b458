/*
 * Mirrors a SteamAuthService snapshot into bindable header state: Apply derives the busy,
 * logged-on, avatar and name properties, and is run once from the constructor. The account popup
 * is toggled through a command, and a timestamp taken when it closes blocks an immediate reopen.
 * Login closes the popup and raises LoginRequested; Logout closes it and runs the service logout
 * on a background task.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services.Steam;

namespace QuataTo.UI.ViewModels;

/// <summary>Аккаунт Steam в шапке лаунчера.</summary>
public partial class SteamAccountViewModel : ObservableObject
{
    private readonly SteamAuthService _auth;
    /// <summary>
    /// Set whenever IsPopupOpen becomes false; TogglePopup reads it to suppress reopening for 250
    /// ms.
    /// </summary>
    private DateTime _popupClosedAt;

    // Аватар показываем только после входа и только когда связь уже работает
    // (иначе при подключении/потере связи мелькал бы значок).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAvatar), nameof(ShowIcon))]
    private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAvatar), nameof(ShowIcon))]
    private bool _isLoggedOn;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAvatar), nameof(ShowIcon))]
    private string? _avatarUrl;
    public bool ShowAvatar => !IsBusy && IsLoggedOn && !string.IsNullOrEmpty(AvatarUrl);
    /// <summary>
    /// While busy, neither the avatar nor the icon is shown.
    /// </summary>
    public bool ShowIcon => !IsBusy && !ShowAvatar;
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _toolTip = "Аккаунт Steam";
    [ObservableProperty] private bool _isPopupOpen;

    /// <summary>Открыть окно входа на указанной вкладке ("credentials" | "qr").</summary>
    public event Action<string>? LoginRequested;

    public SteamAccountViewModel(SteamAuthService auth)
    {
        _auth = auth;
        Apply(auth.Snapshot);
    }

    public void Apply(SteamAuthStateSnapshot s)
    {
        // Busy covers only Connecting and LoggingOn; any other state clears it.
        IsBusy     = s.State is SteamAuthState.Connecting or SteamAuthState.LoggingOn;
        IsLoggedOn = s.State == SteamAuthState.LoggedOn;
        AvatarUrl  = string.IsNullOrEmpty(s.AvatarUrl) ? null : s.AvatarUrl;
        // Name falls back from persona to account name to empty, while the tooltip uses the
        // persona only when logged on.
        DisplayName = s.PersonaName ?? s.AccountName ?? "";
        ToolTip = IsLoggedOn && !string.IsNullOrEmpty(s.PersonaName) ? s.PersonaName! : "Аккаунт Steam";
    }

    [RelayCommand]
    private void TogglePopup()
    {
        // Only opening is throttled: closed at t, a toggle at t+100 ms is ignored, one at t+300 ms
        // opens; closing always goes through.
        if (!IsPopupOpen && DateTime.UtcNow - _popupClosedAt < TimeSpan.FromMilliseconds(250))
            return;
        IsPopupOpen = !IsPopupOpen;
    }

    [RelayCommand]
    private void Login(string? tab)
    {
        IsPopupOpen = false;
        // Any tab other than "qr", including null, becomes "credentials".
        LoginRequested?.Invoke(tab == "qr" ? "qr" : "credentials");
    }

    partial void OnIsPopupOpenChanged(bool value)
    {
        if (!value)
            _popupClosedAt = DateTime.UtcNow;
    }

    [RelayCommand]
    private void Logout()
    {
        IsPopupOpen = false;
        // Nothing awaits this task, so exceptions are caught here and only written to debug
        // output.
        _ = Task.Run(() =>
        {
            // Выход выполняем в фоне, не блокируя UI-поток.
            try { _auth.Logout(); }
            catch (Exception ex) { Debug.WriteLine("[Steam] logout failed: " + ex.Message); }
        });
    }
}
