using System.Windows.Controls;

namespace QuataTo.UI.Shell;

public partial class BannersView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this class adds no logic itself.
    /// </summary>
    public BannersView() => InitializeComponent();
}
