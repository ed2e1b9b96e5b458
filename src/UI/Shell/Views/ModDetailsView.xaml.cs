using System.Windows.Controls;

namespace QuataTo.UI.Shell;

public partial class ModDetailsView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this class adds no logic itself.
    /// </summary>
    public ModDetailsView() => InitializeComponent();
}
