/*
 * Wraps one ServerData as a server card: the constructor fixes the display strings once, and
 * ApplyStatus later copies a polled status into observable status, ping and player text. TextUtil
 * supplies the Russian plural used for the mod count and a byte-size formatter with invariant
 * decimal separators.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using QuataTo.Models;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels;

public partial class ServerCardViewModel : ObservableObject
{
    public ServerData Model { get; }
    public string Id { get; }
    public string Name { get; }
    public string Kind { get; }
    public bool IsConan => Kind == "conan";
    public bool IsCustom => Model.IsCustom;
    public string Description { get; }
    public string? IconUri { get; }
    public string? EditionBadge { get; }
    public string? Address { get; }
    public string ModCountText { get; }

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private ServerStatus _status;
    [ObservableProperty] private PingLevel _pingLevel;

    [ObservableProperty] private string _statusText = "Загрузка...";
    [ObservableProperty] private string _pingText = "--";
    [ObservableProperty] private string _playersText = "--";

    public int Players { get; private set; }
    public int MaxPlayers { get; private set; }
    public bool ShowPingIcon => Status == ServerStatus.Online;

    public ServerCardViewModel(ServerData model)
    {
        Model = model;
        Id = model.Id ?? "";
        Name = model.Name ?? "";
        // A blank Kind falls back to "conan", so such servers get the Conan-only badge, address
        // and polling rule.
        Kind = string.IsNullOrWhiteSpace(model.Kind) ? "conan" : model.Kind.ToLowerInvariant();
        // The short description wins when present; otherwise the full description, or "" if that
        // is null.
        Description = string.IsNullOrEmpty(model.ShortDescription) ? (model.Description ?? "") : model.ShortDescription!;
        IconUri = string.IsNullOrEmpty(model.IconUrl) ? null : "https://launcher-assets.example" + model.IconUrl;
        EditionBadge = IsConan && model.Edition != GameEdition.Unknown ? model.Edition.ToString() : null;
        // The address needs both a non-empty IP and a positive game port; otherwise it stays null.
        Address = IsConan && !string.IsNullOrEmpty(model.Ip) && model.GamePort > 0
            ? $"{model.Ip}:{model.GamePort}"
            : null;
        var n = model.Mods.Count + model.LocalMods.Count;
        // Counts remote and local mods together, e.g. 3 + 2 = 5 gives "5 модов".
        ModCountText = n == 0 ? "Без модов" : $"{n} {TextUtil.PluralizeMods(n)}";
    }

    public void ApplyStatus(ServerData s)
    {
        // Runs before the early return below, so the counts are updated even for an unpolled
        // server and are 0 whenever it is offline.
        Players = s.IsOnline ? s.Players : 0;
        MaxPlayers = s.IsOnline ? s.MaxPlayers : 0;

        // A Conan server without a query port is shown as Unknown whatever its IsOnline value
        // says.
        if (IsConan && s.QueryPort <= 0)
        {
            Status = ServerStatus.Unknown;
            StatusText = "Не опрашивается";
            PingText = "--";
            PingLevel = PingLevel.None;
            PlayersText = "--";
            return;
        }

        if (s.IsOnline)
        {
            Status = ServerStatus.Online;
            StatusText = "Online";
            PlayersText = $"{s.Players}/{s.MaxPlayers}";
            if (s.Ping is int ms)
            {
                PingText = $"{ms}ms";
                // Thresholds: 99 ms is Good, 150 ms is Medium, 200 ms and above is Bad.
                PingLevel = ms < 100 ? PingLevel.Good : ms < 200 ? PingLevel.Medium : PingLevel.Bad;
            }
            else
            {
                PingText = "Неизвестен";
                PingLevel = PingLevel.Unknown;
            }
        }
        else
        {
            Status = ServerStatus.Offline;
            StatusText = "Offline";
            PingText = "--";
            PingLevel = PingLevel.None;
            PlayersText = "0/0";
        }
    }

    /// <summary>
    /// ShowPingIcon is computed from Status, so this hook raises its change event each time Status
    /// changes.
    /// </summary>
    partial void OnStatusChanged(ServerStatus value) => OnPropertyChanged(nameof(ShowPingIcon));
}

/// <summary>
/// плюрализация «мод/мода/модов» и размер файла.
/// </summary>
public static class TextUtil
{
    public static string PluralizeMods(int n)
    {
        var r10 = n % 10;
        var r100 = n % 100;
        // The 11–14 check comes before the last-digit checks, so 11 gives "модов" rather than
        // "мод"; 21 gives "мод", 23 "мода", 112 "модов".
        if (r100 >= 11 && r100 <= 14) return "модов";
        if (r10 == 1) return "мод";
        if (r10 >= 2 && r10 <= 4) return "мода";
        return "модов";
    }

    /// <summary>форматирование размера файла.</summary>
    public static string FormatBytes(long bytes)
    {
        var inv = CultureInfo.InvariantCulture;
        // Zero and negative sizes both print as "0 Б".
        if (bytes <= 0) return "0 Б";
        // Each unit starts at 1024 of the one below, e.g. 1600 bytes is 1.5625 KB and prints "2
        // КБ", while 1572864 bytes prints "1.5 МБ".
        if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", inv) + " ГБ";
        if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0", inv) + " МБ";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0", inv) + " КБ";
        return bytes + " Б";
    }
}
