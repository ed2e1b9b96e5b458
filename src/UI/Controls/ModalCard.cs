using System.Windows;
using System.Windows.Controls;

namespace QuataTo.UI.Controls;

/// Общая рамка модального окна: карточка по центру поверх затемнения (шаблон в Themes/Generic.xaml).
public class ModalCard : ContentControl
{
    static ModalCard()
    {
        // Without this key, WPF would use ContentControl's template instead of the ModalCard style
        // in Generic.xaml.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ModalCard), new FrameworkPropertyMetadata(typeof(ModalCard)));
    }
}
