/*
 * Keeps the list of on-screen notifications. Show adds each toast on the application dispatcher
 * and starts a timer. When the timer fires, Hide sets IsHiding and removes the toast after a
 * further 300 ms. Close removes a toast at once.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuataTo.UI.ViewModels;

public partial class ToastsViewModel : ObservableObject
{
    public ObservableCollection<ToastItem> Items { get; } = new();

    public void ShowNotification(string message)
    {
        // Plain notices last 3 seconds and errors last 5, before the hide delay.
        Show(message, isError: false, TimeSpan.FromSeconds(3));
    }

    public void ShowNotification(string message, TimeSpan duration)
    {
        Show(message, isError: false, duration);
    }

    public void ShowError(string message)
    {
        Show(message, isError: true, TimeSpan.FromSeconds(5));
    }

    private void Show(string message, bool isError, TimeSpan duration)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no running application, the toast is dropped silently.
        if (dispatcher == null) return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            var toast = new ToastItem(message, isError);
            Items.Add(toast);
            After(duration, () => Hide(toast));
        }));
    }

    [RelayCommand]
    private void Close(ToastItem? toast)
    {
        if (toast != null) Items.Remove(toast);
    }

    private void Hide(ToastItem toast)
    {
        // Skips toasts that were already closed or are already hiding, so no removal is scheduled
        // twice.
        if (!Items.Contains(toast)) return;
        if (toast.IsHiding) return;

        toast.IsHiding = true;
        After(HideAnimation, () => Items.Remove(toast));
    }

    private static readonly TimeSpan HideAnimation = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// One-shot timer on the calling thread's dispatcher; it stops itself before running the
    /// action.
    /// </summary>
    private static void After(TimeSpan delay, Action action)
    {
        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            action();
        };
        timer.Start();
    }
}
