/*
 * Footer control that supplies its own view model, then loads its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BaldrLauncher.ViewModels;

namespace BaldrLauncher.Views;

public partial class FooterView : UserControl
{
    public FooterView()
    {
        // Assigned first, so the markup's bindings find this view model once loaded.
        DataContext = new FooterViewModel();
        this.InitializeComponent();
    }
}
