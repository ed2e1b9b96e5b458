using System.Windows;
using System.Windows.Shell;

namespace QuataTo.UI.Shell;

public partial class MainWindow : Window
{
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

        Closed += (_, _) => _services.Dispose();
    }

    /// <summary>Прогресс на кнопке в панели задач: 0..1 - Normal, null - убрать.</summary>
    private void ShowTaskbarProgress(double? value)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ShowTaskbarProgress(value));
            return;
        }
        TaskbarItemInfo.ProgressState = value is null ? TaskbarItemProgressState.None : TaskbarItemProgressState.Normal;
        TaskbarItemInfo.ProgressValue = value ?? 0;
    }
}
