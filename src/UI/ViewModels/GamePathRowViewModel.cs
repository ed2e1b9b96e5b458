/*
 * Holds one settings row's game path, install source and Steam sign-in flag, and derives the
 * action button's text, enabled state and tooltips from them. The NotifyPropertyChangedFor
 * attributes raise change events for the derived properties whenever Path, Source or IsSteamAuthed
 * is set, so bindings refresh without manual calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels;

/// <summary>
/// строка путей игры в настройках.
/// кнопка: Установить (нет пути) ⇄ Проверить файлы (путь указан),
/// активна только с авторизацией Steam, неактивна для Epic.
/// </summary>
public partial class GamePathRowViewModel : ObservableObject
{
    public string Key { get; }
    public string Name { get; }
    public string Placeholder { get; }
    /// <summary>
    /// True for every key other than "dune", including an empty key.
    /// </summary>
    public bool IsConan => Key != "dune";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPath), nameof(ActionTooltip), nameof(ActionEnabled), nameof(ModsTooltip))]
    private string _path = "";
    public bool HasPath => !string.IsNullOrWhiteSpace(Path);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceBadge), nameof(IsEpic), nameof(ActionTooltip), nameof(ActionEnabled))]
    private LegacySource _source;
    public string? SourceBadge => Source switch { LegacySource.Steam => "STEAM", LegacySource.Epic => "EPIC", _ => null };
    public bool IsEpic => Source == LegacySource.Epic;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActionTooltip), nameof(ActionEnabled))]
    private bool _isSteamAuthed;
    [ObservableProperty] private bool _isHighlighted;

    public string ActionTooltip
    {
        get
        {
            var act = HasPath ? "Проверить файлы" : "Установить игру";
            // The Epic check runs before the auth check, so an Epic row shows the Epic hint even
            // when Steam is signed in.
            if (IsEpic) return act + " (Epic-версия - используйте Epic Launcher)";
            if (!IsSteamAuthed) return act + " (Нужна авторизация Steam)";
            return act;
        }
    }
    /// <summary>
    /// Does not depend on HasPath; only the label changes between install and verify.
    /// </summary>
    public bool ActionEnabled => IsSteamAuthed && !IsEpic;
    public string ModsTooltip => HasPath ? "Открыть папку модов " + Name : "Сначала укажите путь к игре";

    public GamePathRowViewModel(string key, string name, string placeholder)
    {
        Key = key;
        Name = name;
        Placeholder = placeholder;
    }
}
