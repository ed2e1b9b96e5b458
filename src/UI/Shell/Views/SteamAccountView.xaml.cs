using System.Windows.Controls;

namespace QuataTo.UI.Shell;

public partial class SteamAccountView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this class adds no logic itself.
    /// </summary>
    public SteamAccountView() => InitializeComponent();
}
