using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace QuataTo.UI.Shell;

public partial class NewsFeedView : UserControl
{
    public NewsFeedView() => InitializeComponent();

    // A Hyperlink outside a navigation host does nothing by itself, and BannersViewModel
    // has no command that opens a news item's Url: open it in the browser here.
    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;
        if (!e.Uri.IsAbsoluteUri || (e.Uri.Scheme != "http" && e.Uri.Scheme != "https")) return;
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Debug.WriteLine("[News] open url failed: " + ex.Message); }
    }
}
