using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuataTo.UI.ViewModels;
using QuataTo.UI.Controls;

namespace QuataTo.UI.Shell;

public partial class ModOrderView : UserControl
{
    // --- drag state --------------------------------------------------------
    private Point _downPoint;
    private DragGhostAdorner? _ghost;
    private object? _pressed;
    private bool _dragStarted;

    // While the saved offsets are being restored, scroll changes are not recorded.
    private bool _restoring = true;

    public ModOrderView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ModOrderViewModel oldVm)
                oldVm.SourceScrollToTop -= ScrollSourceTop;
            if (e.NewValue is ModOrderViewModel newVm)
                newVm.SourceScrollToTop += ScrollSourceTop;
        };

        Loaded += (_, _) => RestoreScroll();
        Unloaded += (_, _) => _restoring = true;

        SourceScroll.ScrollChanged += (_, _) =>
        { if (!_restoring && Vm is { } vm) vm.SourceOffset = SourceScroll.VerticalOffset; };
        OrderScroll.ScrollChanged += (_, _) =>
        { if (!_restoring && Vm is { } vm) vm.OrderOffset = OrderScroll.VerticalOffset; };
    }

    /// <summary>
    /// Put both lists back where they were when this screen was left. Deferred
    /// to Loaded priority so the ItemsControls have realised their rows
    /// before the offsets are applied.
    /// </summary>
    private void RestoreScroll()
    {
        _restoring = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (Vm is { } vm)
            {
                SourceScroll.ScrollToVerticalOffset(vm.SourceOffset);
                OrderScroll.ScrollToVerticalOffset(vm.OrderOffset);
            }
            // Re-enable tracking only once the restore layout has settled.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Func<bool>(() => _restoring = false));
        }));
    }

    private ModOrderViewModel? Vm => DataContext as ModOrderViewModel;

    private void ScrollSourceTop() => SourceScroll?.ScrollToTop();

    // --- press / drag detection (left panel) ---------------------------------

    private void BeginPress(object sender, MouseButtonEventArgs e)
    {
        // A press that lands on any button is the user's click, not a drag.
        // Checked structurally so no sub-button ever has to opt out.
        if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null)
        {
            _pressed = null;
            return;
        }
        _downPoint = e.GetPosition(this);
        _pressed = (sender as FrameworkElement)?.DataContext;
        _dragStarted = false;
    }

    private bool ShouldStartDrag(MouseEventArgs e, object item)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _pressed == null || !ReferenceEquals(_pressed, item) || _dragStarted)
            return false;
        Vector d = e.GetPosition(this) - _downPoint;
        return Math.Abs(d.X) > SystemParameters.MinimumHorizontalDragDistance ||
               Math.Abs(d.Y) > SystemParameters.MinimumVerticalDragDistance;
    }

    private void OnSourceMouseDown(object sender, MouseButtonEventArgs e) => BeginPress(sender, e);
    private void OnOrderMouseDown(object sender, MouseButtonEventArgs e) => BeginPress(sender, e);

    private void OnSourceMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ModSourceItemViewModel item) return;
        if (!ShouldStartDrag(e, item)) return;
        _dragStarted = true;
        if (item.InOrder) return;
        try
        {
            RunDrag(fe, typeof(ModSourceItemViewModel), item, DragDropEffects.Copy,
                onStarted: () => item.IsDragging = true);
        }
        finally
        {
            item.IsDragging = false;
            EndDrag();
        }
    }

    private void OnOrderMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ModOrderItemViewModel item) return;
        if (!ShouldStartDrag(e, item)) return;
        _dragStarted = true;
        try
        {
            RunDrag(fe, typeof(ModOrderItemViewModel), item, DragDropEffects.Move,
                onStarted: () => item.IsDragging = true);
        }
        finally
        {
            item.IsDragging = false;
            EndDrag();
        }
    }

    /// <summary>
    /// Put a floating copy trailing the cursor for the duration of the drag,
    /// run DoDragDrop (which blocks on the mouse, pumping messages), always
    /// remove the ghost when it returns.
    /// </summary>
    private void RunDrag(FrameworkElement el, Type format, object item, DragDropEffects effects, Action onStarted)
    {
        AdornerLayer? layer = AdornerLayer.GetAdornerLayer(this);
        if (layer != null)
        {
            Point elPoint = TranslatePoint(_downPoint, el);
            _ghost = new DragGhostAdorner(this, el, elPoint);
            _ghost.MoveTo(_downPoint);
            layer.Add(_ghost);
        }
        onStarted();
        try
        {
            DragDrop.DoDragDrop(el, new DataObject(format, item), effects);
        }
        finally
        {
            if (_ghost != null)
            {
                layer?.Remove(_ghost);
                _ghost = null;
            }
        }
    }

    /// <summary>
    /// The ghost must move over every panel the drag passes over, so a drag that
    /// ends over the other panel never leaves it stranded.
    /// </summary>
    private void OnRootPreviewDragOver(object sender, DragEventArgs e)
    {
        _ghost?.MoveTo(e.GetPosition(this));
        e.Effects = DragDropEffects.None;
    }

    private void OnSourceMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragStarted && sender is FrameworkElement fe && fe.DataContext is ModSourceItemViewModel item
            && ReferenceEquals(_pressed, item))
        {
            Vm?.OpenDetailsCommand.Execute(item);
        }
        _pressed = null;
    }

    private void OnOrderMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragStarted && sender is FrameworkElement fe && fe.DataContext is ModOrderItemViewModel item
            && ReferenceEquals(_pressed, item))
        {
            Vm?.OpenOrderDetailsCommand.Execute(item);
        }
        _pressed = null;
    }

    private void EndDrag()
    {
        _pressed = null;
        Vm?.ClearMarkers();
        RemoveOverlay.Visibility = Visibility.Collapsed;
    }

    // --- drag data helpers (right panel) --------------------------------------

    private static object? Dragged(DragEventArgs e)
        => e.Data.GetData(typeof(ModOrderItemViewModel)) ?? e.Data.GetData(typeof(ModSourceItemViewModel));

    /// <summary>
    /// The item's visible card rectangle - the row panel's child named "card",
    /// or the row itself when there is none.
    /// </summary>
    private static FrameworkElement CardOf(FrameworkElement root)
    {
        if (root is not Panel panel) return root;
        return panel.Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Name == "card") ?? root;
    }

    private void OnOrderItemDragOver(object sender, DragEventArgs e)
    {
        if (Vm == null || sender is not FrameworkElement fe || fe.DataContext is not ModOrderItemViewModel hover) return;
        if (Dragged(e) == null) return;

        FrameworkElement card = CardOf(fe);
        bool aboveMid = e.GetPosition(card).Y < card.ActualHeight / 2.0;
        if (aboveMid)
        {
            Vm.SetMarker(hover, DropMarker.Above);
        }
        else
        {
            // A Below marker on this item would render as a line on top of the
            // next row's card - a marker always belongs above an actual item,
            // so it has to land on the next row instead.
            ModOrderItemViewModel? next = Vm.Order.Skip(Vm.Order.IndexOf(hover) + 1).FirstOrDefault(o => !o.IsDragging);
            if (next != null) Vm.SetMarker(next, DropMarker.Above);
            else Vm.SetMarker(hover, DropMarker.Below);
        }
        e.Effects = e.Data.GetDataPresent(typeof(ModOrderItemViewModel)) ? DragDropEffects.Move : DragDropEffects.Copy;
        AutoScroll(OrderScroll, e);
        e.Handled = true;
    }

    private void OnOrderItemDrop(object sender, DragEventArgs e)
    {
        if (Vm == null || sender is not FrameworkElement fe || fe.DataContext is not ModOrderItemViewModel hover) return;

        FrameworkElement card = CardOf(fe);
        bool aboveMid = e.GetPosition(card).Y < card.ActualHeight / 2.0;
        DropAt(e, Vm.Order.IndexOf(hover) + (aboveMid ? 0 : 1));
        e.Handled = true;
    }

    private void OnOrderPanelDragOver(object sender, DragEventArgs e)
    {
        if (Vm == null || Dragged(e) == null)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        ModOrderItemViewModel? last = Vm.Order.LastOrDefault(o => !o.IsDragging);
        if (last != null)
            Vm.SetMarker(last, DropMarker.Below);
        e.Effects = e.Data.GetDataPresent(typeof(ModOrderItemViewModel)) ? DragDropEffects.Move : DragDropEffects.Copy;
        AutoScroll(OrderScroll, e);
        e.Handled = true;
    }

    private void OnOrderPanelDrop(object sender, DragEventArgs e)
    {
        if (Vm == null) return;
        DropAt(e, Vm.Order.Count);
        e.Handled = true;
    }

    private void OnOrderPanelDragLeave(object sender, DragEventArgs e)
    {
        Point p = e.GetPosition(OrderPanel);
        if (p.X < 0 || p.Y < 0 || p.X >= OrderPanel.ActualWidth || p.Y >= OrderPanel.ActualHeight)
            Vm?.ClearMarkers();
    }

    private void DropAt(DragEventArgs e, int insertAt)
    {
        if (Vm == null) return;
        int final = Vm.MarkerInsertIndex() ?? insertAt;
        Vm.ClearMarkers();

        if (e.Data.GetData(typeof(ModOrderItemViewModel)) is ModOrderItemViewModel reorder)
            Vm.Move(reorder, final);
        else if (e.Data.GetData(typeof(ModSourceItemViewModel)) is ModSourceItemViewModel source)
            Vm.Insert(source, final);
    }

    // --- drag data helpers (left panel) ---------------------------------------

    private void OnSourcePanelDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ModOrderItemViewModel)) is ModOrderItemViewModel)
        {
            RemoveOverlay.Visibility = Visibility.Visible;
            Vm?.ClearMarkers();
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void OnSourcePanelDragLeave(object sender, DragEventArgs e)
    {
        Point p = e.GetPosition(SourcePanel);
        if (p.X < 0 || p.Y < 0 || p.X >= SourcePanel.ActualWidth || p.Y >= SourcePanel.ActualHeight)
            RemoveOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnSourcePanelDrop(object sender, DragEventArgs e)
    {
        RemoveOverlay.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(typeof(ModOrderItemViewModel)) is ModOrderItemViewModel item)
            Vm?.RemoveCommand.Execute(item);
        e.Handled = true;
    }

    private static void AutoScroll(ScrollViewer scroll, DragEventArgs e)
    {
        double y = e.GetPosition(scroll).Y;
        if (y < 40) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 14);
        else if (y > scroll.ActualHeight - 40) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 14);
    }

    private void OnPageInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter navigates to the typed page; the box then shows the page
        // that was actually reached.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Vm?.GoToPage(PageInput.Text.Trim());
        PageInput.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    private void OnPageInputLostFocus(object sender, RoutedEventArgs e)
        // Leaving the box without Enter discards the typed text and shows
        // the current page again.
        => PageInput.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
