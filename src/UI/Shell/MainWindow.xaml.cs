using System.Windows;

namespace QuataTo.UI.Shell;

public partial class MainWindow : Window
{
    private readonly AppServices _services = new();

    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _services.Dispose();
    }
}
