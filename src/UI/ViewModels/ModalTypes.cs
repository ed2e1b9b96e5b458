/*
 * Defines the modal contract and the enums that hold UI state; each enum's first member is its
 * default value.
 */
namespace QuataTo.UI.ViewModels;

public interface IModal
{
	bool TryClose();
}

public enum DropMarker { None, Above, Below }

public enum ModPanelState
{
	None, Checking, Ok, NeedsUpdate, NoMods, Failed, Error, NoPath, Downloading
}

public enum VerifyPane
{
	None, VerifyProgress, VerifyResult,
	InstallConfirm, DownloadProgress, DownloadResult,
}

public enum PingLevel
{
	/// <summary>
	/// A PingLevel field that is never set reads as Pending, not None.
	/// </summary>
	Pending, None, Unknown, Good, Medium, Bad,
}

public enum ServerStatus
{
	Loading, Online, Offline, Unknown,
}
