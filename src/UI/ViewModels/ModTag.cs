using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuataTo.UI.ViewModels
{
    /// <summary>Модель тега.</summary>
    public record ModTag (string Name);
}
