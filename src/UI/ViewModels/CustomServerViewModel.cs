/*
 * Backs the form for creating or editing a custom server entry. While the user types, it strips
 * unwanted characters from the host and port fields and keeps a running mod count. Import replaces
 * the mod list with the items of a Steam Workshop collection. Save validates the fields, writes
 * the entry into the loaded config, saves it, asks the monitor to reload custom servers, closes
 * the modal through the supplied callback and raises Saved with the entry key. A non-null entry
 * switches the form to edit mode, and its Id is kept so Save updates that entry.
 */
namespace QuataTo.UI.ViewModels;

using System.Diagnostics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;

public partial class CustomServerViewModel : ObservableObject, IModal {
	private readonly AppServices _services;
	private readonly ToastsViewModel _toasts;
	private readonly Action<IModal> _close;
	private readonly string? _editingId;

	public CustomServerViewModel(AppServices services, ToastsViewModel toasts, Action<IModal> close, CustomServerEntry? entry) {
		_services = services;
		_toasts = toasts;
		_close = close;
		if (entry != null) {
			_editingId = entry.Id;
			Title = "Редактирование сервера";
			Name = entry.Name;
			Description = entry.Description;
			Host = entry.Host;
			// A stored port of zero or less means no port, so the field is shown empty rather than
			// as "0".
			GamePort = entry.GamePort > 0 ? entry.GamePort.ToString() : "";
			QueryPort = entry.QueryPort?.ToString() ?? "";
			IsLegacy = string.Equals(entry.Edition, "legacy", StringComparison.OrdinalIgnoreCase);
			// Workshop IDs come first, then local mod names, one per line, in the same text format
			// that ParseMods reads back in Save.
			ModsText = string.Join("\n", entry.Mods.Select(m => m.ToString()).Concat(entry.LocalMods ?? new List<string>()));
		} else {
			Title = "Новый сервер";
		}
		UpdateModsCount();
	}

	public event Action<string?>? Saved;
	public event Action<CustomServerViewModel>? ModOrderRequested;

