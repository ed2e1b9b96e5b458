using System.Windows.Controls;

namespace QuataTo.UI.Shell;

public partial class VerifyGameView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this class adds no logic itself.
    /// </summary>
    public VerifyGameView() => InitializeComponent();
}
