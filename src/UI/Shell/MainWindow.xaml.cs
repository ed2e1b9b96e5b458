/*
 * Window code-behind. It builds the app's services and the main view model, binds the view model
 * as DataContext, mirrors progress on the taskbar button and minimizes on the play panel's
 * request. The backdrop click handler forwards to the view model's Escape command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using QuataTo.UI.Controls;

namespace QuataTo.UI.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owned by this window and disposed when it closes.
    /// </summary>
    private readonly AppServices _services = new();

    public MainViewModel Vm { get; }

    public MainWindow()
    {
        InitializeComponent();
        Vm = new MainViewModel(_services);
        DataContext = Vm;

        TaskbarItemInfo = new TaskbarItemInfo();
        Vm.TaskbarProgress += ShowTaskbarProgress;
        Vm.PlayPanel.MinimizeRequested += () => WindowState = WindowState.Minimized;

        // Disposal is tied to Closed, so the services outlive any dialogs shown before the window
        // closes.
        Closed += (_, _) => _services.Dispose();
    }

    /// <summary>Клик по затемнению вокруг карточки (корень шаблона ModalCard) - как Esc.</summary>
    private void OnModalBackdropClick(object sender, MouseButtonEventArgs e)
    {
        // Only clicks whose original source is the ModalCard template's root grid count, so clicks
        // on the card's content do not close it.
        if (e.OriginalSource is Grid { TemplatedParent: ModalCard })
            Vm.EscapeCommand.Execute(null);
    }

    /// <summary>Прогресс на кнопке в панели задач: 0..1 - Normal, null - убрать.</summary>
    private void ShowTaskbarProgress(double? value)
    {
        // The event may be raised off the UI thread. TaskbarItemInfo belongs to the dispatcher, so
        // the call is posted back to it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ShowTaskbarProgress(value));
            return;
        }
        TaskbarItemInfo.ProgressState = value is null ? TaskbarItemProgressState.None : TaskbarItemProgressState.Normal;
        // With null the state is None, and the value is reset to 0.
        TaskbarItemInfo.ProgressValue = value ?? 0;
    }
}