	public string Title { get; }
	[ObservableProperty]
	private string _name = "";
	[ObservableProperty]
	private string _description = "";
	[ObservableProperty]
	private string _host = "";
	[ObservableProperty]
	private string _gamePort = "";
	[ObservableProperty]
	private string _queryPort = "";
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsEnhanced))]
	private bool _isLegacy;
	public bool IsEnhanced {
		get => !IsLegacy;
		set => IsLegacy = !value;
	}
	[ObservableProperty]
	private string _collectionUrl = "";
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ImportText)), NotifyCanExecuteChangedFor(nameof(ImportCommand))]
	private bool _isImporting;
	public string ImportText => IsImporting ? "Импорт…" : "Импорт";
	[ObservableProperty]
	private string _modsText = "";
	[ObservableProperty]
	private string _modsCountText = "0 модов";
	[ObservableProperty]
	private string? _error;

	public static bool IsValidHost(string host) {
		if (host.Length == 0) return true;
		if (Regex.IsMatch(host, @"^[\d.]+$")) {
			var octets = host.Split('.');
			return octets.Length == 4 && octets.All(p => p.Length > 0 && p.Length <= 3 && int.TryParse(p, out var v) && v <= 255);
		}
		if (host.Length > 253) return false;
		var labels = host.Split('.');
		if (labels.Length < 2) return false;
		if (!labels.All(l => Regex.IsMatch(l, @"^[a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?$"))) return false;
		return Regex.IsMatch(labels[^1], @"^[a-zA-Z]{2,}$");
	}

	/// <summary>
	/// Writing the filtered value back to Host calls this handler again, and that second call finds
	/// nothing to strip, so the loop stops. A null value is stored as an empty string.
	/// </summary>
	partial void OnHostChanged(string value) {
		var filtered = Regex.Replace(value ?? "", @"[^a-zA-Z0-9.\-]", "");
		if (filtered != value) Host = filtered;
	}
	partial void OnGamePortChanged(string value) {
		var filtered = Regex.Replace(value ?? "", @"\D", "");
		if (filtered != value) GamePort = filtered;
	}
	partial void OnQueryPortChanged(string value) {
		var filtered = Regex.Replace(value ?? "", @"\D", "");
		if (filtered != value) QueryPort = filtered;
	}
	partial void OnModsTextChanged(string value) => UpdateModsCount();

	private void UpdateModsCount() {
		var n = ParseMods(ModsText).Count;
		ModsCountText = $"{n} {TextUtil.PluralizeMods(n)}";
	}

	/// <summary>
	/// Splits on newlines, commas and semicolons, trims each piece, and keeps the first spelling of
	/// duplicates compared without case: "123, abc\n123;ABC" gives ["123", "abc"].
	/// </summary>
	public static List<string> ParseMods(string? text) {
		var tokens = new List<string>();
		if (string.IsNullOrEmpty(text)) return tokens;
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var raw in Regex.Split(text, @"[\r\n,;]+")) {
			var t = raw.Trim();
			if (t.Length > 0 && seen.Add(t)) tokens.Add(t);
		}
		return tokens;
	}

	private bool CanImport() => !IsImporting;

	[RelayCommand(CanExecute = nameof(CanImport))]
	private async Task Import() {
		var raw = CollectionUrl.Trim();
		if (raw.Length == 0) {
			_toasts.ShowNotification("Вставьте ссылку на коллекцию Steam Workshop или её числовой ID - заменит текущий список модов");
			return;
		}
		var id = ParseCollectionId(raw);
		if (id <= 0) {
			_toasts.ShowNotification("Не удалось импортировать коллекцию: Не удалось распознать ID коллекции. Вставьте ссылку или числовой ID.");
			return;
		}
		// While IsImporting is true, CanImport blocks a second import; finally clears it even when
		// the request throws.
		IsImporting = true;
		try {
			var ids = await _services.SteamWebApi.GetCollectionDetailsAsync(id);
			if (ids.Count == 0) {
				_toasts.ShowNotification("Не удалось импортировать коллекцию: Коллекция пустая или недоступна.");
				return;
			}
			ModsText = string.Join("\n", ids);
			_toasts.ShowNotification($"Модлист заменён коллекцией: {ids.Count} {TextUtil.PluralizeMods(ids.Count)}");
		} catch (Exception ex) {
			Debug.WriteLine($"[ImportCollection] {ex}");
			_toasts.ShowNotification("Не удалось импортировать коллекцию: " + ex.Message);
		} finally {
			IsImporting = false;
		}
	}

	/// <summary>
	/// The last "id=" wins and its value ends at the next '&amp;': "...?id=12345&amp;searchtext=x"
	/// gives 12345. Otherwise the whole input is tried as a number. Zero signals failure, and
	/// Import also rejects negative results.
	/// </summary>
	private static long ParseCollectionId(string input) {
		var idx = input.LastIndexOf("id=", StringComparison.OrdinalIgnoreCase);
		if (idx >= 0) {
			var rest = input[(idx + 3)..];
			var amp = rest.IndexOf('&');
			if (amp >= 0) rest = rest[..amp];
			if (long.TryParse(rest, out var value)) return value;
		}
		return long.TryParse(input, out var plain) ? plain : 0;
	}

	[RelayCommand]
	private void ModOrder() => ModOrderRequested?.Invoke(this);

	[RelayCommand]
	private void Save() {
		Error = null;
		var name = Name.Trim();
		// Text that cannot be parsed becomes -1, so the range check below rejects it. An example
		// is digits that overflow int, such as "99999999999".
		var gamePort = string.IsNullOrWhiteSpace(GamePort) ? (int?)null : int.TryParse(GamePort, out var gv) ? gv : -1;
		var queryPort = string.IsNullOrWhiteSpace(QueryPort) ? (int?)null : int.TryParse(QueryPort, out var qv) ? qv : -1;
		if (name.Length == 0) { Error = "Введите название сервера"; return; }
		if (!IsValidHost(Host.Trim())) { Error = "Адрес должен быть IP (например 123.45.67.89) или доменом (например play.example.ru), либо оставьте поле пустым"; return; }
		if (gamePort is { } gp && (gp < 1 || gp > 65535)) { Error = "Игровой порт должен быть от 1 до 65535 или пустым"; return; }
		if (queryPort is { } qp && (qp < 1 || qp > 65535)) { Error = "Query-порт должен быть от 1 до 65535 или пустым"; return; }
		try {
			var cfg = _services.Config.Load();
			CustomServerEntry target;
			if (!string.IsNullOrEmpty(_editingId)) {
				// If the entry being edited is no longer in the config, a new one is created under
				// the same Id and added, so Save still succeeds.
				target = cfg.CustomServers.Find(x => x.Id == _editingId) ?? new CustomServerEntry { Id = _editingId! };
				if (!cfg.CustomServers.Contains(target)) cfg.CustomServers.Add(target);
			} else {
				target = new CustomServerEntry { Id = Guid.NewGuid().ToString("N") };
				cfg.CustomServers.Add(target);
			}
			target.Name = name;
			target.Description = Description.Trim();
			target.Host = Host.Trim();
			target.GamePort = gamePort ?? 0;
			target.QueryPort = queryPort;
			target.Edition = IsLegacy ? "legacy" : "enhanced";
			var workshop = new List<long>();
			var local = new List<string>();
			// Tokens that parse as a positive long are treated as Workshop IDs. All other tokens,
			// including "0" and negative numbers, are stored as local mods.
			foreach (var tok in ParseMods(ModsText)) {
				if (long.TryParse(tok, out var wid) && wid > 0) workshop.Add(wid);
				else local.Add(tok);
			}
			target.Mods = workshop.Distinct().ToList();
			target.LocalMods = local.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			_services.Config.Save(cfg);
			_services.Monitor.ReloadCustomServersAsync();
			// The modal is closed first, and then Saved reports the key "custom:" plus the Id.
			_close(this);
			Saved?.Invoke("custom:" + target.Id);
		} catch (Exception ex) {
			Debug.WriteLine($"[SaveCustomServer] {ex}");
			_toasts.ShowError("Ошибка сохранения: " + ex.Message);
		}
	}

	[RelayCommand]
	private void Close() => _close(this);

	/// <summary>
	/// Closing is never refused.
	/// </summary>
	public bool TryClose() { Close(); return true; }
}
