using System.Windows.Controls;

namespace QuataTo.UI.Shell;

public partial class ConfirmView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this class adds no logic itself.
    /// </summary>
    public ConfirmView() => InitializeComponent();
}
