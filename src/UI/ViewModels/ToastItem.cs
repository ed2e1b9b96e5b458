/*
 * Holds one notification's fixed text and error flag, plus an observable IsHiding flag that is set
 * when its dismissal begins.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuataTo.UI.ViewModels;

public partial class ToastItem : ObservableObject
{
    public string Message { get; }
    public bool IsError { get; }

    [ObservableProperty]
    private bool _isHiding;

    public ToastItem(string message, bool isError)
    {
        Message = message;
        IsError = isError;
    }
}
