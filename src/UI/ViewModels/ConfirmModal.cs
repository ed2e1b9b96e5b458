/*
 * Holds a confirmation dialog's text and optional item list, and exposes the user's answer as an
 * awaitable task that the Ok or Cancel command completes.
 */
namespace QuataTo.UI.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class ConfirmViewModel : ObservableObject {
	/// <summary>
	/// Continuations of Result run asynchronously, not inline inside the command; TrySetResult
	/// makes the first click decide the answer and later clicks do nothing.
	/// </summary>
	private readonly TaskCompletionSource<bool> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

	public ConfirmViewModel(string message, string title, IReadOnlyList<string>? items = null) {
		Message = message;
		Title = title;
		Items = items ?? [];
	}

	public IReadOnlyList<string> Items { get; }
	public bool HasItems => Items.Count > 0;
	public string Message { get; }
	public string Title { get; }
	public Task<bool> Result => _tcs.Task;

	[RelayCommand]
	private void Ok() => _tcs.TrySetResult(true);

	[RelayCommand]
	private void Cancel() => _tcs.TrySetResult(false);
}
